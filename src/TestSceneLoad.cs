/*
 * Starts loading scene sceneToLoad asynchronously at start, using loadMode.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class TestSceneLoad : MonoBehaviour {

	public LoadSceneMode loadMode;
	public int sceneToLoad=1;
	void Start () {
		SceneManager.LoadSceneAsync(sceneToLoad,loadMode);
	}
}
