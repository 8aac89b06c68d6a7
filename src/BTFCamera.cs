/*
 * Keeps one camera at a 16:9 viewport inside any window by letterboxing or pillarboxing, with a
 * black background camera filling the bars, and applies the saved resolution on Awake. It can
 * redirect rendering into a RenderTexture shown on a RawImage taken from a menu controller. It
 * then records the window-to-texture scale in widthMultiplier and heightMultiplier, which
 * WorldToScreenPoint and ScreenPointToRay use to convert between the two spaces. The instance, its
 * camera and the background camera are static, so one enabled component is expected at a time.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class BTFCamera : MonoBehaviour 
{
    /// <summary>
    /// Set in OnEnable and cleared in OnDisable. pixelRect uses it to pick the camera rect over the
    /// full screen, and OnEnable logs an error when it is already set.
    /// </summary>
    private static bool isActive = false;
    public float widthMultiplier = 1;
    public float heightMultiplier = 1;
    /// <summary>
    /// Built from Screen size the first time pixelRect is read while no component is enabled, and
    /// not refreshed afterwards.
    /// </summary>
    private static Rect screenRect = Rect.zero;
    /// <summary>
    /// Scratch vector shared by the static conversion methods.
    /// </summary>
    private static Vector3 _tempScreenPos;
    private static Vector2 preferredAspectRatio = new Vector2(16,9);
    private static RenderTexture targetTexture = null;
    private float wantedAspectRatio;
    private static BTFCamera _instance;
    private static Camera cam;
    private static Camera backgroundCam;
    /// <summary>
    /// Window size at the last SetCamera call; Update compares the screen against it to redo the
    /// viewport after a resize.
    /// </summary>
    private Resolution screenRes = new Resolution();
    private RawImage targetScreen;

    [HideInInspector] public bool vsyncHack;
    [HideInInspector] public bool leaveVsyncOn;
    [HideInInspector] public bool quick;

    public static BTFCamera Instance{
        get{ return _instance; }
    }

    /// <summary>
    /// While a component is enabled this is the camera's letterboxed pixel area; otherwise it is
    /// the whole screen.
    /// </summary>
    public static Rect pixelRect
    {
        get
        {
            if (isActive)
                return cam.pixelRect;

            if (screenRect == Rect.zero)
                screenRect = new Rect(0f, 0f, Screen.width, Screen.height);
        
            return screenRect;
        }
    }

    /// <summary>
    /// Converts with Camera.main, then scales to window pixels. For example, a 960x540 texture on a
    /// 1920x1080 window gives multipliers of 2, so texture point (100,50) becomes (200,100).
    /// Instance must already be set by Awake.
    /// </summary>
    public static void WorldToScreenPoint(Vector3 worldPos, out Vector3 screenPos)
    {
        _tempScreenPos = Camera.main.WorldToScreenPoint(worldPos);
        _tempScreenPos.x *= Instance.widthMultiplier;
        _tempScreenPos.y *= Instance.heightMultiplier;

        screenPos = _tempScreenPos;
    }

    /// <summary>
    /// Inverse of WorldToScreenPoint: window point (200,100) with multipliers 2 becomes texture
    /// point (100,50) before the ray is built from Camera.main.
    /// </summary>
    public static void ScreenPointToRay(Vector3 screenPos, out Ray ray)
    {
        _tempScreenPos.x = screenPos.x / Instance.widthMultiplier;
        _tempScreenPos.y = screenPos.y / Instance.heightMultiplier;
        _tempScreenPos.z = screenPos.z;

        ray = Camera.main.ScreenPointToRay(_tempScreenPos);
    }

    /// <summary>
    /// Fits the viewport first, then applies the saved resolution if Screen.resolutions contains
    /// its width and height; otherwise it uses the last entry of that list.
    /// </summary>
    void Awake()
    {
        _instance = this;

        cam = GetComponent<Camera>();
        SetCamera();

        Debug.LogError("BTF CAMERA SETTING RESOLUTION");
        Resolution res = BlackTheFall.GameDataManager.Instance.PlayerSettings.ResolutionValue;

        if (IsResolutionSupported(res) >= 0)
            SetResolution(res);
        else
        {
            Resolution[] supportedRes = GetSupportedResolutions();
            SetResolution(supportedRes[supportedRes.Length - 1]);
        }

    }

    /// <summary>
    /// In quick mode vSyncCount is set immediately; otherwise VSyncRoutine changes it over several
    /// frames.
    /// </summary>
    void Start()
    {
        if (vsyncHack)
        {
            if (quick)
            {
                if (leaveVsyncOn) QualitySettings.vSyncCount = 1;
                else QualitySettings.vSyncCount = 0;

                Debug.LogError("[BTF CAMERA] VSync Hack Applied. VSync State : " + (leaveVsyncOn ? "ON" : "OFF"));
            }
            else StartCoroutine(VSyncRoutine(leaveVsyncOn));
        }
            
    }
    
    void Update()
    {
        if(Screen.width != screenRes.width || Screen.height != screenRes.height) 
        {
            SetCamera();
        }
    }

    void OnEnable()
    {
        if(isActive) Debug.LogError("[BTF CAMERA] There is another camera with the BTFCamera component! Make sure there's only one!");

        isActive = true;
    }

    void OnDisable()
    {
        isActive = false;
    }
	public static Resolution[] GetSupportedResolutions()
	{
		return Screen.resolutions;
	}

	/// <summary>
	/// Always requests full screen, and only calls Screen.SetResolution when width or height
	/// differ.
	/// </summary>
	public static void SetResolution(Resolution res)
	{
        Debug.LogError("RES: Setting resolution " + res.width + " | " + res.height  + " ... current: "  + CurrentResolution().width  + " | " + CurrentResolution().height);

        // The screen is only changed when the width or the height differs from the current
        // resolution.
        if(CurrentResolution().width != res.width
            || CurrentResolution().height != res.height)
			    Screen.SetResolution(res.width, res.height, true);
	}

	public static Resolution CurrentResolution()
	{
		return Screen.currentResolution;
	}

	/// <summary>
	/// Returns the index in Screen.resolutions of the first entry whose width and height match,
	/// ignoring refresh rate, or -1 when none does. UISlider uses this index as its slider value.
	/// </summary>
	public static int IsResolutionSupported(Resolution res)
	{
		for (int i = 0; i < GetSupportedResolutions().Length; ++i) 
		{
            Resolution resolution = GetSupportedResolutions()[i];

            if(resolution.width == res.width && resolution.height == res.height) return i;

		}

		return -1;
	}

    /// <summary>
    /// Cycles the format ARGB32, ARGBHalf, ARGBFloat and back to ARGB32, and sends any other format
    /// to ARGB32. It builds a new texture of the same size and depth and binds it to the camera and
    /// the screen image. It needs LoadRenderTextureRoutine to have assigned targetTexture and
    /// targetScreen first.
    /// </summary>
    public void ChangeRenderTextureFormat()
    {
        RenderTextureFormat newFormat = RenderTextureFormat.ARGB32;

        switch(targetTexture.format)
        {
            case RenderTextureFormat.ARGB32:
                newFormat = RenderTextureFormat.ARGBHalf;
                break;

            case RenderTextureFormat.ARGBHalf:
                newFormat = RenderTextureFormat.ARGBFloat;
                break;

            case RenderTextureFormat.ARGBFloat:
                newFormat = RenderTextureFormat.ARGB32;
                break;
        }

        targetTexture = new RenderTexture(targetTexture.width, targetTexture.height, targetTexture.depth, newFormat);

        cam.targetTexture = targetTexture;
        targetScreen.texture = targetTexture;

        Debug.LogError("[BTF CAMERA] Format " + newFormat);
    }

    public void LoadRenderTexture()
    {
        StartCoroutine(LoadRenderTextureRoutine());
    }

    /// <summary>
    /// Loads the texture from Resources once and gives up if it is larger than the window in either
    /// dimension. It then polls each frame until a menu controller exposes a target image,
    /// preferring SceneMenuController. The multipliers are set last; a 1920x1080 window over a
    /// 1280x720 texture gives 1.5 for both.
    /// </summary>
    IEnumerator LoadRenderTextureRoutine()
    {
        if(targetTexture == null)
        {
            targetTexture = Resources.Load<RenderTexture>("BTFCameraRT");

            if(targetTexture == null){
                Debug.LogError("[BTF CAMERA] ERROR : Target Render Texture could not be loaded from Resources!");
                yield break;
            }
        }

        if(targetTexture.width > Screen.width || targetTexture.height > Screen.height)
        {
            Debug.LogError("[BTF CAMERA] Screen res <" + Screen.width +" | " + Screen.height +"> is lower than target resolution <" + targetTexture.width  + " | " + targetTexture.height  + "> QUTTING RESIZING OF SCREEN");

            yield break;
        }

        while(targetScreen == null)
        {
            targetScreen = (BlackTheFall.SceneMenuController.Instance == null) ? (BlackTheFall.MainMenuController.Instance == null) ? null : BlackTheFall.MainMenuController.Instance.targetScreen : BlackTheFall.SceneMenuController.Instance.targetScreen;

            if(targetScreen == null) Debug.LogError("[BTF CAMERA] ERROR : Target Image could not be found! Trying again...");
            
            // Retries on the next frame instead of looping within one.
            yield return null;
        } 

        cam.targetTexture = targetTexture;
        targetScreen.texture = targetTexture;
        // Opaque white undoes the zero alpha that UnloadRenderTexture sets.
        targetScreen.color = Color.white;

        widthMultiplier = (float)Screen.width / (float)targetTexture.width;
        heightMultiplier = (float)Screen.height / (float)targetTexture.height;

        Debug.LogError("[BTF CAMERA] Resizing done. Rendering at " + targetTexture.width + "x" + targetTexture.height  + " resolution");
    }

    /// <summary>
    /// Stops rendering into the texture and hides the image with zero alpha; the multipliers keep
    /// their last values.
    /// </summary>
    public void UnloadRenderTexture()
    {

        // Falls back to MainMenuController when no SceneMenuController instance exists.
        RawImage targetScreen = (BlackTheFall.SceneMenuController.Instance == null) ? BlackTheFall.MainMenuController.Instance.targetScreen : BlackTheFall.SceneMenuController.Instance.targetScreen;

        if(targetScreen == null)
        {
            Debug.LogError("[BTF CAMERA] Target Image could not be found!");
            return;
        }

        cam.targetTexture = null;
        targetScreen.color = new Color(1f, 1f, 1f, 0f);

        Debug.LogError("[BTF CAMERA] Bypass Rendering OFF");
    }


    /// <summary>
    /// Changes vSyncCount one frame apart: off, then on, then off again unless leaveVsyncOn is set,
    /// so it ends in the requested state.
    /// </summary>
    IEnumerator VSyncRoutine(bool leaveVsyncOn)
    {
        yield return null;
        QualitySettings.vSyncCount = 0;
        yield return null;
        QualitySettings.vSyncCount = 1;
        yield return null;

        if (!leaveVsyncOn)
        {
            QualitySettings.vSyncCount = 0;
            yield return null;
        }

        Debug.LogError("[BTF CAMERA] VSync Hack Applied. VSync State : " + (leaveVsyncOn ? "ON" : "OFF"));

    }

    public void SetCamera()
    {
        float targetAspect = preferredAspectRatio.x / preferredAspectRatio.y;

        screenRes.width = Screen.width;
        screenRes.height = Screen.height;

        float windowAspect = (float)screenRes.width / (float)screenRes.height;

        // Both aspects are truncated to two decimals, so a 1366x768 window (1.778) and 16:9
        // (1.777) both become 1.77, use the full viewport, and drop the background camera.
        if ((int)(windowAspect*100f)/100f == (int)(targetAspect * 100f)/100f)
        {
            cam.rect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);

            if(backgroundCam)
                Destroy(backgroundCam.gameObject);
        }
        else
        {
            Debug.Log("[Custom Aspect Ratio] Setting aspect ratio on <"  + cam.name + "> to <" +  preferredAspectRatio.x + ":" + preferredAspectRatio.y + ">");

            // A wider window gets pillarboxed. For 2560x1080, inset = 1 − 1.778/2.370 = 0.25,
            // giving x 0.125 and width 0.75. A taller 1920x1200 window gets inset 0.1, giving y
            // 0.05 and height 0.9.
            if (windowAspect > targetAspect)
            {
                var inset = 1.0f - targetAspect / windowAspect;
                cam.rect = new Rect((inset / 2f), 0.0f, 1.0f - inset, 1.0f);
            }
            else
            {
                var inset = 1.0f - windowAspect / targetAspect;
                cam.rect = new Rect(0.0f, (inset / 2f), 1.0f, 1.0f - inset);

            }

            // Created once and kept until the aspect matches again. With the lowest depth, a black
            // clear and an empty cullingMask, it draws first and leaves the bars outside cam.rect
            // black.
            if(!backgroundCam)
            {
                backgroundCam = new GameObject("BackgroundCam", typeof(Camera)).GetComponent<Camera>();
                backgroundCam.depth = int.MinValue;
                backgroundCam.clearFlags = CameraClearFlags.SolidColor;
                backgroundCam.backgroundColor = Color.black;
                backgroundCam.cullingMask = 0;
                backgroundCam.useOcclusionCulling = false;
                backgroundCam.hdr = false;

                backgroundCam.orthographic = true;
                backgroundCam.nearClipPlane = 0.1f;
                backgroundCam.farClipPlane = 0.2f;
            }
        }
    }

}
