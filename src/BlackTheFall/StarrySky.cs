/*
 * Scatters a dome of star copies around this object at Start and keeps it centred on the player
 * camera. Each star is placed starDistance away in a random direction within the horizontal and
 * vertical angle ranges, turned toward the centre and given a random uniform scale. The first
 * twinkleStarsNo stars also get a random twinkle period. Every frame, Update moves the dome to the
 * camera and ramps each twinkling star's emission from black to white over its period, using one
 * shared property block.
 */
using UnityEngine;
using System.Collections.Generic;
namespace BlackTheFall
{
    public class StarrySky : MonoBehaviour
    {
        public uint starsNo = 1500;
        public uint twinkleStarsNo = 500;
        public float twinkleFrequency = 0.05f;
        public float starDistance = 250.0f;
        public Transform starObject;
        public Vector2 horizSpreadAngles = new Vector2(40.0f, 140.0f);
        public Vector2 vertSpreadAngles = new Vector2(20.0f, 90.0f);
        public Vector2 starScale;

        private MaterialPropertyBlock _starProps;

        private class StarInfo
        {
            public Renderer renderer;
            public float twinkle;
        }
        private List<StarInfo> _twinkleStars;

        void Start()
        {
            Camera cam = BlackTheFall.GameManager.Instance.PlayerCamera.GetComponent<Camera>();
            if(!cam)
            {
                return;
            }

            _twinkleStars = new List<StarInfo>();

            for (uint i = 0; i < starsNo; ++i)
            {
                float horizAngle = Mathf.Lerp(horizSpreadAngles.x, horizSpreadAngles.y, Random.value);
                float vertAngle = Mathf.Lerp(vertSpreadAngles.x, vertSpreadAngles.y, Random.value);

                // The rotation is a yaw about up, then a tilt about right, applied to Vector3.up.
                // A vertAngle of 0 points straight up and 90 lies on the horizon, so the default
                // range of 20 to 90 keeps the stars above the horizon.
                Quaternion rotation = Quaternion.AngleAxis(horizAngle, Vector3.up) * Quaternion.AngleAxis(vertAngle, Vector3.right);

                Vector3 starPos = rotation * Vector3.up * starDistance;

                // LookRotation(-starPos) points the star's forward at the centre, and the extra
                // -90 degree turn about x makes its local up face the centre instead. Parenting
                // each star to this transform lets the whole dome move with it.
                GameObject star = Instantiate(starObject.gameObject, starPos, Quaternion.LookRotation(-starPos) * Quaternion.AngleAxis(-90.0f, Vector3.right), transform);
                if (!star)
                {
                    continue;
                }

                Transform starTransform = star.transform;
                float scale = Mathf.Lerp(starScale.x, starScale.y, Random.value);
                starTransform.localScale = new Vector3(scale, scale, scale);

                // The twinkling stars are simply the first twinkleStarsNo created; with the
                // defaults, 500 of the 1500 twinkle.
                if (i < twinkleStarsNo)
                {
                    StarInfo starInfo = new StarInfo();
                    starInfo.renderer = star.GetComponent<Renderer>();
                    // The period falls between 0 and twinkleFrequency seconds (0.05 by default).
                    // Update skips a zero period rather than divide by it.
                    starInfo.twinkle = Random.value * twinkleFrequency;
                    _twinkleStars.Add(starInfo);
                }
            }

            _starProps = new MaterialPropertyBlock();

        }

        // Update is called once per frame
        void Update()
        {
            if(GameManager.Instance.PlayerCamera)
            {
                transform.position = GameManager.Instance.PlayerCamera.transform.position;
            }

            float t = Time.time;
            Color col = new Color(1.0f, 1.0f, 1.0f, 1.0f);
            for (int i = 0; i < _twinkleStars.Count; ++i)
            {
                if(_twinkleStars[i].twinkle != 0.0f)
                {
                    // Brightness follows a sawtooth: with a period of 0.04 and t of 1.01, t mod
                    // 0.04 is 0.01, which gives a 0.25 grey. It climbs to white and drops back to
                    // black once per period.
                    col.r = col.g = col.b = (t % _twinkleStars[i].twinkle) / _twinkleStars[i].twinkle;

                    // One block is reused for every star; SetPropertyBlock copies its values into
                    // the renderer, so changing the block for the next star leaves the previous
                    // one as set.
                    _starProps.SetColor("_EmissionColor", col);
                    _twinkleStars[i].renderer.SetPropertyBlock(_starProps);
                }
            }
        }
    }
}
