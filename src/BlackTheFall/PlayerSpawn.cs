/*
 * Marks a spawn point whose renderer is hidden during play, and turns its position into spawn
 * data. That data holds the distance along the spline, clamped to the spline's length, plus the
 * height and the spline itself.
 */
using UnityEngine;

namespace BlackTheFall {
  public class PlayerSpawn : MonoBehaviour {
    //spline distance tracking
    public Spline spline;
    [HideInInspector]
    public float heightOnSpline;

    GameManager _gameManager;

    void Start()
    {
      if( Application.isPlaying )
      {
        MeshRenderer mr = GetComponent<MeshRenderer>();
        mr.enabled = false;
      }
    }

    public SpawnInfoData GetSpawnData()
    {
      SpawnInfoData spawnData = new SpawnInfoData();
      // Unlike the checkpoint version, this sets no location id, and a spline must be assigned.
      spawnData.Distance = spline.GetClosestPointParam(this.gameObject.transform.position, 5, 0f, 1f, 0.01f) * spline.Length;
      if (spawnData.Distance < 0.0f) spawnData.Distance = 0.0f;
      if (spawnData.Distance > spline.Length) spawnData.Distance = spline.Length;
      
      spawnData.Height = transform.position.y;
      spawnData.Spline = spline;
      
      return spawnData;
    }
  }
}
