/*
 * Spawns copies of the revolutionary prefab over time at random spots in area. Each copy is
 * parented under, and registered with, the RevolutionCrowd found on this object's parent. Update
 * spawns one per random interval between spawnMinTime and spawnMaxTime until maxSpawns is reached,
 * and waits while _residentsNo is at maxResidentSpawns. _residentsNo rises with each spawn and
 * falls when a Revolutionary-tagged collider leaves this object's trigger, so the cap frees up
 * only as members walk out of it.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class RevolutionaryFactory : MonoBehaviour
	{
        public enum STATE
        {
            IDLE,
            STARTED,
            PAUSED,
            ENDED
        };

		protected RevolutionCrowd _revolutionaries;

		public Revolutionary revolutionary;

		public Collider area;

		public float spawnMinTime;
		public float spawnMaxTime;

		public uint maxSpawns;
        public uint maxResidentSpawns = 100;            // How many can live at the same time at the most
		public Vector2 orientationRange;

		protected uint _spawnsNo = 0;
		protected float _lastSpawnTime = 0;
		protected float _spawnInterval = 0;
        protected uint _residentsNo = 0;              // How many live at the same time at the moment

        public float slowerWorkerProb = 0.2f;

        void Start()
        {
            // On either error the state stays ENDED, so Update never spawns.
            if (transform.parent == null)
            {
                Debug.LogError("Cannot init revolutionaries factor " + name + ": parent is not RevolutionCrowd!");
                return;
            }

            _revolutionaries = transform.parent.GetComponent<RevolutionCrowd>();
            if (!_revolutionaries)
            {
                Debug.LogError("Cannot init revolutionaries factor " + name + ": parent is not RevolutionCrowd!");
                return;
            }

            // _state starts as ENDED, so passing through IDLE runs the setter's reset (counters,
            // timer, first interval) before STARTED turns spawning on.
            State = STATE.IDLE;
            State = STATE.STARTED;
		}

        protected STATE _state = STATE.ENDED;
        /// <summary>
        /// The setter acts only on a real change. Update ends spawning by writing _state directly,
        /// which bypasses it.
        /// </summary>
        private STATE State
        {
            get
            {
                return _state;
            }
            set
            {
                if (_state != value)
                {
                    _state = value;
                    if (value == STATE.IDLE)
                    {
                        // Reset spawning process
                        _spawnsNo = 0;
                        _residentsNo = 0;
                        _lastSpawnTime = Time.time;
                        // Picks a point in [spawnMinTime, spawnMaxTime]; for example, 1 and 3 with
                        // a value of 0.25 give 1.5 s.
                        _spawnInterval = Mathf.Lerp(spawnMinTime, spawnMaxTime, Random.value);
                    }
                }
            }
        }

		void Update()
		{
			if (_state == STATE.STARTED)
			{
				if (_spawnsNo >= maxSpawns)
				{
					_state = STATE.ENDED;
					return;
				}

				// Once the interval is over, a frame at the resident cap returns without resetting
				// the timer, so a spawn follows on the first frame after a member leaves.
				if (Time.time - _lastSpawnTime >= _spawnInterval)
				{
                    // Limit the number of instances in the same time
                    if (_residentsNo >= maxResidentSpawns)
                        return;

					if (revolutionary && area && _revolutionaries)
					{
						// Local x and z in [-0.5, 0.5] with y at -0.5 give a random point on the
						// bottom face of a unit cube in area's local space, placed and scaled by
						// its transform.
						Vector3 spawnPos = new Vector3(Random.value - 0.5f, -0.5f, Random.value - 0.5f);
						spawnPos = area.transform.TransformPoint(spawnPos);

						// A yaw in degrees, drawn between orientationRange.x and .y around area's
						// up, applied on top of area's rotation.
						Quaternion orientation = area.transform.rotation * Quaternion.AngleAxis(Mathf.Lerp(orientationRange.x, orientationRange.y, Random.value), area.transform.up);

						var rev = Instantiate(revolutionary.gameObject, spawnPos, orientation, _revolutionaries.transform);

						if (rev)
						{
							GameObject go = rev;

                            Revolutionary revScript = go.GetComponent<Revolutionary>();

                            if (revScript)
                            {
                                // With slowerWorkerProb at 0.2, about 10% of FOREGROUND spawns
                                // become OLDER and 10% become WOUNDED.
                                if(revScript.revType == Revolutionary.REV_TYPE.FOREGROUND &&
                                   Random.value < slowerWorkerProb)
                                {
                                    if (Random.value < 0.5f)
                                        revScript.revType = Revolutionary.REV_TYPE.OLDER;
                                    else
                                        revScript.revType = Revolutionary.REV_TYPE.WOUNDED;
                                }
                                
                                // The flag is false while the crowd is still in the IDLE stage and
                                // true once it has moved on.
                                if (_revolutionaries && _revolutionaries.Stage == RevolutionCrowd.REVOLUTION_STAGE.IDLE)
									_revolutionaries.AddRevolutionary(revScript, false);
								else
									_revolutionaries.AddRevolutionary(revScript, true);
							}
						}
					}

					_spawnsNo++;
                    _residentsNo++;
                    _lastSpawnTime = Time.time;
					_spawnInterval = Mathf.Lerp(spawnMinTime, spawnMaxTime, Random.value);
				}
			}
		}

        void OnTriggerExit(Collider other)
        {
            // The check floors the count at zero, so exits by members not counted here cannot wrap
            // the uint.
            if (other.CompareTag("Revolutionary") && _residentsNo > 0)
                --_residentsNo;
        }
    }
}
