/*
 * Holds the player's sound volume, gamma, vibration and screen resolution, and moves them between
 * memory, a BSON document and the game data store. ToBson writes every value along with a version
 * tag. FromBson ignores a document that lacks the tag and otherwise overwrites only the values
 * whose keys are present. The constructor and Reset set volume 0.5, gamma 0, vibration 1 and a
 * zero resolution. FromPlayerPrefs uses the same float values when a lookup fails.
 */
using UnityEngine;
using Kernys.Bson;

namespace BlackTheFall {
	public class PlayerSettings : IData {
		float _soundVolume = 0.0f;
		float _gammaValue = 0.0f;
		float _vibrationValue = 0.0f;
        /// <summary>
        /// Resolution is a struct, so the property getter and setter copy it. The load methods
        /// change this field's members in place.
        /// </summary>
        Resolution _resolutionValue = new Resolution();

        const string versionName = "version";
		const string soundVolumeName = "SoundVolume";
		const string gammaValueName = "GammaValue";
		const string vibrationValueName = "VibrationValue";
        const string resolutionWidthName = "ResolutionWidth";
        const string resolutionHeightName = "ResolutionHeight";
        const string resolutionRefreshRateName = "ResolutionRefreshRate";

		public float SoundVolume { get { return _soundVolume; } set { _soundVolume = value; } }
		public float GammaValue { get { return _gammaValue; } set { _gammaValue = value; } }
		public float VibrationValue { get { return _vibrationValue; } set { _vibrationValue = value; } }
        public Resolution ResolutionValue { get { return _resolutionValue; } set { _resolutionValue = value; } }

        public void FromBson(BSONObject bsonObject)
		{
            if(!bsonObject.ContainsKey(versionName))
                return;

			if(bsonObject.ContainsKey(soundVolumeName)) {
				// Floats are stored as doubles, so each is read back as a double and narrowed to a
				// float.
				System.Double data = (System.Double)bsonObject[soundVolumeName];
				_soundVolume = (float)data;
			}
			if(bsonObject.ContainsKey(gammaValueName)) {
				System.Double data = (System.Double)bsonObject[gammaValueName];
				_gammaValue = (float)data;
			}
			if(bsonObject.ContainsKey(vibrationValueName)) {
				System.Double data = (System.Double)bsonObject[vibrationValueName];
				_vibrationValue = (float)data;
			}
			if(bsonObject.ContainsKey(resolutionWidthName))
			{
                // The presence of the width key is taken to mean that height and refresh rate were
                // written with it, as ToBson always does.
                _resolutionValue.width = (int)bsonObject[resolutionWidthName];
                _resolutionValue.height = (int)bsonObject[resolutionHeightName];
                _resolutionValue.refreshRate = (int)bsonObject[resolutionRefreshRateName];
            }
			
			Debug.LogError("SETTINGS LOADED : " + _soundVolume + " | " + _gammaValue + " | " + _vibrationValue);
		}

		public BSONObject ToBson() 
		{
			BSONObject bsonObject = new BSONObject();
            // FromBson checks for this version tag before reading anything.
            bsonObject[versionName] = "1.0";

			System.Double soundVolumeValue = (System.Double)_soundVolume;
            bsonObject[soundVolumeName] = soundVolumeValue;

			System.Double gammaValue = (System.Double)_gammaValue;
            bsonObject[gammaValueName] = gammaValue;

			System.Double vibrationValue = (System.Double)_vibrationValue;
            bsonObject[vibrationValueName] = vibrationValue;

            bsonObject[resolutionWidthName] = _resolutionValue.width;
            bsonObject[resolutionHeightName] = _resolutionValue.height;
            bsonObject[resolutionRefreshRateName] = _resolutionValue.refreshRate;

            Debug.LogError("SETTINGS SAVING : " + _soundVolume + " | " + _gammaValue + " | " + _vibrationValue);
            
            return bsonObject;
		}


        public void FromPlayerPrefs()
        {
            // Each float keeps what the store returns, and falls back to its default when the
            // lookup returns false.
            if (!GameDataManager.GetGameDataValue(soundVolumeName, ref _soundVolume))
                _soundVolume = 0.5f;
            if (!GameDataManager.GetGameDataValue(gammaValueName, ref _gammaValue))
                _gammaValue = 0.0f;
            if(!GameDataManager.GetGameDataValue(vibrationValueName, ref _vibrationValue))
                _vibrationValue = 1.0f;

            // Resolution values start at 0, which stays unless the lookup writes a value.
            int resWidth=0;
            GameDataManager.GetGameDataValue(resolutionWidthName, ref resWidth);
            _resolutionValue.width = resWidth;

            int resHeight=0;
            GameDataManager.GetGameDataValue(resolutionHeightName, ref resHeight);
            _resolutionValue.height = resHeight;

            int resRefreshRate=0;
            GameDataManager.GetGameDataValue(resolutionRefreshRateName, ref resRefreshRate);
            _resolutionValue.refreshRate = resRefreshRate;
        }

        public void ToPlayerPrefs()
        {
            // Values are written under the same key names used in BSON, so both forms share one
            // naming.
            GameDataManager.SetGameDataValue(soundVolumeName, _soundVolume);
            GameDataManager.SetGameDataValue(gammaValueName, _gammaValue);
            GameDataManager.SetGameDataValue(vibrationValueName, _vibrationValue);
            GameDataManager.SetGameDataValue(resolutionWidthName, _resolutionValue.width);
            GameDataManager.SetGameDataValue(resolutionHeightName, _resolutionValue.height);
            GameDataManager.SetGameDataValue(resolutionRefreshRateName, _resolutionValue.refreshRate);
        }

        private void SetDefaultValues()
        {
            _soundVolume = 0.5f;
            _gammaValue = 0.0f;
            _vibrationValue = 1.0f;
            _resolutionValue.width = 0;
            _resolutionValue.height = 0;
            _resolutionValue.refreshRate = 0;
        }

        public PlayerSettings()
        {
            SetDefaultValues();
        }

        #region IData Members

        /// <summary>
        /// Reset, required by IData, restores the same values the constructor sets.
        /// </summary>
        public void Reset()
        {
            SetDefaultValues();
        }

        #endregion
    }
}
