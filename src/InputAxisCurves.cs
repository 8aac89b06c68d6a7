/*
 * Maps stick deflection to cursor speed in pixels per second through a response curve and per-axis
 * speeds.
 */
using UnityEngine;

[CreateAssetMenu( menuName = "BlackTheFall/Input Axis Curves" )]
public class InputAxisCurves : ScriptableObject
{
	public AnimationCurve gamepadInputCurve;
	public float gamepadSpeedX = 750;
	public float gamepadSpeedY = 500;
	
	public void GetAxis( Vector2 inputAxis, ref float x, ref float y )
	{
		// The curve is sampled on the magnitude and the sign restored, so it only needs the range
		// 0..1.
		x = Mathf.Sign( inputAxis.x ) * gamepadInputCurve.Evaluate(Mathf.Abs(inputAxis.x)) * gamepadSpeedX;
		y = Mathf.Sign( inputAxis.y ) * gamepadInputCurve.Evaluate(Mathf.Abs(inputAxis.y)) * gamepadSpeedY;
	}
}
