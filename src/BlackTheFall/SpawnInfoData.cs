/*
 * Keeps spawn progress: the current zone and scene IDs and the highest zone and scene reached,
 * plus a runtime distance, height and spline that are not serialized. ToBson writes the four IDs
 * under version "2.0", and FromBson reads them back. SetLocationID moves the current location
 * while raising the maximum.
 */
using UnityEngine;
using System;
using Kernys.Bson;

namespace BlackTheFall
{
    public class SpawnInfoData : IData
    {
        //vars
        private int         _zoneID;
        private int         _sceneID;
        private int         _maxZoneID;
        private int         _maxSceneID;
        private float       _distance;
        private float       _height;
        private Spline      _currentSpline;

        //functions
        public          SpawnInfoData()
        {
            _zoneID = 0;
            _sceneID = 0;
            // Maximums start at 1 while the current IDs start at 0; Reset restores the same
            // values.
            _maxZoneID = 1;
            _maxSceneID = 1;
        }
        #region properties
        public int      ZoneID
        {
            get {return _zoneID;}
        }
        public int      SceneID
        {
            get {return _sceneID;}
        }
        public int      MaxZoneID
        {
            get {return _maxZoneID;}
        }
        public int      MaxSceneID
        {
            get {return _maxSceneID;}
        }
        public float    Distance
        {
            get {return _distance;}
            set {_distance = value;}
        }
        public float    Height
        {
            get {return _height;}
            set {_height = value;}
        }
        public Spline   Spline
        {
            get {return _currentSpline;}
            set {_currentSpline = value;}
        }
        #endregion
        /// <summary>
        /// Only a later zone, or a later scene in the highest zone, raises the maximum, and both
        /// maximums stay at least 1. Example: with a maximum of zone 2 scene 3, (2,5) raises it to
        /// scene 5, (2,1) leaves it, (3,1) makes it zone 3 scene 1, and (1,9) changes nothing. The
        /// current IDs are always overwritten.
        /// </summary>
        public void     SetLocationID(int zone, int scene)
        {
            if(zone == _maxZoneID)
            {
                _maxSceneID = Mathf.Max(1, _maxSceneID, scene);
            }
            else if(zone > _maxZoneID)
            {
                _maxZoneID = Mathf.Max(1, zone);
                _maxSceneID = Mathf.Max(1, scene);
            }

            _zoneID = zone;
            _sceneID = scene;
        }

        //IData
        public void         FromBson(BSONObject bsonObject)
        {
            // Data missing any of these keys is ignored and leaves every field unchanged.
            if(!bsonObject.ContainsKey("version") || !bsonObject.ContainsKey("zoneID") || !bsonObject.ContainsKey("sceneID"))
                return;

            if((string)bsonObject["version"] != "2.0")
                throw new Exception("EXCEPTION: Unknown SpawnInfo version!");

            _zoneID = (int)bsonObject["zoneID"];
            _sceneID = (int)bsonObject["sceneID"];
            // When a maximum is absent it falls back to the current ID, but never below 1.
            if(bsonObject.ContainsKey("maxZoneID"))
                _maxZoneID = (int)bsonObject["maxZoneID"];
            else
                _maxZoneID = Mathf.Max(1, _zoneID);
            
            if(bsonObject.ContainsKey("maxSceneID"))
                _maxSceneID = (int)bsonObject["maxSceneID"];
            else
                _maxSceneID = Mathf.Max(1, _sceneID);
        }
        public BSONObject   ToBson()
        {
            BSONObject      retVal = new BSONObject()
            {
                { "version", "2.0" },
                { "zoneID", _zoneID },
                { "sceneID", _sceneID },
                { "maxZoneID", _maxZoneID },
                { "maxSceneID", _maxSceneID }
            };

            return retVal;
        }
        /// <summary>
        /// Distance, Height and Spline are left as they are.
        /// </summary>
        public void         Reset()
        {
            _zoneID = 0;
            _sceneID = 0;
            _maxZoneID = 1;
            _maxSceneID = 1;
        }
    }
}
