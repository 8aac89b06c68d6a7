/*
 * Starts playing the assigned movie texture when the component starts.
 */
using UnityEngine;

public class AutoMovieTexture : MonoBehaviour {

	public MovieTexture tex;
	void Start ()
	{
		tex.Play();
	}
}
