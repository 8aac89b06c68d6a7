/*
 * Goes with the resolution slider. Each frame it fades the arrow colors between white and red
 * depending on whether the slider is selected, and rewrites the width and height labels when the
 * slider's integer value changes. OnValueChanged applies the chosen Screen.resolutions entry and
 * saves it to player settings.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIResolutionSetting : MonoBehaviour
{
	public Slider slider;

	[Space]
	public Image leftArrow;
	public Image rightArrow;

	[Space]
	public Text widthText;
	public Text heightText;

	float selectValue, cachedSelectValue;

	float fadeSpeed = 0.27f;

	/// <summary>
	/// -1 forces the labels to be written on the first Update, since slider indices start at 0.
	/// </summary>
	int cachedSliderValue = -1;

	private Color _deselectedColor = Color.white;
	private Color _selectedColor = Color.red;

	void Awake()
	{
	}

    void Update()
    {
        if (UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject == slider.gameObject)
		{
			// Steps 0.27 per frame, so a full fade takes four frames (1.08, clamped to 1), however
			// long those frames are.
			if (selectValue < 1f) selectValue += fadeSpeed;
		}
		else
		{
			if (selectValue > 0f) selectValue -= fadeSpeed; 
		}

		selectValue = Mathf.Clamp01 (selectValue);

		// Colors are written only when the fade value moved.
		if (cachedSelectValue != selectValue)
		{
			leftArrow.color = Color.Lerp (_deselectedColor, _selectedColor, selectValue);
			rightArrow.color = Color.Lerp (_deselectedColor, _selectedColor, selectValue);

			cachedSelectValue = selectValue;
		}


		if((int)slider.value != cachedSliderValue) 
		{
			widthText.text = LocalizationManager.FormatText (BTFCamera.GetSupportedResolutions () [(int)slider.value].width.ToString(), 1, false, 0);
			heightText.text = LocalizationManager.FormatText (BTFCamera.GetSupportedResolutions () [(int)slider.value].height.ToString (), 1, false, 0);

			cachedSliderValue = (int)slider.value;
		}
    }

	/// <summary>
	/// Treats the slider value as an index into Screen.resolutions, matching the range UISlider
	/// sets.
	/// </summary>
	public void OnValueChanged(Slider target)
	{
		Resolution res = BTFCamera.GetSupportedResolutions () [(int)target.value];

		BTFCamera.SetResolution (res);

        BlackTheFall.GameDataManager.Instance.PlayerSettings.ResolutionValue = res;
	}
}
