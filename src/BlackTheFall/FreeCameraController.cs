using UnityEngine;

namespace BlackTheFall
{
    /// <summary>
    /// Debug free-fly camera. F7 toggles it, and while it is on the gameplay camera, player input
    /// and player renderers are turned off.
    /// </summary>
    public class FreeCameraController : MonoBehaviour
    {
        Vector2 _mouseAbsolute;
        Vector2 _smoothMouse;
        public Vector2 clampInDegrees = new Vector2(360, 180);
        public bool hideCursor = true;
        public Vector2 sensitivity = new Vector2(2, 2);
        public CursorLockMode cursorMode;
        public Vector2 smoothing = new Vector2(3, 3);
        public Vector2 targetDirection;
        public float velocity = 5;
        public float runMultiplier = 4;
        bool _active;

        // Use this for initialization
        void Start()
        {
            // Set target direction to the camera's initial orientation.
            targetDirection = transform.localRotation.eulerAngles;
            _active = false;
        }

        // Update is called once per frame
        void Update()
        {
            if (Input.GetKeyUp(KeyCode.F7))
            {
                _active = !_active;
                // Needs a PlayerCameraController on the same object, or this throws.
                GetComponent<PlayerCameraController>().enabled = !_active;

				GameManager.Instance.PlayerController.EnablePlayerInput(!_active, 0);
				SkinnedMeshRenderer[] rSkin = GameManager.Instance.PlayerController.GetComponentsInChildren<SkinnedMeshRenderer>();
				foreach (SkinnedMeshRenderer r in rSkin)
				{
					r.enabled = !_active;
				}
				MeshRenderer[] rMesh = GameManager.Instance.PlayerController.GetComponentsInChildren<MeshRenderer>();
				foreach (MeshRenderer r in rMesh)
				{
					r.enabled = !_active;
				}
			}

			// Cursor state and movement are applied only while active.
			if (!_active)
				return;

            // Allow the script to clamp based on a desired target value.
            var targetOrientation = Quaternion.Euler(targetDirection);

            Cursor.lockState = cursorMode;
            Cursor.visible = !hideCursor;

            // Get raw mouse input for a cleaner reading on more sensitive mice.

            // can't use the default mouse axes/input since they are used in the game in the Gameplay context
            var mouseDelta = new Vector2(Input.GetAxisRaw("MouseXAxis"), Input.GetAxisRaw("MouseYAxis"));

            // Scale input against the sensitivity setting and multiply that against the smoothing value.
            mouseDelta = Vector2.Scale(mouseDelta, new Vector2(sensitivity.x * smoothing.x, sensitivity.y * smoothing.y));

            // Interpolate mouse movement over time to apply smoothing delta.
            _smoothMouse.x = Mathf.Lerp(_smoothMouse.x, mouseDelta.x, 1f / smoothing.x);
            // The lerp factor 1/smoothing must lie in (0,1]. A smoothing below 1 makes the lerp
            // overshoot, and 0 divides by zero.
            _smoothMouse.y = Mathf.Lerp(_smoothMouse.y, mouseDelta.y, 1f / smoothing.y);

            // Find the absolute mouse movement value from point zero.
            _mouseAbsolute += _smoothMouse;

            // Clamp and apply the local x value first, so as not to be affected by world transforms.
            if (clampInDegrees.x < 360)
                _mouseAbsolute.x = Mathf.Clamp(_mouseAbsolute.x, -clampInDegrees.x * 0.5f, clampInDegrees.x * 0.5f);

            var xRotation = Quaternion.AngleAxis(-_mouseAbsolute.y, targetOrientation * Vector3.right);
            transform.localRotation = xRotation;

            // Then clamp and apply the global y value.
            if (clampInDegrees.y < 360)
                _mouseAbsolute.y = Mathf.Clamp(_mouseAbsolute.y, -clampInDegrees.y * 0.5f, clampInDegrees.y * 0.5f);

            transform.localRotation *= targetOrientation;

            var yRotation = Quaternion.AngleAxis(_mouseAbsolute.x, transform.InverseTransformDirection(Vector3.up));
            transform.localRotation *= yRotation;

            // Scaled by frame time so movement speed is per second. Example: 5 gives 0.083 per
            // frame at 60 fps, or 0.33 with Shift held.
            float speed = velocity * Time.deltaTime;

            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                speed *= runMultiplier;

            // Forward wins over back, and left wins over right, when both are held.
            if (Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W))
                transform.position += transform.localRotation * Vector3.forward * speed;

            else if (Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S))
                transform.position += transform.localRotation * Vector3.back * speed;

            if (Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A))
                transform.position += transform.localRotation * Vector3.left * speed;

            else if (Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D))
                transform.position += transform.localRotation * Vector3.right * speed;
        }
    }
}
