/*
 * On Awake, checks that the PC, Xbox and PS4 display objects are all assigned, and logs an error
 * and stops if not. Otherwise it hides all three and then shows only the PC one.
 */
using UnityEngine;

public class MenuSettingsDisplay : MonoBehaviour
{
	public GameObject pc_display;
	public GameObject xbox_display;
	public GameObject ps4_display;

	void Awake()
	{

		// Required as the comparison operators have been overridden for checking null
		if ( pc_display == null || xbox_display == null || ps4_display == null)
		{
		    Debug.LogError("[MENU SETTINGS] ERROR : Input gameObjects have not been set in the Inspector! Please check MenuSettingsDisplay.cs!");
		    return;
		}
		else
		{
			pc_display.SetActive(false);
			xbox_display.SetActive(false);
			ps4_display.SetActive(false);

			pc_display.SetActive(true);					
		}	

	}
}
