/*
 * Draws a full-screen texture through IMGUI, with an alpha that ramps toward maxAlpha or toward
 * zero at fadeSpeed per second in the direction of fadeDir. When it reaches maxAlpha with
 * showButton set, the fade stops and a button appears that quits the application, as do two input
 * buttons. With autoDisable set, the component turns itself off when the fade reaches its end.
 */
using UnityEngine;

public class ScreenFader : MonoBehaviour {

    public float fadeSpeed = 0.2f;
    public float maxAlpha = 1.0f;
    public int fadeDir = 1;
    public bool showButton = true;
    public bool fade;
    public Texture2D fadeTexture;
    public bool autoDisable;
    public float Alpha
    {
        get { return _alpha; }
        set { _alpha = value; }
    }

    float _alpha;
    int _drawDepth = -1000;
    bool _drawTexture;

    void Start()
    {
        // A fadeDir of 1 fades in from transparent; any other value starts opaque at maxAlpha.
        if (fadeDir == 1)
        {
            _alpha = 0.0f;
        }
        else
        {
            _alpha = maxAlpha;
        }
        _drawTexture = false;
    }

    protected float _lastTime = -1f;

    void OnGUI()
    {
        Color prevColor = GUI.color;

        if (fade)
        {
            // Take current time and substract this from last frame time
            // to fade the texture evenly independent of the framerate
            if (Time.time != _lastTime)
            {
                // OnGUI can run several times per frame, and comparing against _lastTime lets only
                // the first call of each frame advance alpha.
                _lastTime = Time.time;
                // For example, a fadeSpeed of 0.2 takes five seconds to go from 0 to a maxAlpha of
                // 1.
                _alpha += fadeDir * fadeSpeed * Time.deltaTime;
                _alpha = Mathf.Clamp(_alpha, 0.0f, maxAlpha);
            }

            Color newColor = new Color(GUI.color.r, GUI.color.g, GUI.color.b, _alpha);
            GUI.color = newColor;
            _drawTexture = true;
            
        }

        // Once set, _drawTexture stays true, so the texture keeps drawing at the last alpha even
        // after fade is cleared.
        if (_drawTexture)
        {
            GUI.depth = _drawDepth;
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), fadeTexture);
            GUI.color = prevColor;

            // Exact equality works here because Clamp returns maxAlpha itself whenever alpha
            // reaches or passes it.
            if(_alpha == maxAlpha && showButton)
            {
                fade = false;

                var buttonRect = new Rect((Screen.width / 2) - 10, (Screen.height / 2) - 50, 100, 20);
                if (GUI.Button(buttonRect, "Bravo ba!") || Input.GetButton("JoystickAction") || Input.GetButton("DesignatorSelect"))
                {
                    Application.Quit();
                }

            }
        }

        // Disabling the component stops OnGUI, so the overlay disappears at the end of the fade.
        if (autoDisable)
        {
            if (fadeDir == 1)
            {
                if (_alpha == maxAlpha)
                {
                    enabled = false;
                }
            }
            else if (_alpha == 0.0f)
            {
                enabled = false;
            }
        }
    }
}
