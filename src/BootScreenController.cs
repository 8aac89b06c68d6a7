/*
 * Only holds an inspector-assigned Text for the boot screen.
 */
using UnityEngine;
using UnityEngine.UI;

public class BootScreenController : MonoBehaviour
{
    public Text bootText;
}
