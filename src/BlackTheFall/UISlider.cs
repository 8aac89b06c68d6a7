/*
 * Fills a Slider from saved player settings according to its key, on Start or whenever
 * UpdateSliderValue is called. For the resolution key, the slider range spans the
 * Screen.resolutions indices and its value is the current resolution's index.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BlackTheFall{
	public class UISlider : MonoBehaviour
	{
        public UISlider.Keys key;

        private Slider _slider;

        /// <summary>
        /// Valid only after Start has cached the Slider.
        /// </summary>
        public float Value {
            get { return this._slider.value; }

        }

		void Start()
		{
			_slider = GetComponent<Slider>();
			UpdateSliderValue();
		}


        public void UpdateSliderValue() {
            switch (key)
            {
                case UISlider.Keys.Sound:
                    _slider.value = GameDataManager.Instance.PlayerSettings.SoundVolume;
                    break;

                case UISlider.Keys.Gamma:
                    _slider.value = GameDataManager.Instance.PlayerSettings.GammaValue;
                    break;

                case UISlider.Keys.Vibration:
                    // Vibration is stored as a fraction, scaled by maxValue and truncated: 0.55
                    // with a maxValue of 10 gives 5.
                    _slider.value = (int)(GameDataManager.Instance.PlayerSettings.VibrationValue * _slider.maxValue);
                    break;

                case UISlider.Keys.Resolution:
                    _slider.maxValue = BTFCamera.GetSupportedResolutions().Length-1;
                    // IsResolutionSupported gives -1 when the current resolution is not listed.
                    _slider.value = BTFCamera.IsResolutionSupported (BTFCamera.CurrentResolution ());
                    Debug.LogError("UPDATING RES SLIDER " + _slider.maxValue + " | " + _slider.value);
                    break; 

                default:
                    // Reached only by a key value outside the four named members.
                    throw new System.Exception("UISlider : ERROR : Slider name not recognized : " + key.ToString());
            }
        }
	    
	    public enum Keys
	    {
	        Sound,
	        Gamma,
	        Vibration,
            Resolution
	    }
	}
}
