/*
 * Freezes a rigidbody by making it kinematic once a lifetime has elapsed, optionally turning its
 * collider into a trigger. The countdown starts on enable, or on each collision when
 * afterFirstCollide is set. After the lifetime, with onlyIfNotIsolated set, it keeps waiting frame
 * by frame while the body is awake and touches nothing. A player trigger wakes a frozen body and
 * restarts the countdown.
 */
using UnityEngine;
using System.Collections;

namespace BlackTheFall
{
    public class KinematicTimer : MonoBehaviour
    {
        //vars
        public bool     afterFirstCollide;
        public float    lifetime = 5.0f;
        public bool     onlyIfNotIsolated = true;
        public bool     affectCollider = true;
        public bool     wakeUpByPlayer = true;

        /// <summary>
        /// Current contact count, raised on collision enter and lowered on exit.
        /// </summary>
        protected uint  colsNo;

        //functions
        void        OnEnable()
        {
            if(!afterFirstCollide)
            {
                StartCoroutine(SleepDuringLifetime());
                Rigidbody   rb = GetComponent<Rigidbody>();
                if(rb)
                    rb.isKinematic = false;
                
                if(affectCollider)
                {
                    var col = GetComponent<Collider>();
                    if(col)
                        col.isTrigger = false;
                }
            }
        }
        IEnumerator SleepDuringLifetime()
        {
            yield return new WaitForSeconds(lifetime);

            var     rb = GetComponent<Rigidbody>();
            if(rb)
            {
                while(true)
                {
                    if(onlyIfNotIsolated)
                    {
                        // Example: an awake body with no contacts keeps waiting, while one that
                        // sleeps or touches anything is frozen.
                        if(!rb.IsSleeping() && colsNo == 0)
                        {
                            yield return null;
                            continue;
                        }
                    }

                    rb.isKinematic = true;
                    if(affectCollider)
                    {
                        var col = GetComponent<Collider>();
                        if(col)
                            col.isTrigger = true;
                    } 
                    break;
                }
            }
        }

        void OnCollisionEnter(Collision c)
        {
            ++colsNo;
            // Every collision starts another countdown, so several can run at once; the first to
            // finish freezes the body.
            if(afterFirstCollide)
                StartCoroutine(SleepDuringLifetime());
        }
        void OnCollisionExit(Collision c)
        {
            --colsNo;
        }

        void        OnDisable()
        {
            // Pending countdowns stop, so re-enabling the component starts afresh.
            StopAllCoroutines();
        }

        void    OnTriggerEnter(Collider other)
        {
            if(wakeUpByPlayer == true)
            {
                if(other.CompareTag("PlayerTrigger"))
                {
                    var rb = GetComponent<Rigidbody>();
                    // Only a frozen body is woken, so an awake body passing the player gets no
                    // extra countdown.
                    if(rb && rb.isKinematic)
                    {
                        rb.isKinematic = false;
                        if(affectCollider)
                        {
                            var col = GetComponent<Collider>();
                            if(col)
                                col.isTrigger = false;
                        }
                        StartCoroutine(SleepDuringLifetime());
                    }
                }
            }
        }
    }
}
