/*
 * Placeholder that registers with its scene's SceneManager as a stub spawner. Run replaces it with
 * an instance of the prefab at the same position, rotation, parent and local scale, destroys the
 * placeholder and returns the instance.
 */
using UnityEngine;

namespace BlackTheFall
{
  public class Stub_PrefabSpawner : MonoBehaviour
  {
    public Object prefab;

    void Awake()
    {
      SceneManager curScene = GameManager.Instance.GetScene(gameObject.scene);

      if (curScene)
        curScene.RegisterStubSpawner(this);
    }

    public GameObject Run()
    {
      GameObject instance = Instantiate(prefab, transform.position, transform.rotation) as GameObject;
      instance.transform.parent = transform.parent;
      instance.transform.localScale = transform.localScale;
      Destroy(gameObject);

      return instance;
    }
  }

}
