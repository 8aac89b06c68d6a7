using UnityEngine;

namespace Utils
{
	/// <summary>
	/// Follows a moving point along a spline: after the first full search, each call searches only
	/// near the last parameter, so the tracked point cannot jump to another part of a spline that
	/// loops back close to itself. A point that moved past the window is searched again in full.
	/// </summary>
	public class SplinePositionTrack
	{
		const float c_window = 2.0f;	// search half-width, in spline length units
		const float c_step = 0.01f;
		const int c_iterations = 5;

		Spline _spline;
		float _param = -1.0f;

		public SplinePositionTrack(Spline spline)
		{
			_spline = spline;
		}

		public float GetSplineParam(Vector3 position)
		{
			if (_param >= 0.0f)
			{
				float window = _spline.Length > 0.0f ? c_window / _spline.Length : 1.0f;
				float start = Mathf.Max(0.0f, _param - window);
				float end = Mathf.Min(1.0f, _param + window);
				float param = _spline.GetClosestPointParam(position, c_iterations, start, end, Mathf.Min(c_step, window * 0.5f));

				// Inside the window, or at an end of the spline: that is the answer.
				if ((param > start || start == 0.0f) && (param < end || end == 1.0f))
				{
					_param = param;
					return _param;
				}
			}

			_param = _spline.GetClosestPointParam(position, c_iterations, 0.0f, 1.0f, c_step);
			return _param;
		}
	}
}
