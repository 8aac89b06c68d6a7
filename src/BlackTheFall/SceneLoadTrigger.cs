/*
 * Trigger volume that acts when the player's trigger collider enters. It either asks its
 * SceneManager to load the next scene or drops the previous scene and reactivates stubs. The
 * target zone and scene default to the manager's next or previous IDs unless overridden.
 */
using UnityEngine;

namespace BlackTheFall
{
public class SceneLoadTrigger : MonoBehaviour
{
  [HideInInspector]
  public SceneManager  sceneManager;

  [HeaderAttribute("Target scene overrides")]
  public int          targetZoneID = 0;
  public int          targetSceneID = 0;

  [HideInInspector]
  public SplineSwitchTrigger  sceneJumpTrigger;

  public bool          load = true;

  void Awake()
  {
    // Only loading triggers register, and only if sceneManager was assigned before Awake.
    if (sceneManager != null && load)
      sceneManager.loadNextTrigger = this;
  }

  void OnTriggerEnter(Collider other)
  {
    if (sceneManager == null)
      return;
    
    if (other.CompareTag("PlayerTrigger"))
    {
      int zoneID = targetZoneID;
      int sceneID = targetSceneID;

      if (load)
      {
        // Get next scene override
        if (zoneID == 0)
        {
          zoneID = sceneManager.nextZoneID;
          sceneID = sceneManager.nextSceneID;
        }

        // A zone ID of 0 after the fallback means there is no target, so nothing happens.
        if (zoneID > 0)
          sceneManager.LoadNextScene(zoneID, sceneID, SceneLoadPriority.NORMAL);
      }
      else
      {
        // Get previous scene override
        if (zoneID == 0)
        {
          zoneID = sceneManager.prevZoneID;
          sceneID = sceneManager.prevSceneID;
        }

        if (zoneID > 0)
        {
          GameManager.Instance.DropScene(zoneID, sceneID);
          sceneManager.ActivateStubs();
        }
      }
    }
  }
  
  }
}
