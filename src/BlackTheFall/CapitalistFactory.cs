/*
 * Spawns copies of the capitalist prefab inside the area transform as children of the parent
 * CapitalistCrowd, which takes each in as FOLLOW_BLACK. Start finds the crowd, resets counters
 * through the State setter and may spawn a prewarm batch at once; Update then spawns one figure
 * per random interval while the crowd is in its START stage. _spawnsNo caps total attempts at
 * maxSpawns, after which the factory ends, and _residentsNo pauses spawning at maxResidentSpawns,
 * dropping when a Revolutionary collider leaves this trigger.
 */
using UnityEngine;

namespace BlackTheFall
{
    public class CapitalistFactory : MonoBehaviour
    {
        protected CapitalistCrowd _capitalists;
        public Capitalist capitalist;
        public Collider area;
        public float spawnMinTime;
        public float spawnMaxTime;
        public float prewarm;
        public Vector2 orientationRange;

        public uint maxSpawns = 200, maxResidentSpawns = 100;
        protected uint _spawnsNo = 0;
        protected uint _residentsNo = 0;
        protected float _lastSpawnTime;
        protected float _spawnInterval;

        public enum STATE
        {
            IDLE,
            STARTED,
            PAUSED,
            ENDED
        }

        /// <summary>
        /// Starting in ENDED makes the IDLE assignment in Start a change, so its reset runs.
        /// </summary>
        protected STATE _state = STATE.ENDED;
        /// <summary>
        /// Acts only on a change; entering IDLE zeroes both counters and draws a new interval.
        /// </summary>
        private STATE State
        {
            get { return _state; }
            set
            {
                if (_state != value)
                {
                    _state = value;

                    if (value == STATE.IDLE)
                    {
                        _spawnsNo = 0;
                        _residentsNo = 0;
                        _lastSpawnTime = Time.time;
                        _spawnInterval = Mathf.Lerp(spawnMinTime, spawnMaxTime, Random.value);
                    }
                }
            }
        }

        void Start()
        {
            if (transform.parent == null)
            {
                Debug.LogError("Cannot init capitalist factory " + name + ": parent is not CapitalistCrowd!");
                return;
            }

            _capitalists = transform.parent.GetComponent<CapitalistCrowd>();
            if (!_capitalists)
            {
                Debug.LogError("Cannot init capitalist factory " + name + ": parent is not CapitalistCrowd!");
                return;
            }

            State = STATE.IDLE;
            // IDLE first to reset, then STARTED so Update begins spawning.
            State = STATE.STARTED;

            if (prewarm != 0)
            {
                _spawnInterval = Mathf.Lerp(spawnMinTime, spawnMaxTime, Random.value);
                // For example prewarm 10 with an interval of 2.5 gives 4 immediate spawns, then
                // clamped by both limits.
                uint count = (uint)Mathf.Round(prewarm / _spawnInterval);

                if (count > maxSpawns)
                    count = maxSpawns;
                if (count > maxResidentSpawns)
                    count = maxResidentSpawns;

                for (uint i = 0; i < count; ++i)
                {
                    _SpawnCapitalist();
                }
            }
        }

        protected void _SpawnCapitalist()
        {
            if (capitalist && area && _capitalists)
            {
                // A random point on the bottom face of the area transform's unit cube, in its
                // local space.
                Vector3 spawnPoint = new Vector3(Random.value - 0.5f, -0.5f, Random.value - 0.5f);
                spawnPoint = area.transform.TransformPoint(spawnPoint);

                // Area rotation plus a random turn about its up axis within orientationRange
                // degrees.
                Quaternion rot = area.transform.rotation * Quaternion.AngleAxis(Mathf.Lerp(orientationRange.x, orientationRange.y, Random.value), area.transform.up);
                Object obj = Instantiate(capitalist.gameObject, spawnPoint, rot, _capitalists.transform);
                if (obj)
                {
                    GameObject gobj = obj as GameObject;
                    Capitalist cap = gobj.GetComponent<Capitalist>();
                    if (cap)
                    {
                        _capitalists.AddCapitalist(cap, Capitalist.STATE.FOLLOW_BLACK);
                        ++_residentsNo;
                    }
                }
            }

            // Counted on every call, even when nothing was spawned.
            ++_spawnsNo;
        }

        void Update()
        {
            if (_state == STATE.STARTED && _capitalists && _capitalists.Stage == CapitalistCrowd.CAPITALISM_STAGE.START)
            {
                if (_spawnsNo >= maxSpawns)
                {
                    // Assigned to the field directly, bypassing the setter.
                    _state = STATE.ENDED;
                    return;
                }

                if (Time.time - _lastSpawnTime >= _spawnInterval)
                {
                    if (_residentsNo >= maxResidentSpawns)
                        return;

                    _SpawnCapitalist();

                    _lastSpawnTime = Time.time;
                    _spawnInterval = Mathf.Lerp(spawnMinTime, spawnMaxTime, Random.value);
                }
            }
        }

        void OnTriggerExit(Collider other)
        {
            if (other.CompareTag("Revolutionary"))
            {
                if (_residentsNo > 0)
                    --_residentsNo;
            }
        }
    }
}
