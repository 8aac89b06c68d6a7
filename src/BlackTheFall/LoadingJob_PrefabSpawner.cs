/*
 * Loading job that spawns its prefab in place of this placeholder object, inside the placeholder's
 * own scene, and then removes the placeholder.
 */
using UnityEngine;

using UnityEngine.SceneManagement;

namespace BlackTheFall
{
  public class LoadingJob_PrefabSpawner : LoadingJob
  {
    public Object prefab;   

    public override LoadingJobPriority GetPriority()
    {
      return LoadingJobPriority.PREFABS;
    }   

    public override void Run(bool flush)
    {
      // Instantiate puts new objects into the active scene, so the active scene is switched to
      // this object's scene for the call and restored afterwards.
      Scene activeScene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
      UnityEngine.SceneManagement.SceneManager.SetActiveScene(gameObject.scene);

      GameObject original = Instantiate(prefab, transform.position, transform.rotation) as GameObject;
      original.transform.parent = transform.parent;
      original.transform.localScale = transform.localScale;

      UnityEngine.SceneManagement.SceneManager.SetActiveScene(activeScene);
    }

    public override bool IsDone()
    {
      return true;
    }   

    public override void Finish()
    {
      Destroy(gameObject);
    }
  }
}
