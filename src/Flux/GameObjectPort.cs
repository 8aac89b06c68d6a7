using UnityEngine;

namespace Flux {
/// <summary>
/// Resets to null instead of a new instance, matching the base constructor's GameObject case.
/// </summary>
public class GameObjectPort : DataPort<GameObject> {

  public GameObjectPort (Node node) : base (node)
  {
    _value = null;
  }

  public override void ResetPort ()
  {
    _updated = _evaluating = false;
    Reset(null);
  }
}
}
