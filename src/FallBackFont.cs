/*
 * Empty Unity component with no behaviour; LocalizedText requires one on its object.
 */
using UnityEngine;
using UnityEngine.UI;

public class FallbackFont : MonoBehaviour
{
	void Awake()
	{
	}
}
