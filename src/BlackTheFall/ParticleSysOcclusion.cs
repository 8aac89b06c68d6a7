/*
 * Plays a set of particle systems only while one bounding sphere is both inside the main camera's
 * view and within a set distance of the player camera, and stops and clears them otherwise. Awake
 * builds the culling group, Start attaches the cameras, Unity calls the change handler whenever
 * the state moves, and OnDestroy releases the group.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class ParticleSysOcclusion : MonoBehaviour
    {
        public float radius;
        public float distance;
        public ParticleSystem[] particleSystems;

        private CullingGroup _cullingGroup;

        private bool _frustumVisible = true;

        private bool _distanceVisible = true;

        private void Awake()
        {
            _cullingGroup = new CullingGroup();
            // The sphere is placed once at the object's position when Awake runs, and later moves
            // of the object leave it where it was.
            _cullingGroup.SetBoundingSpheres(new BoundingSphere[] { new BoundingSphere(transform.position, radius) });
            _cullingGroup.SetBoundingSphereCount(1);
            _cullingGroup.SetBoundingDistances(new float[] { distance });
            _cullingGroup.onStateChanged = CullingStateChanged;
        }

        private void Start()
        {
            _cullingGroup.targetCamera = Camera.main;
            _cullingGroup.SetDistanceReferencePoint(GameManager.Instance.PlayerCamera.transform);
        }

        private void CullingStateChanged(CullingGroupEvent evt)
        {
            _frustumVisible = evt.isVisible;
            // Distance band 0 covers 0 up to distance, so any higher band means the sphere is too
            // far away.
            _distanceVisible = evt.currentDistance == 0;
            if (_frustumVisible && _distanceVisible)
            {
                for (int i = 0; i < particleSystems.Length; ++i)
                {
                    if (particleSystems[i])
                        particleSystems[i].Play();
                }
            }
            else
            {
                for (int i = 0; i < particleSystems.Length; ++i)
                {
                    if (particleSystems[i])
                    {
                        particleSystems[i].Stop();
                        particleSystems[i].Clear();
                    }
                }
            }
        }

        private void OnDestroy()
        {
            if (_cullingGroup != null)
            {
                _cullingGroup.Dispose();
                _cullingGroup = null;
            }
        }
    }
}
