/*
 * Holds a menu's user picture, name and info fields. SetTextField spaces text out and fits it to
 * its field. Print logs only in debug builds, to the console as an error and to OnScreenLog.
 */
using BlackTheFall;
using UnityEngine;
using UnityEngine.UI;


public class MenuUserInfo : MonoBehaviour
{
	public Image	userImage;
	public Text		userName;
	public Text		userInfo;
	public Sprite	noUserSprite;

	[Space]
	public UIPanel	menuPanel;

	private Color	_noUserColor;
	[Space]
	private int		switchUser_localisedStringID	= 16;
	private int		noUser_localisedStringID		= 13;
	private int		signIn_localisedStringID		= 15;

	void SetTextField(Text obj, string text, bool overflowEllipsis = false)
	{
		text = "| " + text;
		string locStr = string.Empty;
		// Prefixes "| " and adds a space after each non-space character except the last, so "ab"
		// becomes "|  a b".
		for (int i = 0; i < text.Length; i++)
		{
			locStr += text[i];
			if (text[i] != ' ' && i < text.Length - 1)
				locStr += " ";
		}

		// either cut the text with an ellipsis, or widen this element so the text fits
		if (overflowEllipsis)
		{
			obj.text = string.Empty;
			RectTransform rf = obj.GetComponent<RectTransform>();
			// Adds one character at a time and appends ". . ." once the text is as wide as its
			// rect.
			for (int i = 0; i < locStr.Length; i++)
			{
				obj.text += locStr[i];
				float w1 = rf.rect.width;
				float w2 = obj.preferredWidth;
				if (w2 >= w1)
				{
					obj.text += obj.text[obj.text.Length - 1] == ' ' ? ". . ." : " . . .";
					break;
				}
			}
		}
		else
		{
			obj.text = locStr;
			RectTransform rf = obj.GetComponent<RectTransform>();
			float w1 = rf.rect.width;
			float w2 = obj.preferredWidth;
			if (w2 > w1)
			{
				RectTransform rt = GetComponent<RectTransform>();
				// Widens this object's own rect, not the text's, by the overflow.
				rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.width + (w2 - w1));
			}
		}
	}

	void Print(string message)
	{
		if (Debug.isDebugBuild)
		{
			Debug.LogError("[PS4 MENU INFO] " + message);
			OnScreenLog.Add("[PS4 MENU INFO] " + message);
		}
	}
}
