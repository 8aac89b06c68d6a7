/*
 * Moves the object along direction at speed units per second, in Update or FixedUpdate as the flag
 * selects. Direction is not normalized, so its length also scales the speed.
 */
using UnityEngine;

namespace Flux
{
    public class DynamicMoveTo : MonoBehaviour
    {
        public float speed;
        public Vector3 direction;
        public bool fixedUpdate;

        private void Update()
        {
            if (fixedUpdate)
                return;

            transform.position += direction * speed * Time.smoothDeltaTime;
        }

        private void FixedUpdate()
        {
            if (!fixedUpdate)
                return;

            transform.position += direction * speed * Time.fixedDeltaTime;
        }
    }
}
