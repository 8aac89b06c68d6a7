// Stand-in for the SSAO Pro package's camera effect: keeps its settings and draws nothing.
using UnityEngine;

public class SSAOPro : MonoBehaviour
{
    public int XBOX_Downsampling = 1;
}
