/*
 * Has no members, so the component carries no data or behaviour of its own.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class SceneLabel : MonoBehaviour
    {
    }

}
