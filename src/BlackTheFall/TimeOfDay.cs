/*
 * TimeOfDayScatteringSettings is a serialisable set of lighting values for one time of day. It
 * covers ambient mode and colour, sun colour, intensity and shadows, world and height scattering,
 * and sky dome exposure. TimeOfDay holds a list of these with a day duration and sun start and end
 * transforms. On Awake it publishes itself and its AtmosphericScattering component through
 * EnvManager's static fields.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Rendering;
using System;

namespace BlackTheFall
{
	[Serializable]
	public class TimeOfDayScatteringSettings {

		public float timeOfDay;
		public float ambientIntensity;
		public Color ambientColor;
		public float sunBounceIntensity;
		public Color heightRayleightColor;
		public AmbientMode ambientMode = AmbientMode.Flat;

		public Color sunColor = Color.white;
		public float sunIntensity = 0.5f;
		public LightShadows shadowType = LightShadows.Soft;
		public float shadowStrength = 0.4f;
		public float shadowBias = 0.05f;
		public float shadowNormalBias = 0.4f;


		public float worldRayleightColorIntensity = 1.0f;
		public float worldRayleighDensity = 40f;
		public float worldRayleighExtinctionFactor = 0.8f;
		public float worldMieColorIntensity = 1.0f;
		public float worldNearScatterPush = 80f;

		public float heightRayleightIntensity = 0.2f;
		public float heightRayleighDensity = 700f;
		public float heightExtinctionFactor = 0.8f;
		public float heightNearScatterPush = 80f;

		public float skyDomeExposure = 2f;

	}

	public class TimeOfDay : MonoBehaviour {

		public float dayDuration;

		public List<TimeOfDayScatteringSettings> timeOfDaySettings;

		public Transform sunStart;
		public Transform sunEnd;



		void Awake() {
			EnvManager.timeOfDaySettings = this;
			// GetComponent searches only this object and yields null if it has no
			// AtmosphericScattering.
			EnvManager.atmosphericScattering = GetComponent<AtmosphericScattering>();
		}
	}
}
