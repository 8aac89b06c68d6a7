// Stand-in for the Amplify Color package's camera effect (AmplifyColorEffect): keeps its settings, grades nothing.
using UnityEngine;

public class AmplifyColorEffect : MonoBehaviour
{
    public bool UseDepthMask;
}
