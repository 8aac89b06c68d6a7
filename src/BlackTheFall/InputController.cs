/*
 * Reads player 0 from Rewired and the mouse every physics step, and passes the results out through
 * static events. A software cursor is moved every frame and drawn in OnGUI. Only one instance is
 * kept: the first one to wake claims the static slot, and later copies destroy their GameObjects.
 * FixedUpdate runs the check methods in a fixed order. Each check may overwrite the shared
 * _currentEvent and _inputType, so the last writer wins, and InputEventHandler gets one summary
 * event per step. The static EnableInput switch halts both the polling path and the cursor path.
 */
using UnityEngine;

namespace BlackTheFall
{
	public class InputController : MonoBehaviour
	{
		public enum E_INPUT_EVENTS
		{
			NONE = 0,
			COLLECT,
			HORIZONTAL_MOVE,
			VERTICAL_MOVE,
			DEPTH_MOVE,
			MOUSE
		}
		
		/// <summary>
		/// Static switch read at the top of FixedUpdate and Update; false stops all polling, events
		/// and cursor movement. The first instance's Awake sets it back to true.
		/// </summary>
		public static void EnableInput( bool enabled )
		{
			_enableInput = enabled;
		}
		
		public static bool IsInputEnabled()
		{
			return _enableInput;
		}
	
		public delegate void CollectInputEvent( bool isInput = false );
		public delegate void DepthInputEvent( float input, INPUT_TYPE inputType, bool isShiftPressed = false );
		public delegate void HorizontalInputEvent( float input, INPUT_TYPE inputType, bool isShiftPressed = false );
		public delegate void VerticalInputEvent( float input, INPUT_TYPE inputType );
		public delegate void AdditionalInputEvent( ADDITIONAL_INPUT code, INPUT_TYPE inputType );
		public delegate void MouseInputEvent( int buttons );
		public delegate void InputEvent( E_INPUT_EVENTS currentEvent );
		
		/// <summary>
		/// The events are static, so subscriptions outlive any instance. The collect, horizontal,
		/// vertical and additional checks read nothing when their event has no subscribers.
		/// </summary>
		public static event InputController.VerticalInputEvent VerticalInputEventHandler;
		public static event InputController.VerticalInputEvent VerticalInputEventHandler2;
		public static event InputController.DepthInputEvent DepthInputEventHandler;
		public static event InputController.HorizontalInputEvent HorizontalInputEventHandler;
		
		public static event InputController.AdditionalInputEvent AdditionalInputEventHandler;
		
		public static event InputController.CollectInputEvent CollectInputEventHandler;
		public static event InputController.MouseInputEvent MouseInputEventHandler;
		
		
		public static event InputController.InputEvent InputEventHandler;
		
		
		// Public
		
		public static InputController Instance
		{
			// Falls back to searching the scene when no instance has registered yet, for example
			// when accessed before any Awake.
			get
			{
				if( _instance == null )
                {
                    _instance = Object.FindObjectOfType<InputController>();
                }
				return _instance;
			}
		}
		
		public Rewired.Player PlayerInput
		{
			get
			{
				return _player;
			}
		}
		
		public Vector3 CursorPos
		{
			get { return _cursorPos; }
			set { _cursorPos = value; _cursorPos.z = 0; }
		}
		
		/// <summary>
		/// Write-only setter that also clamps to the camera pixel rect cached in Start, the same
		/// limits CheckCursorInput applies every frame.
		/// </summary>
		public Vector3 CursorPosClamped
		{
			set
			{
				_cursorPos = value; _cursorPos.z = 0;
				_cursorPos.x = Mathf.Clamp( _cursorPos.x, _cameraPixelRect.xMin, _cameraPixelRect.xMax );
				_cursorPos.y = Mathf.Clamp( _cursorPos.y, _cameraPixelRect.yMin, _cameraPixelRect.yMax );
			}
		}
		
		/// <summary>
		/// True only for the frame in which CheckCursorInput moved the cursor or saw a change; it
		/// is reset at the start of each check.
		/// </summary>
		public bool CursorPosChanged
		{
			get { return _cursorPosChanged; }
		}
		
		public bool CursorVisible
		{
			get { return _cursorVisible; }
			set { _cursorVisible = value; }
		}
		
		public bool CursorActive
		{
			get { return _cursorActive; }
			// Zeroing the previous mouse readings makes the first nonzero reading after
			// reactivation count as a change.
			set { _cursorActive = value; if( !_cursorActive ){ _prevMouseXAxis = _prevMouseYAxis = 0; } }
		}
		
		public Texture2D CursorTex
		{
			get { return cursorTex; }
			set { cursorTex = value; }
		}
		
		public Vector2 JoyAxis
		{
			get { return _joyAxis; }
		}
		
		// Unity Hooks
		
		private void OnGUI()
		{
			if( _cursorVisible && cursorTex != null )
			{
				// GUI space has its origin at the top left, while _cursorPos counts from the
				// bottom, so y is flipped with the rect height, and subtracting half the size
				// centres the texture. Example: height 1080, cursor y 100, size 32 gives a top
				// edge of 964.
				GUI.DrawTexture( new Rect( _cursorPos.x - cursorWidth/2, _cameraPixelRect.height-_cursorPos.y - cursorHeight/2, cursorWidth, cursorHeight ), cursorTex, ScaleMode.ScaleToFit, true );
			}
		}
		
		// Accessors
		
		public bool SecThumbstickForCursor
		{
			get { return _secThumbstickForCursor; }
			set { _secThumbstickForCursor = value; }
		}
		
		// Init.
		
		private void Awake()
		{
			// The first instance claims the singleton slot. A duplicate destroys its GameObject
			// but still runs the rest of Awake, because Destroy takes effect at the end of the
			// frame.
			if( _instance == null )
			{
				_instance = this;
				_enableInput = true;
			}
			else if( _instance != this )
				Destroy( gameObject );
			
			_player = Rewired.ReInput.players.GetPlayer(0);
			
			// Skips the OnGUI layout pass, since OnGUI only calls GUI.DrawTexture.
			useGUILayout = false; // performance opt
		}
		
		private void Start()
		{	
			_currentEvent = E_INPUT_EVENTS.NONE;
			
			// Confined keeps the system pointer inside the window; OnApplicationFocus reapplies it
			// when focus returns.
			Cursor.lockState = CursorLockMode.Confined;
			
			_joyAxis = new Vector2( 0,0 );
			
			// A single snapshot stored in a static; both the cursor clamping and the GUI y flip
			// use this rect.
			_cameraPixelRect = BTFCamera.pixelRect;
		}
		
		private void OnApplicationFocus( bool state )
		{
			if( state )
			{
				Cursor.lockState = CursorLockMode.Confined;
			}
		}
		
		private void FixedUpdate()
		{
			if( !_enableInput )
				return;
			
			// Reset so the summary reflects only this step. A later check overwrites an earlier
			// one, so jumping while walking reports VERTICAL_MOVE.
			_currentEvent = E_INPUT_EVENTS.NONE;
			
			CheckCollectInput();
			CheckHorizontalInput();
			CheckDepthInput();
			CheckVerticalInput();
			CheckAdditionalInput();
			CheckMouseInput();
			
			if( _currentEvent != E_INPUT_EVENTS.NONE && InputEventHandler != null )
			{
				InputEventHandler( _currentEvent );
			}
		}
		
		private void Update()
		{
			if( !_enableInput )
				return;
			
			Camera.main.ResetProjectionMatrix();
            CheckCursorInput();
		}
		
		private void CheckCursorInput()
		{
			_cursorPosChanged = false;
			
			bool isGamepadCursorInput = false;
			
			// True reads the movement axes Horizontal/Vertical for the cursor, false the dedicated
			// Cursor axes.
			if( _secThumbstickForCursor )
			{
				_joyAxis.x = _player.GetAxis( "Horizontal" );
				_joyAxis.y = _player.GetAxis( "Vertical" );
                isGamepadCursorInput = (_player.IsCurrentInputSource("Horizontal", Rewired.ControllerType.Joystick) || _player.IsCurrentInputSource("Vertical", Rewired.ControllerType.Joystick));
			}
			else
			{
                _joyAxis.x = _player.GetAxis("Cursor Horizontal");
                _joyAxis.y = _player.GetAxis("Cursor Vertical");
                isGamepadCursorInput = (_player.IsCurrentInputSource("Cursor Horizontal", Rewired.ControllerType.Joystick) || _player.IsCurrentInputSource("Cursor Vertical", Rewired.ControllerType.Joystick));
			}
			
			
			// The gamepad path is taken when a joystick is the current source of the chosen axes.
			// Otherwise the Cursor axes are read as pointer deltas.
			if( isGamepadCursorInput )
			{
				_inputType = INPUT_TYPE.CONTROLLER;
				
				float x = 0.0f;
				float y = 0.0f;
				
				// Stick deflection becomes a speed in pixels per second, through the curve asset
				// if one is set and linearly otherwise. Full right deflection gives 750 px/s,
				// about 12.5 px per frame at 60 fps.
				if( axisCurves )
				{
					axisCurves.GetAxis( _joyAxis, ref x, ref y );
				}
				else
				{
					x = _joyAxis.x * 750.0f;
					y = _joyAxis.y * 500.0f;
				}
			
				// An inactive cursor returns before the clamp below, but _joyAxis and _inputType
				// are already updated.
				if( !_cursorActive )
					return;
				
				_cursorPos.x += x*Time.deltaTime;
				_cursorPos.y += y*Time.deltaTime;
				
				if( x != 0 || y != 0 )
					_cursorPosChanged = true;
			}
			else
			{
				float num = _joyAxis.x;
				float num2 = _joyAxis.y;
				
				// These values are added as they are, with no deltaTime scaling, unlike the
				// gamepad path.
				num = _player.GetAxis( "Cursor Horizontal" );
				num2 = _player.GetAxis( "Cursor Vertical" );
				
				// Change is judged against the previous reading. _cursorPosChanged and KEYBOARD
				// are set even while the cursor is inactive.
				if( num != _prevMouseXAxis || num2 != _prevMouseYAxis )
				{
					_inputType = INPUT_TYPE.KEYBOARD;
					
					if( _cursorActive )
					{
						_cursorPos.x += num;
						_cursorPos.y += num2;
					}
					
					_prevMouseXAxis = num;
					_prevMouseYAxis = num2;
					
					_cursorPosChanged = true;
				}
			}
			
			_cursorPos.x = Mathf.Clamp( _cursorPos.x, _cameraPixelRect.xMin, _cameraPixelRect.xMax );
			_cursorPos.y = Mathf.Clamp( _cursorPos.y, _cameraPixelRect.yMin, _cameraPixelRect.yMax );
		}
		
		private void CheckMouseInput()
		{
			// Bit mask for MouseInputEventHandler: left sets 0x04, right 0x01, middle 0x02, so
			// left plus right gives 0x05. It is sent every step, including 0.
			int buttons = 0x00;
			if( Input.GetMouseButton(0) ) buttons |= 0x04;
			if( Input.GetMouseButton(1) ) buttons |= 0x01;
			if( Input.GetMouseButton(2) ) buttons |= 0x02;
			
			if( MouseInputEventHandler != null )
			{
				MouseInputEventHandler( buttons );
			}
		}
		
		// Input Check Methods.
		
		private void CheckCollectInput()
		{	
			if( CollectInputEventHandler != null )
			{
				// The held state of Interact is sent every step; only true marks the step as
				// COLLECT.
				bool isInput = _player.GetButton( "Interact" );
				
				CollectInputEventHandler( isInput );
				if( isInput ) _currentEvent = E_INPUT_EVENTS.COLLECT;
			}
		}
		
		private void CheckHorizontalInput()
		{
			if( HorizontalInputEventHandler != null )
			{
				float axis = _player.GetAxis( "Horizontal" );
				bool isShiftPressed = _player.GetButton("Run");
				
				// The shared _inputType starts as KEYBOARD and becomes CONTROLLER only when a
				// joystick drives the axis.
				_inputType = INPUT_TYPE.KEYBOARD;
                if (_player.IsCurrentInputSource("Horizontal", Rewired.ControllerType.Joystick))
                {
                    _inputType = INPUT_TYPE.CONTROLLER;
                }
				
				// The handler gets a value every step, so a released axis still arrives as 0. Only
				// a nonzero value marks HORIZONTAL_MOVE.
				if( axis < 0 )
				{
					_currentEvent = E_INPUT_EVENTS.HORIZONTAL_MOVE;
					HorizontalInputEventHandler( axis, _inputType, isShiftPressed );
				}
				else if( axis > 0 )
				{
					_currentEvent = E_INPUT_EVENTS.HORIZONTAL_MOVE;
					HorizontalInputEventHandler( axis, _inputType, isShiftPressed );
				}
				else
					HorizontalInputEventHandler( 0, _inputType, isShiftPressed );
			}
		}
		
		private void CheckVerticalInput()
		{
			if( VerticalInputEventHandler != null )
			{
				_inputType = INPUT_TYPE.KEYBOARD;
				
				float input = 0;
				// Crouch wins over Jump when both are held and gives -1; Jump alone gives 1,
				// neither gives 0. Every value reaches the handler, and only nonzero marks
				// VERTICAL_MOVE.
				if( _player.GetButton("Crouch") )
				{
                    if (_player.IsCurrentInputSource("Crouch", Rewired.ControllerType.Joystick))
					{
						_inputType = INPUT_TYPE.CONTROLLER;
					}
					input = -1;
				}
				else if( _player.GetButton("Jump") )
				{
                    if (_player.IsCurrentInputSource("Jump", Rewired.ControllerType.Joystick))
                    {
                        _inputType = INPUT_TYPE.CONTROLLER;
                    }
					input = 1;
				}
				
				if( input > 0 )
				{
					_currentEvent = E_INPUT_EVENTS.VERTICAL_MOVE;
					VerticalInputEventHandler( input, _inputType );
				}
				else if( input < 0 )
				{
					_currentEvent = E_INPUT_EVENTS.VERTICAL_MOVE;
					VerticalInputEventHandler( input, _inputType );
				}
				else
					VerticalInputEventHandler( input, _inputType );
			}
			
			
			if( VerticalInputEventHandler2 != null )
			{
				_inputType = INPUT_TYPE.KEYBOARD;
				
				// The analog Climb value is passed unchanged, with the same sign rule for marking
				// VERTICAL_MOVE.
				float input = _player.GetAxis( "Climb" );
				if( _player.IsCurrentInputSource("Climb", Rewired.ControllerType.Joystick) )
				{
					_inputType = INPUT_TYPE.CONTROLLER;
				}
				
				if( input > 0 )
				{
					_currentEvent = E_INPUT_EVENTS.VERTICAL_MOVE;
					VerticalInputEventHandler2( input, _inputType );
				}
				else if( input < 0 )
				{
					_currentEvent = E_INPUT_EVENTS.VERTICAL_MOVE;
					VerticalInputEventHandler2( input, _inputType );
				}
				else
					VerticalInputEventHandler2( input, _inputType );
			}
		}
		
		private void CheckAdditionalInput()
		{	
			if( AdditionalInputEventHandler != null )
			{
				// Cancel/DashAbility
				if( _player.GetButton("Cancel") )
				{
					_inputType = INPUT_TYPE.CONTROLLER;
					AdditionalInputEventHandler( ADDITIONAL_INPUT.CANCEL, _inputType );
				}
			}
		}
		
		private void CheckDepthInput()
		{
			if( DepthInputEventHandler != null )
			{
			}
		}
		
		protected Vector3 _cursorPos;
        protected float _prevMouseXAxis;
        protected float _prevMouseYAxis;
        private bool _cursorPosChanged;
		
		public Texture2D cursorTex;
		protected bool _cursorVisible;
		protected bool _cursorActive;
		
		protected Vector2 _joyAxis;
		public InputAxisCurves axisCurves;
		
		protected bool _secThumbstickForCursor;
		
		public int cursorWidth = 32;
		public int cursorHeight = 32;
		
		private E_INPUT_EVENTS _currentEvent;
		/// <summary>
		/// Written by most checks and by the cursor check; the value left is whichever wrote last.
		/// </summary>
		private INPUT_TYPE _inputType = INPUT_TYPE.KEYBOARD;
		
		private Rewired.Player _player;
		
		private static InputController _instance;
		private static bool _enableInput = true;
		
		private static Rect _cameraPixelRect;
	}
}
