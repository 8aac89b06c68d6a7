/*
 * Animates a Light's cookie, also in edit mode. With scanToggle off, the target cookie is used as
 * is. Otherwise each Update renders targetCookie through a material built from the hidden scan
 * shader, using the scan and mask textures, into a render texture that becomes the cookie.
 */
using UnityEngine;

[ExecuteInEditMode]
[RequireComponent(typeof(Light))]
public class EyeScanner : MonoBehaviour
{
	public Texture targetCookie = null;
	public Texture mask = null;
	public Texture scan = null;
	[HideInInspector]public Shader _shader = null; //The scanline shader
	private Material _mat = null;
	private Light _light = null;
	private RenderTexture _tempTex = null;
	public bool scanToggle = true;
	[Range(0,1)]public float scanSpeed = 0.33f;
	public bool xAxis = true;
	public bool yAxis = true;
	[Range(0,0.5f)]public float offset = 0.5f;
	void OnEnable ()
	{
		Init();
	}
	
	void OnDisable ()
	{
		ReleaseTempTex();
	}
	
	private void ReleaseTempTex()
	{
		if(_tempTex == null)
			return;
		_tempTex.Release();
		DestroyImmediate(_tempTex);
		_tempTex = null;
	}
	
	// Update is called once per frame
	void Update () 
	{
		if(targetCookie == null)
		{
			return;
		}
		
		if(scanToggle == false)
		{
			_light.cookie = targetCookie;
		}
		else
		{
			//Validate
			if(mask == null || scan == null)
			{
				return;
			}
			Graphics.Blit(targetCookie, _tempTex, _mat);
			_light.cookie = _tempTex;
		}
	}
	/// <summary>
	/// Rebuilds the material from the current inspector values and recreates the render texture at
	/// the target cookie's size, so later changes apply only after Init runs again, as on
	/// re-enable.
	/// </summary>
	public void Init()
	{
		if(_light == null)
			_light = GetComponent<Light>();
		if(_shader == null)
			_shader = Shader.Find("Hidden/EyeScannerShader");
		_mat = new Material(_shader);
		_mat.SetTexture("_ScanTex", scan);
		_mat.SetTexture("_MaskTex", mask);
		_mat.SetFloat("_Speed", scanSpeed);
		_mat.SetFloat("_Offset", offset);
		if(xAxis)
			_mat.EnableKeyword("SCAN_X");
		else
			_mat.DisableKeyword("SCAN_X");
		if(yAxis)
			_mat.EnableKeyword("SCAN_Y");
		else
			_mat.DisableKeyword("SCAN_Y");
		ReleaseTempTex();
		if(targetCookie != null)
			_tempTex = new RenderTexture(targetCookie.width, targetCookie.height, 0);
	}
}
