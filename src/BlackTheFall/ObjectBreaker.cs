/*
 * Acts as a trigger that reports a hit on any fragment entering it, passing its own position, its
 * forward as the direction and the reverse of forward as the normal.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ObjectBreaker : MonoBehaviour
    {
        void OnTriggerEnter(Collider other)
        {
            ObjectFragment fragment = other.GetComponent<ObjectFragment>();
            if (fragment)
            {
                fragment.RegisterImpact(transform.position, transform.forward, -transform.forward);
            }
        }
    }
}
