/*
 * Drives a light through random bursts of intensity changes and keeps optional shaft and bulb
 * renderers tinted in step with it. Start caches the light's starting intensity and the colours of
 * both materials, then either launches the Flicker loop or leaves the light dark. Flicker runs
 * FlickerEvent again and again, waiting a random delay between events, while auto stays true. Each
 * event jitters the intensity for a short random time and then settles on
 * _lightAfterEventIntensity, with a random chance of settling at zero. ToggleLight turns the light
 * on by restarting this loop, or off by stopping every coroutine and running one last event that
 * ends at zero.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class LightFlicker : MonoBehaviour
    {
        public bool lightOn = true;
        public bool auto = true;
        public float maxFlickerEventDelay = 3.0f;
        public float minFlickerEventDelay = 0f;
        public float minFlickerEventDuration = 0.05f;
        public float maxFlickerEventDuration = 0.2f;
        public float minFlickerSpeed = 0.001f;
        public float maxFlickerSpeed = 0.002f;
        public float minFlickerIntensity = 1.0f;
        public float intensityOvershoot = 1.0f;
        public float turnOffChance = 0.2f;
        public Light light;
        public Renderer lightShaft;
        public Renderer lightBulb;

        float _lightOriginalIntensity;
        Color _lightShaftColor;
        MaterialPropertyBlock _shaftProps;
        /// <summary>
        /// This shader property is read from the shaft's shared material in Start and afterwards
        /// written only through _shaftProps on this renderer, not to the shared material.
        /// </summary>
        const string _cShaftColorName = "_TintColor";
        Color _lightBulbColor;
        MaterialPropertyBlock _bulbProps;
        const string _cBulbColorName = "_EmissionColor";

        /// <summary>
        /// This handler can only switch the light on; calling it while the light is already lit
        /// does nothing, because ToggleLight returns early.
        /// </summary>
        void OnToggleSwitch()
        {
            ToggleLight(true);
        }

        public void ToggleLight(bool value)
        {
            if (value)
            {
                if (lightOn)
                {
                    return;
                }
                lightOn = true;
                light.enabled = true;
                // Flicker resets this value to zero on its first line, so the resting level
                // actually comes from the turn-off roll at the end of each event.
                _lightAfterEventIntensity = _lightOriginalIntensity;
                StartCoroutine(Flicker());
            }
            else
            {
                // Stopping the running Flicker loop first means later events cannot relight the
                // light; the closing event runs with turnOffEvents false, so it settles at the
                // zero set here. The light component itself stays enabled.
                StopAllCoroutines();
                lightOn = false;
                _lightAfterEventIntensity = 0;
                StartCoroutine(FlickerEvent(false));
            }
        }

        void Start()
        {
            // The intensity set in the editor becomes the full-on level, and SetLightIntensity
            // divides by it to get the tint fraction.
            _lightOriginalIntensity = light.intensity;

            if (lightShaft != null)
            {
                _lightShaftColor = lightShaft.sharedMaterial.GetColor(_cShaftColorName);
                _shaftProps = new MaterialPropertyBlock();
            }

            if (lightBulb != null)
            {
                _lightBulbColor = lightBulb.sharedMaterial.GetColor(_cBulbColorName);
                _bulbProps = new MaterialPropertyBlock();
            }

            if (lightOn)
            {
                StartCoroutine(Flicker());
            }
            else
            {
                // Starting dark sets the intensity and both tints to zero (a percent of 0 lerps to
                // black) before the light component is disabled.
                SetLightIntensity(0);

                light.enabled = false;
            }
        }

        float _flickerEventDuration = 0;
        float _eventStartTime = -1;

        /// <summary>
        /// One burst: with the defaults it lasts 0.05 to 0.2 seconds and picks a new intensity
        /// between minFlickerIntensity and the original intensity plus intensityOvershoot on every
        /// step. Each step waits 0.001 to 0.002 seconds, and a wait that short ends no sooner than
        /// the next frame.
        /// </summary>
        System.Collections.IEnumerator FlickerEvent(bool turnOffEvents)
        {
            _flickerEventDuration = Random.Range(minFlickerEventDuration, maxFlickerEventDuration);
            _eventStartTime = Time.time;

            while ((Time.time - _eventStartTime) < _flickerEventDuration)
            {
                SetLightIntensity(Random.Range(minFlickerIntensity, _lightOriginalIntensity + intensityOvershoot));
                yield return new WaitForSeconds(Random.Range(minFlickerSpeed, maxFlickerSpeed));
            }

            // Do an extra check for which state we want to end this event in
            if (turnOffEvents)
            {
                float eventResult = Random.Range(0f, 1f);
                // With turnOffChance 0.2, a roll below 0.2 leaves the light at zero. The
                // light.intensity check looks at the last burst value, not at the resting level.
                if (eventResult < turnOffChance && light.intensity != 0)
                {
                    // If we are off or less than, we want to turn off the light
                    _lightAfterEventIntensity = 0;
                }
                else
                {
                    // If we are on or greater than, we want to turn the light on
                    _lightAfterEventIntensity = _lightOriginalIntensity;
                }
            }
            // Once the burst is over, the light settles at the chosen level.
            SetLightIntensity(_lightAfterEventIntensity);
        }

        float _lightAfterEventIntensity = 0;

        /// <summary>
        /// Each pass runs one event and then waits between minFlickerEventDelay and
        /// maxFlickerEventDelay seconds (0 to 3 by default); with auto false, only a single event
        /// runs and the loop ends.
        /// </summary>
        System.Collections.IEnumerator Flicker()
        {
            _lightAfterEventIntensity = 0;

            do
            {
                yield return StartCoroutine(FlickerEvent(true));
                yield return new WaitForSeconds(Random.Range(minFlickerEventDelay, maxFlickerEventDelay));
            } while (auto);
        }

        /// <summary>
        /// Percent is intensity divided by the original: an intensity of 0.5 against an original of
        /// 2 gives 0.25, so the tint sits a quarter of the way from black to the cached colour.
        /// Color.Lerp clamps, so overshoot values above the original show the full colour.
        /// </summary>
        void SetLightIntensity(float intensity)
        {
            light.intensity = intensity;
            float percent = intensity / _lightOriginalIntensity;

            if (lightShaft != null)
            {
                var color = Color.Lerp(Color.black, _lightShaftColor, percent);
                _shaftProps.SetColor(_cShaftColorName, color);
                lightShaft.SetPropertyBlock(_shaftProps);
            }

            if (lightBulb != null)
            {
                var color = Color.Lerp(Color.black, _lightBulbColor, percent);
                _bulbProps.SetColor(_cBulbColorName, color);
                lightBulb.SetPropertyBlock(_bulbProps);
            }
        }
    }
}
