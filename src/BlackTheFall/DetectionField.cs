/*
 * Holds a reference to the Light used for a detection field.
 */
using UnityEngine;

namespace BlackTheFall {

public class DetectionField : MonoBehaviour 
{
    public Light    detectionLight;

}

}
