/*
 * Represents one breakable piece of a BreakableObject. On its first enable it records its parent
 * and local transform, takes the parent's toughness and registers itself with the parent. Each
 * impact passed to RegisterImpact is forwarded to the parent and lowers toughness by one; at zero,
 * the parent is asked to break the piece. Detach unparents the piece, moves it to the Debris layer
 * and starts a timed dissolve, after which it is hidden or destroyed. Reset puts it back in its
 * recorded state.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ObjectFragment : MonoBehaviour
    {
        [HideInInspector]
        public Rigidbody rigidbody;
        [HideInInspector]
        public MeshRenderer renderer;
        public BreakableObject parentObject;
        [HideInInspector]
        public bool resettable = false;
        public float lifeTime = 4.0f;

        float _toughness;
        Vector3 _position;
        Quaternion _rotation;
        Vector3 _scale;
        Transform _parent;
        bool _broken;
        bool _registered;

        /// <summary>
        /// The stored transform values are local, so the parent must be set back before they are
        /// applied.
        /// </summary>
        public void Reset()
        {
            _broken = false;
            StopAllCoroutines();
            gameObject.SetActive(true);
            rigidbody.isKinematic = true;
            gameObject.layer = LayerMask.NameToLayer("BreakableObjects");
            transform.parent = _parent;
            transform.localPosition = _position;
            transform.localRotation = _rotation;
            transform.localScale = _scale;
            _toughness = parentObject.toughness;
            // A cutoff of zero shows the mesh fully again after a dissolve.
            _Dissolve(0.0f);
        }

        public void ResetToughness()
        {
            _toughness = parentObject.toughness;
        }

        /// <summary>
        /// Reading renderer.materials gives this renderer its own material instances, so objects
        /// sharing the material do not dissolve with it.
        /// </summary>
        void _Dissolve(float value)
        {
            if (renderer)
            {
                for (int i = 0; i < renderer.materials.Length; i++)
                {
                    renderer.materials[i].SetFloat("_Cutoff", value);
                }
            }
        }

        void OnEnable()
        {
            // This guard stops a fragment that is re-enabled after being hidden from recording its
            // current pose again or adding itself to the parent a second time.
            if (_registered)
            {
                return;
            }

            rigidbody = GetComponent<Rigidbody>();
            renderer = GetComponent<MeshRenderer>();
            _Dissolve(0.0f);
            _toughness = parentObject.toughness;
            _parent = transform.parent;
            _position = transform.localPosition;
            _rotation = transform.localRotation;
            _scale = transform.localScale;
            resettable = false;
            _broken = false;
            parentObject.AddFragment(this);
            _registered = true;
        }

        public void RegisterImpact(Vector3 pos, Vector3 direction, Vector3 normal)
        {
            if (_broken)
            {
                return;
            }

            parentObject.RegisterImpact(this, pos, direction, normal);
            // Each hit costs one point: with a toughness of 3, the third hit reaches zero and
            // triggers the break. Detach sets _broken, so hits arriving after that are ignored.
            _toughness -= 1;
            if (_toughness <= 0)
            {
                parentObject.BreakFragment(this, pos, direction, normal);
            }
        }

        public void Detach()
        {
            _broken = true;
            //Detach from parent
            transform.parent = null;

            //Move mesh to Debris layer
            gameObject.layer = LayerMask.NameToLayer("Debris");

            StartCoroutine(this.LifeTick());
        }

        System.Collections.IEnumerator ColliderTick()
        {
            yield return new WaitForSeconds(0.3f);
            var co = (BoxCollider)this.GetComponent("BoxCollider");
            co.enabled = true;
        }

        /// <summary>
        /// The dissolve runs over lifeTime seconds of real time, advancing once per frame. With
        /// lifeTime 4, two seconds in gives a cutoff of 0.5. Using realtimeSinceStartup means the
        /// fade does not follow Time.timeScale.
        /// </summary>
        System.Collections.IEnumerator LifeTick()
        {
            float startTime = Time.realtimeSinceStartup;
            float t = 0.0f;
            do
            {
                t = Time.realtimeSinceStartup - startTime;
                _Dissolve(t / lifeTime);
                yield return null;
            } while (t < lifeTime);

            //Delete object or prep for resetting
            if (resettable)
            {
                rigidbody.isKinematic = true;
                gameObject.SetActive(false);
            }
            else
            {
                Destroy(gameObject);
            }
        }
    }

}
