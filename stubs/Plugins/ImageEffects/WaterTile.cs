// Stand-in for the standard water package's WaterTile: its static switch for water reflections.
using UnityEngine;

public class WaterTile : MonoBehaviour
{
    public static bool render = true;
}
