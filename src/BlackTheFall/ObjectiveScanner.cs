/*
 * Reports ObjectiveMarker objects entering this trigger through OnObjectiveAddHandler, optionally
 * only within scanCone degrees of forward. IMMEDIATE reports each marker on entry. QUEUE reports
 * entered markers one at a time, spaced by scan time. SHUFFLE keeps reporting a random marker
 * other than the last one at each interval. Markers stay in _objectives until they leave, when
 * OnObjectiveRemoveHandler fires.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace BlackTheFall
{
public class ObjectiveScanner : MonoBehaviour
{
	public delegate void OnObjectiveAdd(ObjectiveMarker objective);
	public delegate void OnObjectiveRemove(ObjectiveMarker objective);	

    #region Variables
    /// <summary>
    /// Largest allowed angle in degrees between forward and a marker's direction; 0 turns the check
    /// off.
    /// </summary>
    public float scanCone = 0.0f;
    public SCAN_MODE scanMode = SCAN_MODE.IMMEDIATE;
    public float scanTime = 0;	///This is the default scan time that any marker has. A custom scan time on the marker supercedes this value
    /// <summary>
    /// Time the last marker was reported; scan intervals are measured from it.
    /// </summary>
    private float _scanStart = 0;
    private ObjectiveMarker _lastMarker = null;
    private List<ObjectiveMarker> _objectives = null;
    private ElementQueue<ObjectiveMarker> _objectiveQueue = null;
    #endregion

	//Events
	public event OnObjectiveAdd OnObjectiveAddHandler = null;
	public event OnObjectiveRemove OnObjectiveRemoveHandler = null;

    public enum SCAN_MODE
    {
        IMMEDIATE,
        QUEUE,
        SHUFFLE
    }

    void Start()
    {
        _objectives = new List<ObjectiveMarker>();
        // QUEUE without a default scan time falls back to IMMEDIATE, even if markers carry their
        // own times.
        if (scanMode == SCAN_MODE.QUEUE && scanTime == 0)
        {
            scanMode = SCAN_MODE.IMMEDIATE;
        }

        if (scanMode == SCAN_MODE.QUEUE)
        {
            _objectiveQueue = new ElementQueue<ObjectiveMarker>();
        }

		// Starts the clock far enough back that the first marker is due at once: scanTime 2 gives
		// -3, so at time 0 the gap of 3 already exceeds 2.
		_scanStart = -scanTime - 1;
        _lastMarker = null;
    }

    public void Reset()
    {
        if (_objectives != null)
        {
            _objectives.Clear();
        }

        if (_objectiveQueue != null)
        {
            _objectiveQueue.Clear();
        }

        // Switching the collider off and on lets markers that still overlap enter again through
        // OnTriggerEnter.
        Collider collider = GetComponent<Collider>();
        if (collider != null)
        {
            collider.enabled = false;
            collider.enabled = true;
        }
    }

    void OnTriggerEnter(Collider other)
    {
		if(!other.CompareTag("ObjectiveMarker"))
		{
			return;
		}

		ObjectiveMarker marker = other.GetComponent<ObjectiveMarker>();
		if(marker)
		{
            _objectives.Add(marker);

            switch (scanMode)
            {
				case SCAN_MODE.IMMEDIATE:
					ProcessMarker(marker);
					break;
                case SCAN_MODE.QUEUE:
                    _objectiveQueue.Enqueue(marker);
                    break;
				case SCAN_MODE.SHUFFLE:
					// Only the first marker is reported on entry; later ones wait for Update's
					// rotation.
					if(_objectives.Count == 1)
					{
						ProcessMarker(marker);
					}
					break;
            }
		}
    }

	private void ProcessMarker(ObjectiveMarker marker)
	{
		//Check for scan cone
		if(scanCone != 0)
		{
			// A marker outside the cone gets no event and no clock reset; in QUEUE it has already
			// been dequeued, so it is not retried.
			Vector3 diff = (marker.transform.position - transform.position).normalized;
			float angle = Vector3.Angle(diff, transform.forward);
			if(angle > scanCone)
			{
				return;
			}
		}
		
		if(OnObjectiveAddHandler != null)
		{
			OnObjectiveAddHandler(marker);
		}
		
		_lastMarker = marker;
		_scanStart = Time.time;
	}

    void OnTriggerExit(Collider other)
    {
		if(!other.CompareTag("ObjectiveMarker"))
		{
			return;
		}

		ObjectiveMarker marker = other.GetComponent<ObjectiveMarker>();
		if(marker)
		{
            _objectives.Remove(marker);

            if (_objectiveQueue != null)
            {
                _objectiveQueue.Remove(marker);
            }
    
			// Forgetting the last marker lets SHUFFLE pick from every remaining marker; the remove
			// event fires even for a marker that was never reported.
			if(_lastMarker == marker)
			{
				_lastMarker = null;
			}
			
			//Inform those who are interested
			if(OnObjectiveRemoveHandler != null)
			{
				OnObjectiveRemoveHandler(marker);
			}
		}
    }

    void Update()
    {
        if (scanMode == SCAN_MODE.QUEUE)
        {
            if (_objectiveQueue.Count != 0)
            {
				// The head marker's own scan time overrides the default: with the last report at
				// 10 s and a head scanTime of 3, it is reported after 13 s.
				float time = scanTime;
				ObjectiveMarker marker = _objectiveQueue.Peek();
				if(marker.scanTime != 0)
				{
					time = marker.scanTime;
				}
                if (Time.time - _scanStart > time)
                {
                    ObjectiveMarker next = _objectiveQueue.Dequeue();
					ProcessMarker(next);                       
                }
            }
        }
        else if (scanMode == SCAN_MODE.SHUFFLE)
        {
            if (_objectives.Count >= 1)
            {
				// In SHUFFLE the wait follows the last reported marker's own scan time.
				float time = scanTime;
				if(_lastMarker && _lastMarker.scanTime != 0)
				{
					time = _lastMarker.scanTime;
				}
			
                if (Time.time - _scanStart > time)
                {
					
                    int index = -1;

                    //Pick an objective that's not the last objective.
                    //Even if there's only one objective to choose from, it must not be the last one.
                    //This assumes that there's a possibility that there are more scannable objectives 
                    //we can decide to scan afterwards.
                    if (_objectives.Count > 1)
                    {                   
                        // If the random pick is the last marker, the next index is taken, wrapping
                        // round: with 3 markers and the last at index 2, a pick of 2 becomes 0.
                        index = UnityEngine.Random.Range(0, _objectives.Count);
                        if (_objectives[index] == _lastMarker)
                        {
                            index = (index + 1) % _objectives.Count;
                        }
                    }
                    else
                    {
                        if (_objectives[0] != _lastMarker)
                        {
                            index = 0;
                        }
                    }

                    if (index >= 0)
                    {
						ProcessMarker(_objectives[index]);                                              
                    }
                }
            }
        }
    }
}
}
