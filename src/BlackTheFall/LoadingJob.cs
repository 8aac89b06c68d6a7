/*
 * Base loading step that registers itself on Awake with the SceneManager that GameManager returns
 * for its own scene. Subclasses override priority, Run, IsDone and Finish.
 */
using UnityEngine;


namespace BlackTheFall
{
  public class LoadingJob : MonoBehaviour
  {
    private void Awake()
    {
      SceneManager curScene = GameManager.Instance.GetScene(gameObject.scene);

      if (curScene)
        curScene.RegisterLoadingJob(this);
    }

    public virtual LoadingJobPriority GetPriority()
    {
      return LoadingJobPriority.PREFABS;
    }

    public virtual void Run(bool flush)
    {
    }

    public virtual bool IsDone()
    {
      return false;
    }

    public virtual void Finish()
    {
    }
  }

}
