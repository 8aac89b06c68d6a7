/*
 * Swaps an intact solid mesh for physics-driven fragments. AddFragment collects the fragments and
 * hides them while a solid exists, and RegisterImpact raises the hit event and plays impact
 * particles at the hit point. The first BreakFragment call hides the solid and shows the fragments
 * and debris; after that, FRAGMENT mode throws one fragment per call and EXPLODE throws them all.
 * When none remain it raises the destroyed event and plays destroy particles. Unless a ResetObject
 * component was found at Start, it also destroys the solid, and Reset restores the pre-break
 * state.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
    public class BreakableObject : MonoBehaviour
    {
        public delegate void OnObjectHit();
        public delegate void OnObjectDestroyed();

        /// <summary>
        /// FRAGMENT throws only the fragment passed to BreakFragment; EXPLODE throws every
        /// registered fragment on each call.
        /// </summary>
        public enum     BREAK_TYPE
        {
            FRAGMENT    = 0,
            EXPLODE     = 1
        }
        
        /// <summary>
        /// Selects the impulse direction in _ThrowFragment: IMPACT uses the hit direction, NORMAL
        /// the surface normal, and CENTER the unit vector from the fragments' mean position to the
        /// fragment.
        /// </summary>
        public enum     BREAK_DIRECTION
        {
            IMPACT      = 0,
            NORMAL      = 1,
            CENTER      = 2
        }

        //editor tweaks
        public BREAK_DIRECTION  breakDirection = BREAK_DIRECTION.NORMAL;
        public int              toughness = 2;
        /// <summary>
        /// Maximum tilt in degrees, applied independently about X and Y to each impulse direction;
        /// 10 gives a random tilt in [-10, 10] on each axis.
        /// </summary>
        public float            breakAngle = 10.0f;
        /// <summary>
        /// Base impulse; each throw varies it by up to a quarter, so 6 yields a magnitude between
        /// 4.5 and 7.5.
        /// </summary>
        public float            breakForce = 6.0f;
        public float            spinStrength = 20.0f;

        //inspector links
        public GameObject               solid;
        public List<GameObject>         debris;
        /// <summary>
        /// Particle prefabs are instantiated once in Start, and the single instance of each is
        /// moved to the hit point every time it plays.
        /// </summary>
        public GameObject               impactFx;
        public GameObject               destroyFx;
        public BREAK_TYPE               breakType;
        public event OnObjectHit        OnObjectHitHandler;
        public event OnObjectDestroyed  OnObjectDestroyedHandler;

        // private vars
        private ParticleSystem      _impactPfx;
        private ParticleSystem      _destroyPfx;
        /// <summary>
        /// True when a ResetObject component exists at Start; it keeps the solid and the particle
        /// objects alive so they can be shown and played again after Reset.
        /// </summary>
        private bool                _resettable;
        private bool                _broken;
        private List<ObjectFragment> _fragments;
        /// <summary>
        /// Counts fragments not yet thrown; reaching zero triggers the destroy path in
        /// BreakFragment.
        /// </summary>
        private int                 _fragmentsCount;
        private Vector3             _center;


        /// <summary>
        /// On an unbroken object only fragment toughness is reset. Otherwise the solid is shown
        /// again, the debris is hidden, and each fragment is reset and, when a solid exists, hidden
        /// again before the counter is refilled.
        /// </summary>
        public void     Reset()
        {
            if(!_broken)
            {
                for(int tr = 0, length = _fragments.Count; tr < length; ++tr)
                    _fragments[tr].ResetToughness();
                return;
            }

            _broken = false;
            if(solid)
            {
                solid.GetComponent<MeshRenderer>().enabled = true;
            }

            foreach(GameObject debrisPart in debris)
            {           
                MeshRenderer debrisRenderer = debrisPart.GetComponent<MeshRenderer>();
                debrisRenderer.enabled = false;
            }

            foreach(ObjectFragment fragmentPart in _fragments)
            {
                fragmentPart.Reset();
                if(solid != null)
                    fragmentPart.renderer.enabled = false;
            }

            // Refilled to the list size so the destroy path can fire again on the next break.
            _fragmentsCount = _fragments.Count;
        }

        /// <summary>
        /// Creates the list on first use; each call appends and counts, so a fragment added twice
        /// is counted twice.
        /// </summary>
        public void     AddFragment(ObjectFragment fragment)
        {
            if(_fragments == null)
            {
                _fragments = new List<ObjectFragment>();
                _fragmentsCount = 0;
            }

            _fragments.Add(fragment);
            ++_fragmentsCount;

            if(solid != null)
                fragment.renderer.enabled = false;

            if(GetComponent<ResetObject>())
                fragment.resettable = true;
        }

        /// <summary>
        /// Hands the fragment to physics. Velocities are cleared so earlier motion does not add to
        /// the throw, then a tilted, randomly scaled impulse and a random spin are applied before
        /// the fragment is detached.
        /// </summary>
        private void    _ThrowFragment(ObjectFragment fragment, Vector3 direction, Vector3 normal)
        {
            fragment.rigidbody.isKinematic = false;

            Quaternion  force_quat = Quaternion.Euler(Random.Range(-breakAngle, breakAngle), Random.Range(-breakAngle, breakAngle), 0.0f);
            float       force = breakForce + Random.Range(-breakForce / 4.0f, breakForce / 4.0f);

            Vector3     force_dir = Vector3.up;
            if(breakDirection == BREAK_DIRECTION.CENTER)
                force_dir = (fragment.transform.position - _center).normalized;
            else
                force_dir = (breakDirection == BREAK_DIRECTION.NORMAL) ? normal : direction;

            fragment.rigidbody.velocity = Vector3.zero;
            fragment.rigidbody.angularVelocity = Vector3.zero;
            // Impulse mode changes velocity at once by force divided by mass; the rotation tilts
            // the direction before it is scaled.
            fragment.rigidbody.AddForce(force_quat * force_dir * force, ForceMode.Impulse);
            fragment.rigidbody.angularVelocity = new Vector3(Random.Range(-spinStrength, spinStrength), Random.Range(-spinStrength, spinStrength), Random.Range(-spinStrength, spinStrength));
            fragment.Detach();
        }

        //IBreakable
        public void     RegisterImpact(ObjectFragment fragment, Vector3 pos, Vector3 direction, Vector3 normal)
        {
            if(OnObjectHitHandler != null)
                OnObjectHitHandler();

            if(_impactPfx)
            {
                _impactPfx.transform.position = pos;
                StartCoroutine(_PlayImpactFx());
            }
        }

        public void     BreakFragment(ObjectFragment fragment, Vector3 pos, Vector3 direction, Vector3 normal)
        {
            //break setup
            if(!_broken)
                _SetupObjectBreaking();                
            
      		if(breakType == BREAK_TYPE.FRAGMENT)
            {
                _ThrowFragment(fragment, direction, normal);
                // Example: with three registered fragments, the third FRAGMENT-mode break brings
                // this to zero.
                --_fragmentsCount;
            }
            else
            {
                // Recomputed from the current positions on each EXPLODE call rather than reusing
                // the value computed during setup.
                if(breakDirection == BREAK_DIRECTION.CENTER)
                {
                    _center = Vector3.zero;
                    foreach(ObjectFragment fragmentPart in _fragments)
                        _center += fragmentPart.transform.position;

                    _center /= _fragments.Count;
                }

                foreach(ObjectFragment fragmentPart in _fragments)
                {
                    _ThrowFragment(fragmentPart, direction, normal);
                }
                _fragmentsCount = 0;
            }

            if(_fragmentsCount == 0)
            {
                if(OnObjectDestroyedHandler != null)
                    OnObjectDestroyedHandler();

                if(_destroyPfx)
                {
                    _destroyPfx.transform.position = pos;
                    StartCoroutine(_PlayDestroyFx());
                }

                if(solid != null && !_resettable)
                    Destroy(solid);
            }
        }

        /// <summary>
        /// Runs once per break cycle: it hides the solid, shows the fragment and debris renderers,
        /// averages the fragment positions into _center and marks the object broken.
        /// </summary>
        private void    _SetupObjectBreaking()
        {
            if(solid)
            {
                MeshRenderer    renderer = solid.GetComponent<MeshRenderer>();
                renderer.enabled = false;
            }

            _center = Vector3.zero;
            foreach (ObjectFragment fragmentPart in _fragments)
            {
                _center += fragmentPart.transform.position;
                if(fragmentPart.renderer != null)
                    fragmentPart.renderer.enabled = true;
            }
            if(_fragments.Count > 0)
                _center /= _fragments.Count;

            foreach(GameObject debrisPart in debris)
            {            
                MeshRenderer debrisRenderer = debrisPart.GetComponent<MeshRenderer>();
                debrisRenderer.enabled = true;
            }
            _broken = true;
        }

        private IEnumerator     _PlayImpactFx()
        {
            _impactPfx.Play();

            yield return new WaitForSeconds(0.2f);
            _impactPfx.Stop();
        }

        /// <summary>
        /// Waits frame by frame until the destroy particles finish; non-resettable objects then
        /// destroy both particle objects, while resettable ones keep them for the next break.
        /// </summary>
        private IEnumerator     _PlayDestroyFx()
        {
            _destroyPfx.Play();

            while(_destroyPfx.isPlaying)
            {
                yield return null;
            }

            _destroyPfx.Stop();

            if(!_resettable)
            {
                Destroy(_destroyPfx.gameObject);

                if(_impactPfx && !_resettable)
                    Destroy(_impactPfx.gameObject);
            }
        }

        private void    Start()
        {
            // deactivate all pieces
            foreach (GameObject debrisPart in debris)
            {
                MeshRenderer debrisRenderer = debrisPart.GetComponent<MeshRenderer>();
                debrisRenderer.enabled = false;
            }
            GameObject  pfx;

            //instantiate impact particle system and deactivate it
            if(impactFx)
            {
                pfx = Instantiate(impactFx);
                _impactPfx = pfx.GetComponent<ParticleSystem>();
                if(_impactPfx.isPlaying)
                    _impactPfx.Stop();
            }

            //instantiate destroy particle system and deactivate it
            if(destroyFx)
            {
                pfx = Instantiate(destroyFx);
                _destroyPfx = pfx.GetComponent<ParticleSystem>();
                if(_destroyPfx.isPlaying)
                    _destroyPfx.Stop();
            }

            if(GetComponent<ResetObject>())
                _resettable = true;
        }
    }
}
