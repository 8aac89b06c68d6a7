using UnityEngine;

/// <summary>
/// This script is used to hide a placeholder mesh in game.
/// The script does nothing more.
/// </summary>
public class DummyPosition : MonoBehaviour
{
	/// <summary>
	/// The placeholder mesh stays visible in the editor and is hidden only while the game is
	/// playing.
	/// </summary>
	private void Start()
	{
		// If the app is in play that means we are in the gameplay and not in the editor
		if(Application.isPlaying == true)
		{
			MeshRenderer mesh = GetComponent<MeshRenderer>();

			if(mesh != null)
			{
				mesh.enabled = false;
			}
		}
	}
}
