/*
 * Animates a line-rendered beam's material every frame. It sets the width, scrolls the main
 * texture and a _NoiseTex layer, and tiles both textures along the beam's length. A coroutine
 * shifts the scroll speed factor every one to three seconds. ImpulseRenderer fetches the impulse
 * particle system's renderer on first use.
 */
using System.Collections;
using UnityEngine;

namespace BlackTheFall
{
    public class LaserBeam : MonoBehaviour
    {
        public ParticleSystem impulseFx;
        public float scrollSpeed = 0.5f;
        public float noiseSize = 1.0f;
        public float size = 10f;
        public float width = 0.5f;

        [HideInInspector]
        public float widthScale = 1.0f;

        private ParticleSystemRenderer _renderer;
        private LineRenderer _lRenderer;
        private Material _material;
        private Vector2 _offsetVec;
        private float _aniDir = 1.0f;

        public ParticleSystemRenderer ImpulseRenderer
        {
            get
            {
                if (_renderer == null)
                {
                    _renderer = impulseFx.GetComponent<ParticleSystemRenderer>();
                }

                return _renderer;
            }
        }

        // Use this for initialization
        private void Start()
        {
            _lRenderer = GetComponent<LineRenderer>();
            // Reading material gives this renderer its own material instance, so the offsets set
            // here leave the shared asset alone.
            _material = _lRenderer.material;
            _offsetVec = new Vector2();
            StartCoroutine(ChoseNewAnimationTargetCoroutine());
        }

        private IEnumerator ChoseNewAnimationTargetCoroutine()
        {
            while (true)
            {
                // Moves 10% toward a random value in 0.5–1.5, so a value starting at 1.0 stays in
                // that range; for example, 1.0 with a draw of 1.5 becomes 1.05.
                _aniDir = _aniDir * 0.9f + Random.Range(0.5f, 1.5f) * 0.1f;
                yield return new WaitForSeconds(1 + Random.value * 2);
            }
        }

        // Update is called once per frame
        private void Update()
        {
            // widthScale lets another component scale the configured width without changing it.
            _lRenderer.startWidth = width * widthScale;
            _lRenderer.endWidth = width * widthScale;
            // The main texture adds a per-frame step, while the noise offset is set from absolute
            // time with the opposite sign, so the two layers scroll in opposite directions.
            _offsetVec.x = Time.deltaTime * _aniDir * scrollSpeed;
            _offsetVec.y = 0.0f;
            _material.mainTextureOffset = _material.mainTextureOffset + _offsetVec;

            _offsetVec.x = -Time.time * _aniDir * scrollSpeed;
            _offsetVec.y = 0.0f;
            _material.SetTextureOffset("_NoiseTex", _offsetVec);

            // Tiling is 0.1 per unit of size, so the default of 10 gives one repeat along the
            // beam, and the noise repeats noiseSize times as often.
            _offsetVec.x = 0.1f * size;
            _offsetVec.y = 1.0f;
            _material.mainTextureScale = _offsetVec;
            _offsetVec.x = 0.1f * size * noiseSize;
            _offsetVec.y = noiseSize;
            _material.SetTextureScale("_NoiseTex", _offsetVec);
        }
    }
}
