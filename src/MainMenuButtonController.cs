/*
 * Shows or hides one main-menu button. The Button, its HorizontalLayoutGroup and the Text on its
 * first child are looked up on first use, and ToggleButton switches interaction, layout and text
 * visibility together.
 */
using UnityEngine;
using UnityEngine.UI;

public class MainMenuButtonController : MonoBehaviour
{
    private Button _button;
    private Button myButton
    {
        get
        {
            if (_button == null)
            {
                _button = GetComponent<Button>();
            }
            return _button;
        }
    }

    private Text _text;
    private Text myText
    {
        get
        {
            if (_text == null)
            {
                // Assumes the label is the first child.
                _text = transform.GetChild(0).GetComponent<Text>();
            }
            return _text;
        }
    }

    private HorizontalLayoutGroup _layoutGroup;
    private HorizontalLayoutGroup layoutGroup
    {
        get
        {
            if(_layoutGroup == null)
            {
                _layoutGroup = GetComponent<HorizontalLayoutGroup>();
            }
            return _layoutGroup;
        }
    }

    public bool isActive;
    Color initialColor = Color.white;

    void Awake()
    {
        // Colour at wake-up, restored whenever the button is switched off.
        initialColor = myText.GetComponent<Text>().color;
    }

    public void ToggleButton(bool active)
    {
        myButton.interactable = active;
        myButton.enabled = active;
        layoutGroup.enabled = active;

        myText.gameObject.SetActive(active);

        if (!active) // Reset text color if it's inactive
        {
            myText.color = initialColor;
        }

        // Mirrors the last state passed to ToggleButton.
        isActive = active;
    }
}
