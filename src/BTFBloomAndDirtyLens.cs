using UnityEngine;

/// <summary>
/// The game's bloom and dirty-lens camera effect. The renderer that would run its passes is not
/// here; the component keeps the settings the debug menu toggles.
/// </summary>
[RequireComponent(typeof(Camera))]
public class BTFBloomAndDirtyLens : MonoBehaviour
{
	public bool useDithering = true;
	// blur mip levels on consoles; the debug menu cycles it through 3 to 6
	public int xbox_mipsCount = 5;
}
