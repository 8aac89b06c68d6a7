/*
 * Lists tonemapping choices: off, or one of three named curves.
 */
using UnityEngine;

namespace AmplifyColor
{
	public enum Tonemapping
	{
		Disabled,
		Photographic,
		FilmicHable,
		FilmicACES
	}
}
