/*
 * Holds Xbox and PlayStation sprites for full and empty on/off states, but Start only assigns
 * emptyOn_xbox to the image.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIVibrationSetting : MonoBehaviour
{
    public Sprite fullOn_xbox;
    public Sprite fullOff_xbox;
    public Sprite emptyOn_xbox;
    public Sprite emptyOff_xbox;

    [Space]
    public Sprite fullOn_ps;
    public Sprite fullOff_ps;
    public Sprite emptyOn_ps;
    public Sprite emptyOff_ps;

    [Space]
    public Image image;

    public void Start()
    {
        this.image.sprite = emptyOn_xbox;
    }
}
