/*
 * Holds a connector GameObject reference and has no behaviour of its own.
 */
using UnityEngine;

namespace BlackTheFall
{
  public class SceneConnector : MonoBehaviour
  {
    public GameObject connectorObject;
  }
}
