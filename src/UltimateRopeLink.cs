/*
 * A component that only holds one inspector flag, ExtensibleKinematic, off by default.
 */
using UnityEngine;

public class UltimateRopeLink : MonoBehaviour
{
    public bool ExtensibleKinematic = false;
}
