using UnityEngine;

namespace BlackTheFall
{
	/// <summary>
	/// A pooled particle effect that lives for its lifeTime: its particle systems restart when it
	/// starts (a reused instance plays again) and stop when it ends.
	/// </summary>
	public class TimedPSysInstance : TimedPrefabInstance
	{
		public override void OnStart()
		{
			foreach (ParticleSystem psys in GetComponentsInChildren<ParticleSystem>())
			{
				psys.Stop();
				psys.Play();
			}
		}

		public override void OnTerminate()
		{
			foreach (ParticleSystem psys in GetComponentsInChildren<ParticleSystem>())
				psys.Stop();
		}
	}
}
