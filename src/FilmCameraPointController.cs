using UnityEngine;

/// <summary>
/// Data holder for a film camera point: a rotation plus a spot on a spline. It has no behaviour of
/// its own.
/// </summary>
public class FilmCameraPointController : MonoBehaviour {

	public Vector3 cameraRotation;
	public float distanceOnSpline;
	public Spline currentSpline;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
