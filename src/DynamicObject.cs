/*
 * Represents a physics object that, while its rigidbody is awake, is snapped each physics step
 * onto the nearest point of a named spline, keeping its own height. When killSpeed is set, it
 * tracks the highest speed reached. Once the speed has dropped below both that peak and killSpeed,
 * it removes its Rigidbody and MeshCollider so the object stays still. Setting Idle to false
 * raises OnActivateEventHandler for any listeners.
 */
using UnityEngine;

public class DynamicObject : MonoBehaviour
{
    public GameObject resetPos = null;

    public bool killOnInteract = true;
    public float mass = 1.0f;
    public float killSpeed = 0;
    public Mesh collisionMesh;
    public PhysicMaterial collisionMaterial;
    public float friction;
    public string splineName;
    public float interactDistance;
    public float interactHeight;
    public bool freezeX;
    public bool freezeY;
    public bool freezeZ;

    private bool _idle;
    /// <summary>
    /// Only a set to false raises the event, and it fires on every such set, even when the object
    /// was already not idle.
    /// </summary>
    public bool Idle
    {
        get { return _idle; }
        set
        {
            _idle = value;
            if(!_idle && OnActivateEventHandler != null)
            {
                OnActivateEventHandler(this);
            }
        }
    }

    private bool _interactable = true;
    public bool Interactable { get { return _interactable; } set { _interactable = value; } }

    public delegate void OnActivateEvent(DynamicObject dynObject);
    public event OnActivateEvent OnActivateEventHandler;

    private float _lastSpeed = 0;
    private Spline _spline;

    public Spline spline
    {
        get
        {
            return _spline;
        }
        set
        {
            _spline = value;
            // Keeping the name in step means a later lookup by name finds the same spline.
            // Assigning null throws when its name is read.
            splineName = _spline.name;
        }
    }

    void Start()
    {
        _lastSpeed = 0;
        _UpdateSpline();
    }

    void Update()
    {
        // resetPos is cleared every frame, so a value set on it lasts only until this object's
        // next Update.
        resetPos = null;
    }

    void _UpdateSpline()
    {
        // The spline is looked up by GameObject name once, at Start. An empty name skips the
        // lookup, and a name with no matching object leaves _spline as it was.
        if (splineName != string.Empty)
        {
            GameObject me = GameObject.Find(splineName);
            if(me)
            {
                _spline = me.GetComponent<Spline>();
            }
        }
    }

    /// <summary>
    /// The collider is removed only when a rigidbody was present; a second call finds no rigidbody
    /// and does nothing.
    /// </summary>
    public void DisablePhysics()
    {
        //Destroy the rigidbody, so it is not affected by any forces and effectively completely still.
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb)
        {
            Destroy(rb);

            MeshCollider collider = GetComponent<MeshCollider>();
            if(collider)
            {
                Destroy(collider);
            }
        }
    }

    void FixedUpdate()
    {
        Rigidbody rb = GetComponent<Rigidbody>();

        if (rb != null)
        {
            if (_spline != null)
            {
                if (!rb.IsSleeping())
                {
                    //Force onto a spline at all times
                    float paramPos = _spline.GetClosestPointParam(transform.position, 5, 0.0f, 1.0f, 0.01f);
                    Vector3 splinePos = _spline.GetPositionOnSpline(paramPos);
                    // Only the horizontal position is corrected; the y value is kept, so the
                    // rigidbody still governs height.
                    splinePos.y = transform.position.y;
                    transform.position = splinePos;
                }
            }
            if (killSpeed != 0)
            {
                float speed = rb.velocity.magnitude;
                // _lastSpeed holds the peak speed. With killSpeed 0.5, speeds of 2, 3, 1 and 0.4
                // raise the peak to 3; 1 is below the peak but not below killSpeed, and 0.4 is
                // below both, so physics is disabled.
                if (speed < _lastSpeed)
                {
                    if(speed < killSpeed)
                    {
                        //Resting state achieved. Make this object entirely still.
                        DisablePhysics();
                    }
                }
                else
                {
                    _lastSpeed = speed;
                }
            }
        }
    }
}
