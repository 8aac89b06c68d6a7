/*
 * Unity component storing per-prefab settings, with type defaulting to Old and animations
 * importing automatically.
 */
using UnityEngine;
using System;


public class PrefabLabData : MonoBehaviour
{
	public string Data;
	public bool SkinnedMeshes;
	public PrefabLabObjectType Type = PrefabLabObjectType.Old;
	public bool ImportAnimationsAutomatically = true;
}
