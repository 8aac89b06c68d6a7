/*
 * Drives a character's aiming beam item. Each LateUpdate while active, it casts a ray from the
 * beam transform, optionally keeps the ray to an action-plane spline, and follows reflections off
 * DesignatorReflect colliders. The resulting points go into _beamPath, and the LineRenderers,
 * bounce lights, target light and flare, the trigger detector box and the moving marker all read
 * that shared path. A Use call only raises a flag; the next active LateUpdate turns the traced
 * target into an action: selecting a character, selecting an enemy target, or giving a waypoint
 * marker to the selected character's AIBrain. Every state change goes through _SetBeamState, which
 * starts the animator triggers, effect coroutines and audio. Awake must run first, because it
 * builds the effect objects and lists that are sized by bounces.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;

namespace BlackTheFall {

public class Designator : CharacterItem
{
	public LineRenderer beam;
	/// <summary>
	/// Reflection budget. Awake creates this many bounce lights and extra LineRenderers, so
	/// changing it after Awake leaves the lists mis-sized. Each reflection uses two loop counts in
	/// the trace, so 2 allows one reflection.
	/// </summary>
	public int bounces = 2;
	/// <summary>
	/// Default reach of the first ray, and the radius of the sphere around the ray start that
	/// limits every segment after a reflection.
	/// </summary>
	public float length;
	/// <summary>
	/// Update drops the selected character once it is farther than this from the item.
	/// </summary>
	public float deselectRange = 10.0f;
	public GameObject beamObject;
	public GameObject targetFX;
	public GameObject targetPrefab;
	public GameObject bouncePrefab;
	public GameObject selectFX;
	public GameObject invalidFX;
	public Material reflectionMaterial;
	/// <summary>
	/// Distance a hit point is pushed along the surface normal, so reflected rays start off the
	/// surface and target points sit just outside it.
	/// </summary>
	public float hitBias = 0.05f;
	/// <summary>
	/// How long the select and invalid particle effects play before they are stopped.
	/// </summary>
	public float selectTime = 0.2f;
	public DesignatorAudioController audioController;
	public Color idleColor = Color.white;
	public Color selectColor = Color.red;
	/// <summary>
	/// How long _ClearTarget keeps a sticky target after the beam stops hitting it.
	/// </summary>
	public float targetKeepTime = 0.1f;

	/// <summary>
	/// Focus and unfocus are raised from _SetCurrentTarget; select is raised from LateUpdate when a
	/// character is picked.
	/// </summary>
	public event OnFocus OnFocusHandler;
	public event OnUnfocus OnUnfocusHandler;
	public event OnSelect OnSelectHandler;
	public delegate void OnFocus(Designator item, DesignatorTarget target);
	public delegate void OnUnfocus(Designator item, DesignatorTarget target);
	public delegate void OnSelect(Designator item, DesignatorTarget target);

	/// <summary>
	/// Set by SetActionPlane. When it is non-null, LateUpdate traces in spline mode.
	/// </summary>
	private Spline _actionPlaneSpline = null;

	public GameObject markerPrefab;
	public GameObject markerWaypointPrefab;

	// Offsets for hand and arm relative position
	public GameObject body;
	public GameObject hand;
	public GameObject arm;

	public Renderer[] sensors;

	/// <summary>
	/// Character currently being commanded. GetUser overwrites it with the user's SelectionChild on
	/// every call.
	/// </summary>
	private CommonCharController _selectedCharacter = null;
	/// <summary>
	/// Assigned from outside. For player users, reflection only happens on this collider, and the
	/// trace moves its layer to DesignatorFocus so the ray can hit it.
	/// </summary>
	private Collider _focusTargetCollider = null;
	private bool _validTarget = false;
	private bool _validTraceTarget = false;
	private Vector3 _targetPos;
	private Collider _targetCollider = null;
	private Vector3 _targetBeamDirection = Vector3.zero;
	private int _targetBounces = 0;
	private bool _interaction = false;
	private Vector3 _actionPlanePos;
	/// <summary>
	/// Result of the ValidCollider setter's layer filtering for the current frame's hit.
	/// </summary>
	private Collider _validTargetCollider = null;
	/// <summary>
	/// Snapshot of the last sticky DesignatorTarget hit. When a later trace at the same bounce
	/// count misses it, the trace snaps back to this snapshot until _ClearTarget runs.
	/// </summary>
	private Collider _stickyTargetCollider = null;
	private Collider _prevTargetCollider = null;
	private Vector3 _stickyTargetPos;
	private Vector3 _stickyTargetBeamDirection;
	/// <summary>
	/// Running _ClearTarget coroutine, or null. It is stopped whenever a sticky target is hit
	/// again, so the hold time restarts.
	/// </summary>
	private Coroutine _keepTarget;
	private int _stickyTargetBounces = 0;
	private DesignatorTarget _currentTarget = null;
	private Light _targetHighlight = null;
	private LensFlare _targetFlare = null;
	private ParticleSystem _targetFx = null;
	private ParticleSystem _selectFx = null;
	private ParticleSystem _invalidFx = null;
	/// <summary>
	/// Entry i pairs with _beams[i + 1] and sits at the end of segment i.
	/// </summary>
	private List<Light> _bounceHighlights = null;
	/// <summary>
	/// Index 0 is the inspector beam; indices 1..bounces are the instantiated copies. _beams[1] is
	/// also reused as the red warning segment.
	/// </summary>
	private List<LineRenderer> _beams = null;
	private List<Animator> _beamAnimators = null;
	/// <summary>
	/// Traced points: the beam origin first, then one point per segment end. The count is therefore
	/// segments + 1, and at least 2 after a trace.
	/// </summary>
	private List<Vector3> _beamPath = null;
	/// <summary>
	/// Copy of _beamPath taken when _ImpulseMoveMarker starts, so the marker follows the path as it
	/// was at select time.
	/// </summary>
	private List<Vector3> _beamImpulsePath = null;
	/// <summary>
	/// When true, impulse effects run from the beam end back toward the origin. Only hover-select
	/// toggles it; every other start resets it to false.
	/// </summary>
	private bool _reverseBeamImpulse = false;
	enum E_BEAM_STATES
	{
		IDLE,
		FOCUS,
		SELECT,
		HOVERSELECT,
		INVALID
	}
	/// <summary>
	/// Starts INVALID so that the first request for any other state is not skipped by
	/// _SetBeamState's same-state check.
	/// </summary>
	private E_BEAM_STATES _currentState = E_BEAM_STATES.INVALID;
	private Coroutine _selectCoroutine = null;
	private Coroutine _impulseCoroutine = null;
	private Coroutine _impulseFxCoroutine = null;
	private Coroutine _hoverSelectCoroutine = null;

	private MeshRenderer _handleMesh;
	private MeshRenderer _headMesh;

	private bool _reflectedRay = false;
	private bool _incompleteRay = false;

	private CharacterItemSocket _handSocket;
	private CharacterItemSocket _armSocket;
	private Material _beamMaterial;

	/// <summary>
	/// Set by Use and cleared by the next LateUpdate that runs while active and with a user.
	/// </summary>
	private bool _pickTarget = false;
	private float _selectStartTime = 0.0f;
	private bool _selecting = false;
	/// <summary>
	/// Layer bit masks built in Awake. The trace methods OR them together and invert the result, so
	/// these layers are skipped by raycasts.
	/// </summary>
	private int _playerLayerMask = 0;
	private int _npcLayerMask = 0;
	private int _interactionsLayerMask = 0;
	private int _designatorIgnoreLayerMask = 0;
	private int _triggersLayerMask = 0;
	/// <summary>
	/// Fraction of length travelled to the target, clamped to 0..1. For example, traceDist 6 with
	/// length 12 gives 0.5.
	/// </summary>
	private float _sensScale = 0.0f;
	private Color _currentColor;
	/// <summary>
	/// Same RGB as _currentColor with alpha 0, used for the faded ends of a beam.
	/// </summary>
	private Color _currentColorFade;
	private AIMarker _marker;
	private BoxCollider _markerCollider;
	/// <summary>
	/// Kinematic trigger box that FixedUpdate stretches along the first beam segment to collect
	/// detection fields.
	/// </summary>
	private BoxCollider _detectorCollider;
	private Vector3 _markerPos = Vector3.zero;
	private Vector3 _markerEnd;
	/// <summary>
	/// DetectionField-tagged colliders that currently overlap the detector. It is created in
	/// UseMarker, so it stays null until markers are used.
	/// </summary>
	private HashSet<Collider> _detectionFields = null;
	/// <summary>
	/// Point the impulse coroutines animate along the path. FixedUpdate copies it to the marker.
	/// </summary>
	private Vector3 _impulsePosition;
	/// <summary>
	/// Endpoints of the part of the first beam segment that lies inside a detection cone. It is
	/// allocated on the first detection.
	/// </summary>
	private Vector3[] _detectionFieldSegment;
	/// <summary>
	/// Reset at the start of each LateUpdate, set by TestDetectionFieldSegment, and exposed as
	/// HasWarning.
	/// </summary>
	private bool _segmentDetected;

	/// <summary>
	/// Checks the required references, builds the layer masks, resets the trace state, and creates
	/// the effect objects that every later method indexes without null checks.
	/// </summary>
	private void Awake()
	{
		if (beam == null)
			throw new Exception("The Designator does not have the beam line renderer configured!");
		if (targetPrefab == null)
			throw new Exception("The Designator does not have the target prefab configured!");

		// Each mask is a single bit shifted by its layer index, e.g. layer 8 gives 256. Several
		// layers are combined with bitwise OR.
		_playerLayerMask = 1 << Utils.c_layer_Player;
		_triggersLayerMask = 1 << Utils.c_layer_Triggers | 1 << Utils.c_layer_ZoneTrigger | 1 << Utils.c_layer_Markers | 1 << Utils.c_layer_CharColTrigger | 1 << Utils.c_layer_CharNoCol | 1 << Utils.c_layer_Sensors;
		_npcLayerMask = 1 << Utils.c_layer_NPC;
		_designatorIgnoreLayerMask = 1 << Utils.c_layer_DesignatorIgnore | 1 << Utils.c_layer_DesignatorArea;
		_interactionsLayerMask = 1 << Utils.c_layer_Interactions;

		_pickTarget = false;
		_reflectedRay = false;
		_selecting = false;

		// Three positions is only the initial setup; _SetupBeam resets each drawn beam to two.
		beam.enabled = false;
		beam.useWorldSpace = true;
		beam.numPositions = 3;
		_validTarget = false;
		_validTraceTarget = false;
		_interaction = false;
		_targetPos = Vector3.zero;
		// Vector3.one is the value _targetBeamDirection is reset to here and everywhere a target
		// is lost.
		_targetBeamDirection = Vector3.one;
		_targetCollider = null;
		_selectedCharacter = null;
		_currentTarget = null;
		_keepTarget = null;
		_prevTargetCollider = null;
		_stickyTargetCollider = null;
		_markerPos = Vector3.zero;
		_incompleteRay = false;
		_currentState = E_BEAM_STATES.INVALID;

		// A single light and flare object is shared by all targets and moved to the current target
		// position each trace.
		GameObject target = (GameObject)Instantiate(targetPrefab);
		_targetHighlight = target.GetComponent<Light>();
		_targetFlare = target.GetComponent<LensFlare>();
		_targetHighlight.enabled = false;
		_targetFlare.enabled = false;
		GameObject targetFx = (GameObject)Instantiate(this.targetFX);
		_targetFx = targetFx.GetComponent<ParticleSystem>();
		_targetFx.Stop();
		// invalidFX and selectFX are optional. _SetBeamState checks the resulting fields for null
		// before starting their coroutines.
		if(invalidFX)
{
		GameObject invalidFx = (GameObject)Instantiate(invalidFX);
		_invalidFx = invalidFx.GetComponent<ParticleSystem>();
		_invalidFx.Stop();
		}
		if(selectFX)
{
		GameObject selectFx = (GameObject)Instantiate(selectFX);
		_selectFx = selectFx.GetComponent<ParticleSystem>();
		_selectFx.Stop();
}
		// One highlight light per possible bounce, all starting disabled.
		_bounceHighlights = new List<Light>();
		for (int i = 0; i < bounces; ++i)
		{
			GameObject bounceFx = (GameObject)Instantiate(bouncePrefab);
			Light highlight = bounceFx.GetComponent<Light>();
			highlight.enabled = false;
			_bounceHighlights.Add(highlight);
		}

		// Both lists are filled in the same order, so _beamAnimators[i] belongs to _beams[i].
		_beams = new List<LineRenderer>();
		_beamAnimators = new List<Animator>();
		_beams.Add(beam);
		_beamAnimators.Add(beam.gameObject.GetComponent<Animator>());
		for (int i = 0; i < bounces; ++i)
		{
			GameObject bounceBeamObject = (GameObject)Instantiate(beamObject);
			LineRenderer bounceBeam = bounceBeamObject.GetComponent<LineRenderer>();
			bounceBeam.enabled = false;
			_beams.Add(bounceBeam);
			_beamAnimators.Add(bounceBeamObject.GetComponent<Animator>());
		}

		_beamPath = new List<Vector3>(bounces + 1);
		_beamImpulsePath = new List<Vector3>(bounces + 1);

		if (body != null)
			body.SetActive(false);

		_beamMaterial = beam.material;
		// An empty object whose transform is handed to the selected character as its
		// InterestTarget.
		_interestTarget = new GameObject("DesignatorInterestTarget");

		_actionPlanePos = Vector3.zero;
		_actionPlanePos.x = Single.MaxValue;
	}

	/// <summary>
	/// Unsubscribes from the user's selection events and destroys the objects created in Awake and
	/// UseMarker. _beams[0] is the item's own beam, so only indices 1..bounces are destroyed.
	/// </summary>
	void OnDestroy()
	{
		if (_user != null)
		{
			_user.OnDeselectChildHandler -= _OnDeselectCharacter;
			_user.OnSelectChildHandler -= _OnSelectCharacter;
		}
		if (_targetHighlight != null)
			Destroy(_targetHighlight.gameObject);
		if (_invalidFx != null)
			Destroy(_invalidFx.gameObject);
		if (_selectFx != null)
			Destroy(_selectFx.gameObject);
		if (_targetFx != null)
			Destroy(_targetFx.gameObject);

		for (int i = 0; i < bounces; ++i)
		{
			if (_bounceHighlights != null && _bounceHighlights[i] != null)
				Destroy(_bounceHighlights[i].gameObject);
			if (_beams != null && _beams[i + 1] != null)
				Destroy(_beams[i + 1].gameObject);
		}

		if (_marker != null)
			Destroy(_marker.gameObject);

		if (_detectorCollider != null)
			Destroy(_detectorCollider.gameObject);
	}

	/// <summary>
	/// AimSlot is the slot type this item uses. _SetCurrentTarget and the trace cast currentSlot to
	/// AimSlot based on this.
	/// </summary>
	public override Type GetUsageSlotType()
	{
		return (typeof(AimSlot));
	}

	// PUBLIC VIRTUAL METHODS
	public override void ConnectSockets()
	{
		if (hand != null && arm != null && currentSlot != null)
		{
			_handSocket = currentSlot.inventory.GetSocket("Hand");
			if (_handSocket)
				_handSocket.Connect(hand);
			_armSocket = currentSlot.inventory.GetSocket("Arm");
			if (_armSocket)
				_armSocket.Connect(arm);

			if (sensors != null && sensors.Length != 0)
			{
				GetUser();
				if (_user != null)
				{
					for (int i = 0, iEnd = sensors.Length; i < iEnd; ++i)
					{
						sensors[i].material.SetColor("_Color", selectColor);
						sensors[i].material.SetColor("_EmissionColor", selectColor);
					}
				}
			}
		}
	}

	/// <summary>
	/// Scales selectColor by value. Multiplying a Color by a float scales all four channels, so 0.5
	/// halves both brightness and alpha. Nothing happens until GetUser has found a user.
	/// </summary>
	public void SetSensorsIntensity(float value)
	{
		if (_user != null)
		{
			Color color = value * selectColor;
			for (int i = 0, iEnd = sensors.Length; i < iEnd; ++i)
			{
				sensors[i].material.SetColor("_Color", color);
				sensors[i].material.SetColor("_EmissionColor", color);
			}
		}
	}

	public override void DisconnectSockets()
	{
		if (_handSocket)
			_handSocket.Disconnect();
		if (_armSocket)
			_armSocket.Disconnect();
	}

	public override void Show()
	{
		if (body != null)
			body.SetActive(true);
		if (_headMesh)
			_headMesh.enabled = true;
		if (_handleMesh)
			_handleMesh.enabled = true;
	}

	public override void Hide()
	{
		if (body != null)
			body.SetActive(false);
		if (_headMesh)
			_headMesh.enabled = false;
		if (_handleMesh)
			_handleMesh.enabled = false;
	}
	// END: PUBLIC VIRTUAL METHODS

	private CommonCharController _user = null;
	private GameObject _interestTarget = null;

	/// <summary>
	/// Takes the controller from the current slot and caches it. The selection handlers are
	/// subscribed only once, when the cache is first filled. selectColor is read from the global
	/// Flux variable SelectColorPlayer for the player and SelectColorNPC for others, if that
	/// variable exists.
	/// </summary>
	public CommonCharController GetUser()
	{
		if (_user == null)
		{
			if (currentSlot && currentSlot.controller)
			{
				_user = currentSlot.controller;
				_user.OnDeselectChildHandler += _OnDeselectCharacter;
				_user.OnSelectChildHandler += _OnSelectCharacter;

				if (Flux.GraphRuntimeManager.Instance.globalContainerComponent != null)
				{
					string variableName = "SelectColorNPC";
					if (_user == GameManager.Instance.PlayerController)
						variableName = "SelectColorPlayer";
					var variable = Flux.GraphRuntimeManager.Instance.globalContainerComponent.varContainer.GetVariable(variableName) as Flux.ColorVariableData;
					if (variable != null)
						selectColor = (Color)variable.Value;
				}
			}
		}
		// This runs on every call, even when the user was already cached, so callers always get a
		// fresh _selectedCharacter.
		if (_user)
			_selectedCharacter = _user.SelectionChild;
		return _user;
	}

	// Disables target while hidden
	public override void Activate(bool value, bool silent = false)
	{
		_isActive = value;
		beam.enabled = _isActive;

		GetUser();

		if (_isActive)
		{
			if (audioController)
			{
				if (silent)
					audioController.OnIdle();
				else
					audioController.On();
			}
			if (!silent && body != null)
				body.GetComponent<Animator>().SetBool("Open", true);
			if (_marker)
				_marker.gameObject.SetActive(false);
		}
		else
		{
			// The state is assigned directly rather than through _SetBeamState, so no animator or
			// effect change happens. Because it is set before _HoverSelect(false), a running hover
			// impulse loop sees a state other than HOVERSELECT and does not repeat.
			_currentState = E_BEAM_STATES.IDLE;
			_HoverSelect(false);

			_SetCurrentTarget(null);
			_stickyTargetCollider = null;
			if (_keepTarget != null)
			{
				StopCoroutine(_keepTarget);
				_keepTarget = null;
			}

			_targetHighlight.enabled = false;
			_targetFlare.enabled = false;

			_targetFx.Stop();

			beam.enabled = false;
			for (int i = 0; i < bounces; ++i)
			{
				_bounceHighlights[i].enabled = false;
				_beams[i + 1].enabled = false;
			}
			ClearDetectionFields();
			if (!silent && audioController)
				audioController.Off();
			if (_headMesh)
				_headMesh.enabled = false;
			if (_handleMesh)
				_handleMesh.enabled = false;
			if (_detectorCollider)
				_detectorCollider.gameObject.SetActive(false);
			if (!silent && body != null)
				body.GetComponent<Animator>().SetBool("Open", false);

			_validTarget = false;
			_validTraceTarget = false;
			if (_selectedCharacter)
				_selectedCharacter.InterestTarget = null;
		}
	}

	/// <summary>
	/// Only raises a flag. The pick is resolved in LateUpdate after that frame's trace, and only if
	/// the item is active and has a user.
	/// </summary>
	public override void Use()
	{
		_pickTarget = true;
	}

	/// <summary>
	/// Releases an NPC or Pet from this master and plays the INVALID animation only, then clears
	/// all target tracking.
	/// </summary>
	public override void Reset()
	{
		if (_selectedCharacter)
		{
			if (_selectedCharacter.CompareTag("NPC") || _selectedCharacter.CompareTag("Pet"))
				_selectedCharacter.SelectionMaster = null;
			_selectedCharacter = null;
			_SetBeamState(E_BEAM_STATES.INVALID, true);
		}

		_validTarget = false;
		_interaction = false;
		
		_targetPos = Vector3.zero;
		_targetBeamDirection = Vector3.one;
		_targetCollider = null;
		_selectedCharacter = null;
		_currentTarget = null;
		_stickyTargetCollider = null;
	}

	/// <summary>
	/// Caches the action plane's Spline. When the result is null, LateUpdate traces without
	/// snapping to a spline.
	/// </summary>
	public override void SetActionPlane(GameObject apObject)
	{
		base.SetActionPlane(apObject);
		if (_actionPlane != null)
			_actionPlaneSpline = _actionPlane.GetComponent<Spline>();
		else
			_actionPlaneSpline = null;
	}

	/// <summary>
	/// Creates the marker and detector objects on first use, both inactive. The impulse coroutines
	/// activate the marker and the trace activates the detector. The detector needs a kinematic
	/// Rigidbody so its trigger reports overlaps, and its proxy routes enter and exit events to
	/// OnStartDetect and OnEndDetect. Turning markers off destroys only the marker object.
	/// </summary>
	public override void UseMarker(bool state, string tag = "")
	{
		if (state && _marker == null)
		{
			GameObject markerObject = new GameObject("PlayerDesignatorMarker");
			markerObject.tag = tag;
			markerObject.layer = LayerMask.NameToLayer("Markers");
			_marker = markerObject.AddComponent<AIMarker>();
			_marker.SphereCollider.radius = 0.05f;
			_marker.Rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
			markerObject.SetActive(false);

			markerObject = new GameObject("PlayerDesignatorDetector");
			markerObject.layer = LayerMask.NameToLayer("Triggers");
			_detectorCollider = markerObject.AddComponent<BoxCollider>();
			_detectorCollider.isTrigger = true;
			_detectorCollider.size = new Vector3(0.1f, 0.1f, 14f);
			ProxyTrigger detectorProxy = markerObject.AddComponent<ProxyTrigger>();
			detectorProxy.OnTriggerEnterHandler += OnStartDetect;
			detectorProxy.OnTriggerExitHandler += OnEndDetect;
			Rigidbody detectorBody = markerObject.AddComponent<Rigidbody>();
			detectorBody.isKinematic = true;
			markerObject.SetActive(false);

			_detectionFields = new HashSet<Collider>();
		}
		else if (!state && _marker != null)
		{
			Destroy(_marker.gameObject);
		}
	}

	/// <summary>
	/// Subscribed to the user's child-selection event. It adopts only NPC- or Pet-tagged characters
	/// and plays the SELECT animation without effects.
	/// </summary>
	void _OnSelectCharacter(CommonCharController character)
	{
		if (character != _selectedCharacter && character != null)
			if (character.CompareTag("NPC") || character.CompareTag("Pet"))
			{
				_selectedCharacter = character;
				_SetBeamState(E_BEAM_STATES.SELECT, true);
			}
	}

	/// <summary>
	/// Drops the selection only if the deselected character is the one this item tracks, then plays
	/// the INVALID animation.
	/// </summary>
	void _OnDeselectCharacter(CommonCharController character)
	{
		if (_selectedCharacter == character)
		{
			_selectedCharacter = null;
			_SetBeamState(E_BEAM_STATES.INVALID, true);
		}
	}

	/// <summary>
	/// Duplicate colliders are ignored. The start-detection sound is signalled only when the set
	/// goes from empty to non-empty.
	/// </summary>
	void OnStartDetect(Collider other)
	{
		if (other.CompareTag("DetectionField"))
			if (!_detectionFields.Contains(other))
			{
				if (_detectionFields.Count == 0)
					audioController.SignalStartDetection();
				_detectionFields.Add(other);
			}
	}

	/// <summary>
	/// The end signal fires whenever the set is empty after the removal, even if the collider was
	/// never in it.
	/// </summary>
	void OnEndDetect(Collider other)
	{
		if (other.CompareTag("DetectionField"))
		{
			_detectionFields.Remove(other);
			if (_detectionFields.Count == 0)
				audioController.SignalEndDetection();
		}
	}

	public override bool HasWarning
	{
		get
		{
			return (_segmentDetected);
		}
	}

	/// <summary>
	/// The field set stays null until UseMarker has run. When it exists, the end signal is sent
	/// even if the set was already empty.
	/// </summary>
	void ClearDetectionFields()
	{
		if (_detectionFields == null)
			return;
		audioController.SignalEndDetection();
		_detectionFields.Clear();
	}

	public override Collider FocusCollider
	{
		get
		{
			return _focusTargetCollider;
		}
		set
		{
			if (value != null)
			{
				_focusTargetCollider = value;
			}
			else
			{
				_focusTargetCollider = null;
			}
		}
	}

	/// <summary>
	/// Filters the collider by layer. Floor and CharPhysics hits are kept only while a character is
	/// selected and the focus collider is either this collider or a DesignatorReflect. Target and
	/// Focus layers need a DesignatorTarget component that the user or the selected character
	/// accepts. NPCSelect hits are kept unless they belong to the character already selected.
	/// Rejected values and other layers leave the previous value in place, which is why the trace
	/// assigns null first.
	/// </summary>
	public override Collider ValidCollider
	{
		get
		{
			return _validTargetCollider;
		}
		set
		{
			if (value != null)
			{
				if (value.gameObject.layer == Utils.c_layer_Floor || value.gameObject.layer == Utils.c_layer_CharPhysics)
				{
					if (_selectedCharacter != null)
						_validTargetCollider = value;
					if (_focusTargetCollider == null || (_validTargetCollider != _focusTargetCollider && !_focusTargetCollider.CompareTag("DesignatorReflect")))
						// Aiming at a Character? It won't count as target then
						_validTargetCollider = null;
				}
				else if (value.gameObject.layer == Utils.c_layer_DesignatorTargets || value.gameObject.layer == Utils.c_layer_DesignatorFocus)
				{
					DesignatorTarget target = value.GetComponent<DesignatorTarget>();
					if (target != null)
					{
						bool validTarget = false;
						GetUser();
						if (_user != null && _user.ValidateTarget(target))
							validTarget = true;
						if (_selectedCharacter != null && _selectedCharacter.ValidateTarget(target))
							validTarget = true;
						if (validTarget)
							_validTargetCollider = value;
					}
				}
				else if (value.gameObject.layer == Utils.c_layer_NPCSelect)
				{
					DesignatorTarget target = value.GetComponent<DesignatorTarget>();
					if (target != null && target.character != _selectedCharacter)
						_validTargetCollider = value;
				}
			}
			else
			{
				_validTargetCollider = null;
			}
		}
	}

	/// <summary>
	/// True only while _Select is running, and that coroutine is only started when selectFX was
	/// configured.
	/// </summary>
	public override bool IsSelecting
	{
		get
		{
			return _selectCoroutine != null;
		}
	}

	// Update is called once per frame
	private void Update()
	{
		if (_selectedCharacter && Vector3.Magnitude(_selectedCharacter.transform.position - transform.position) > deselectRange)
		{
			if (_selectedCharacter.CompareTag("NPC"))
				_selectedCharacter.SelectionMaster = null;
			_selectedCharacter = null;
			_SetBeamState(E_BEAM_STATES.INVALID, true);
		}
	}

	/// <summary>
	/// Runs in the physics step so the marker and detector move with physics. The box is pointed at
	/// the first segment end and centred at half its length on local z. For example, a segment from
	/// z 0 to z 8 gives length 8, centre z 4, and a box 8 long that covers exactly that segment.
	/// </summary>
	private void FixedUpdate()
	{
		if (_marker != null && _marker.isActiveAndEnabled)
		{
			_marker.transform.position = _impulsePosition;
		}

		if (_isActive && _detectorCollider != null && _detectorCollider.gameObject.activeInHierarchy)
		{
			_detectorCollider.transform.position = _beamPath[0];
			_detectorCollider.transform.LookAt(_beamPath[1]);
			float length = Vector3.Magnitude(_beamPath[1] - _beamPath[0]);
			_detectorCollider.center = new Vector3(0f, 0f, length / 2f);
			_detectorCollider.size = new Vector3(0.05f, 0.05f, length);
		}
	}

	/// <summary>
	/// Acts only when the target changes. It unfocuses the old target, focuses the new one with the
	/// current _validTarget, raises the matching events, and makes the AimSlot sticky while any
	/// target is focused.
	/// </summary>
	void _SetCurrentTarget(DesignatorTarget target, bool force = false)
	{
		if (_currentTarget != target)
		{
			if (_currentTarget != null)
			{
				_currentTarget.Unfocus(this);
				if (OnUnfocusHandler != null)
					OnUnfocusHandler(this, _currentTarget);
			}
			if (target)
			{
				target.Focus(this, _validTarget);
				if (OnFocusHandler != null)
					OnFocusHandler(this, target);
			}
			_currentTarget = target;
			
			if (currentSlot != null)
			{
				if (_currentTarget != null)
					(currentSlot as AimSlot).Sticky = true;
				else
					(currentSlot as AimSlot).Sticky = false;
			}
		}
	}

	/// <summary>
	/// A hit is valid when its collider is tagged DesignatorTarget and carries the component, or
	/// when any collider is hit while a character is selected. Only a DesignatorTarget component
	/// becomes the current target; other hits clear it.
	/// </summary>
	void _ValidateTarget()
	{
		_validTarget = false;
		DesignatorTarget target = null;
		if (_targetCollider)
		{
			if (_targetCollider.CompareTag("DesignatorTarget"))
			{
				target = _targetCollider.GetComponent<DesignatorTarget>();
				if (target != null)
					_validTarget = true;
			}
			else if (_selectedCharacter)
				_validTarget = true;
		}

		_SetCurrentTarget(target);
	}

	/// <summary>
	/// Does nothing while the owner is dead or when the requested state is already current. Because
	/// the trace requests FOCUS or IDLE every frame, the one-shot SELECT and INVALID effects only
	/// replay after the state has left them. With animatorOnly, the state is still recorded, but
	/// only the animator triggers fire.
	/// </summary>
	void _SetBeamState(E_BEAM_STATES state, bool animatorOnly = false)
	{
		// Silence if the item owner is dead
		if (currentSlot != null && currentSlot.controller != null && currentSlot.controller.IsDead())
			return;

		if (_currentState == state)
			return;

		// Leaving HOVERSELECT stops the hover impulses and hides the marker before the new state
		// starts its own effects.
		if (_currentState == E_BEAM_STATES.HOVERSELECT)
			_HoverSelect(false);
		_currentState = state;
		switch (state)
		{
			case E_BEAM_STATES.IDLE:
				foreach (Animator beamAnimator in _beamAnimators)
					beamAnimator.SetBool("Focus", false);
				break;
			case E_BEAM_STATES.FOCUS:
				foreach (Animator beamAnimator in _beamAnimators)
					beamAnimator.SetBool("Focus", true);
				break;
			case E_BEAM_STATES.SELECT:
				foreach (Animator beamAnimator in _beamAnimators)
					beamAnimator.SetTrigger("Select");
				if (animatorOnly) break;
				if (_selectFx != null)
				{
					if (_selectCoroutine != null)
						StopCoroutine(_selectCoroutine);
					_selectCoroutine = StartCoroutine(_Select());
				}
				// Impulses run outward from the origin. Existing impulse and marker coroutines are
				// stopped before new ones start, so only one of each runs.
				_reverseBeamImpulse = false;
				if (_impulseFxCoroutine != null)
					StopCoroutine(_impulseFxCoroutine);
				_impulseFxCoroutine = StartCoroutine(_ImpulsePfx());
				if (_impulseCoroutine != null)
					StopCoroutine(_impulseCoroutine);
				_impulseCoroutine = StartCoroutine(_ImpulseMoveMarker());
				if (audioController)
					audioController.Select();	// Player Method
				break;
			case E_BEAM_STATES.HOVERSELECT:
				foreach (Animator beamAnimator in _beamAnimators)
					beamAnimator.SetTrigger("Select");
				if (animatorOnly) break;
				_HoverSelect(true);
				if (audioController)
					audioController.Select();   // Player Method
				break;
			case E_BEAM_STATES.INVALID:
				foreach (Animator beamAnimator in _beamAnimators)
					beamAnimator.SetTrigger("Select");
				if (animatorOnly) break;
				// The invalid effect coroutine is not stored, so repeated invalid states can
				// overlap their play and stop calls.
				if (_invalidFx != null)
					StartCoroutine(_InvalidPfx());
				if (_impulseFxCoroutine != null)
					StopCoroutine(_impulseFxCoroutine);
				_reverseBeamImpulse = false;
				_impulseFxCoroutine = StartCoroutine(_ImpulsePfx());
				if (_impulseCoroutine != null)
					StopCoroutine(_impulseCoroutine);
				_impulseCoroutine = StartCoroutine(_ImpulseMoveMarker());
				if (audioController)
					audioController.Invalid();
				break;
		}
	}

	/// <summary>
	/// true starts the looping impulse effect and the back-and-forth marker. false stops the
	/// impulses and clears their particles, and hides the marker only if a hover marker coroutine
	/// was running.
	/// </summary>
	void _HoverSelect(bool value)
	{
		if (audioController)
			audioController.HoverSelect(value);
		if (value)
		{
			_reverseBeamImpulse = false;
			if (_impulseFxCoroutine != null)
				StopCoroutine(_impulseFxCoroutine);
			_impulseFxCoroutine = StartCoroutine(_ImpulsePfx());
			if (_hoverSelectCoroutine != null)
				StopCoroutine(_hoverSelectCoroutine);
			_hoverSelectCoroutine = StartCoroutine(_ImpulseHoverMarker());
		}
		else
		{
			_StopBeamImpulse();
			if (_hoverSelectCoroutine != null)
			{
				StopCoroutine(_hoverSelectCoroutine);
				_hoverSelectCoroutine = null;

				if (_marker != null && _marker.isActiveAndEnabled)
				{
					_marker.gameObject.SetActive(false);
				}
			}
		}
	}

	/// <summary>
	/// Moves _impulsePosition back and forth along the live _beamPath forever, so it follows the
	/// beam as it moves. The coroutine ends only when it is stopped. Adding 50*deltaTime/d to t
	/// gives about 50 units per second. For example, a 10-unit segment at deltaTime 0.02 takes 10
	/// frames. Lerp clamps t at 1, so each inner loop ends exactly on endPos, even when d is zero
	/// and t becomes infinite.
	/// </summary>
	IEnumerator _ImpulseHoverMarker()
	{
		int direction = 1;
		while (true)
		{
			Vector3 startPos = _beamPath[0];
			if (direction == -1)
				startPos = _beamPath[_beamPath.Count - 1];

			_impulsePosition = startPos;
			if (_marker != null && !_marker.isActiveAndEnabled)
			{
				_marker.transform.position = _beamPath[0];
				_marker.gameObject.SetActive(true);
			}
			int startIdx = 0;
			int endIdx = _beamPath.Count - 1;
			if (direction == -1)
			{
				startIdx = _beamPath.Count - 1;
				endIdx = 1;
			}
			int idx = startIdx;
			for (int i = 0; i < _beamPath.Count - 1; ++i)
			{
				startPos = _beamPath[idx];
				Vector3 endPos = _beamPath[idx + direction];
				float d = Vector3.Distance(endPos, startPos);
				float t = 0.0f;
				while (_impulsePosition != endPos)
				{
					t += 50.0f * Time.deltaTime / d;
					_impulsePosition = Vector3.Lerp(startPos, endPos, t);
					yield return null;
				}
				idx += direction;
			}

			direction = -direction;

			yield return null;
		}
	}

	/// <summary>
	/// Shown at the end of the first segment. It faces the main camera, with its up axis pointing
	/// back along the beam.
	/// </summary>
	IEnumerator _InvalidPfx()
	{
		_invalidFx.transform.position = _beamPath[1];
		_invalidFx.transform.LookAt(Camera.main.transform, -(_beamPath[1] - _beamPath[0]).normalized);
		_invalidFx.Play();
		yield return new WaitForSeconds(selectTime);
		_invalidFx.Stop();
	}

	/// <summary>
	/// Plays at the target point, with its up axis pointing back along the beam. While it runs,
	/// _selectCoroutine is non-null, which makes IsSelecting true and makes _SetupBeam draw in
	/// selectColor.
	/// </summary>
	IEnumerator _Select()
	{
		ParticleSystem.MainModule psm = _selectFx.main;
		psm.startColor = idleColor;
		_selectFx.transform.position = _targetPos;
		_selectFx.transform.up = -_targetBeamDirection;
		_selectFx.Play();
		yield return new WaitForSeconds(selectTime);
		_selectFx.Stop();
		_selectCoroutine = null;
	}

	/// <summary>
	/// Plays each segment's impulse effect in turn and waits that effect's lifetime, which
	/// _SetupBeam sizes to the segment length. The sequence runs once, or repeats in alternating
	/// directions while in HOVERSELECT. Segment indices run 0..Count-2, matching _beams. A beam
	/// without an impulse effect ends the sequence.
	/// </summary>
	IEnumerator _ImpulsePfx()
	{
		do
		{
			int start = 0;
			int end = _beamPath.Count - 2;
			if (_reverseBeamImpulse)
			{
				start = end;
				end = 0;
			}
			int direction = (_reverseBeamImpulse ? -1 : 1);
			int idx = start;
			for (int i = 0; i < _beamPath.Count - 1; ++i)
			{
				LaserBeam lb = _beams[idx].GetComponent<LaserBeam>();
				if (lb.impulseFx != null)
				{
					lb.impulseFx.Play();
					idx += direction;
					yield return new WaitForSeconds(lb.impulseFx.startLifetime);
				}
				else
				{
					yield break;
				}
			}

			if (_currentState == E_BEAM_STATES.HOVERSELECT)
			{
				_reverseBeamImpulse = !_reverseBeamImpulse;
			}
			yield return null;
		} while (_currentState == E_BEAM_STATES.HOVERSELECT);
	}

	/// <summary>
	/// One-shot walk along a copy of the path at about 50 units per second, like the hover walk. It
	/// then hides the marker and clears its own handle.
	/// </summary>
	IEnumerator _ImpulseMoveMarker()
	{
		_beamImpulsePath.Clear();
		_beamImpulsePath.AddRange(_beamPath);
		Vector3 startPos = _beamImpulsePath[0];
		_impulsePosition = startPos;
		if(_marker != null && !_marker.isActiveAndEnabled)
		{
			_marker.transform.position = _beamImpulsePath[0];
			_marker.gameObject.SetActive(true);
		}
		for (int i = 0; i < _beamImpulsePath.Count - 1; ++i)
		{
			startPos = _beamImpulsePath[i];
			Vector3 endPos = _beamImpulsePath[i + 1];
			float d = Vector3.Distance(endPos, startPos);
			float t = 0.0f;
			while (_impulsePosition != endPos)
			{
				t += 50.0f * Time.deltaTime / d;
				_impulsePosition = Vector3.Lerp(startPos, endPos, t);
				yield return null;
			}
		}

		if (_marker != null && _marker.isActiveAndEnabled)
		{
			_marker.gameObject.SetActive(false);
		}
		_impulseCoroutine = null;
	}

	/// <summary>
	/// Acts only while an impulse coroutine is recorded. Stop halts emission, and Clear removes
	/// particles already in flight.
	/// </summary>
	void _StopBeamImpulse()
	{
		if (_impulseFxCoroutine != null)
		{
			StopCoroutine(_impulseFxCoroutine);
			_impulseFxCoroutine = null;
			for (int i = 0; i < _beams.Count; ++i)
			{
				LaserBeam prevLb = _beams[i].GetComponent<LaserBeam>();
				if (prevLb.impulseFx != null)
				{
					prevLb.impulseFx.Stop();
					prevLb.impulseFx.Clear();
				}
			}
		}
	}

	/// <summary>
	/// Picks selectColor or idleColor, and builds a copy with alpha 0 for faded ends. While the
	/// select effect runs, alpha is forced to 1.
	/// </summary>
	void _SetBeamColor(bool active, bool reflected)
	{
		_currentColor = active ? selectColor : idleColor;
		_currentColorFade = new Color(_currentColor.r, _currentColor.g, _currentColor.b, 0.0f);
		if (_selectCoroutine != null)
			_currentColor.a = 1.0f;
	}

	/// <summary>
	/// Draws the segment from _beamPath[startVertexIdx] to the next point and aligns its impulse
	/// effect in the current direction. The lifetime is set so a particle crosses the segment plus
	/// 0.5. For example, a 9.5-unit segment with speed multiplier 20 gives 0.5 s.
	/// </summary>
	void _SetupBeam(LineRenderer beam, int startVertexIdx, bool fadeStart, bool fadeEnd)
	{
		bool selected = _selectCoroutine != null;
		_SetBeamColor(selected, false);
		beam.enabled = true;
		beam.numPositions = 2;
		beam.SetPosition(0, _beamPath[startVertexIdx]);
		beam.SetPosition(1, _beamPath[startVertexIdx + 1]);
		
		LaserBeam lb = beam.GetComponent<LaserBeam>();
		lb.size = Vector3.Distance(_beamPath[startVertexIdx], _beamPath[startVertexIdx + 1]);
		if (lb.impulseFx != null)
		{
			lb.ImpulseRenderer.material.SetColor("_TintColor", selectColor);
			if (_reverseBeamImpulse)
			{
				lb.impulseFx.transform.position = _beamPath[startVertexIdx + 1];
				lb.impulseFx.transform.LookAt(_beamPath[startVertexIdx]);
			}
			else
			{
				lb.impulseFx.transform.position = _beamPath[startVertexIdx];
				lb.impulseFx.transform.LookAt(_beamPath[startVertexIdx + 1]);
			}
			ParticleSystem.MainModule psm = lb.impulseFx.main;
			psm.startLifetime = (lb.size + 0.5f) / psm.startSpeedMultiplier;
		}

		beam.startColor = fadeStart ? _currentColorFade : _currentColor;
		beam.endColor = fadeEnd ? _currentColorFade : _currentColor;
	}
	/// <summary>
	/// Reuses a beam to draw the detected part of the first segment in solid red, leaving its
	/// impulse effect untouched.
	/// </summary>
	void _SetupWarningBeam(LineRenderer beam)
	{
		beam.enabled = true;
		beam.numPositions = 2;
		beam.SetPosition(0, _detectionFieldSegment[0]);
		beam.SetPosition(1, _detectionFieldSegment[1]);

		LaserBeam lb = beam.GetComponent<LaserBeam>();
		lb.size = Vector3.Distance(_detectionFieldSegment[1], _detectionFieldSegment[0]);
		beam.startColor = Color.red;
		beam.endColor = Color.red;
	}

	/// <summary>
	/// Three drawing cases: a reflected path, where each segment gets its own beam and a light at
	/// its end; a hit, or no user, where one segment plus an optional warning beam is drawn; and a
	/// miss, where an incomplete ray fades out at 80% of its length.
	/// </summary>
	void _UpdateBeams()
	{
		int lastValidBeam = 0;
		if (_reflectedRay)
		{
			for (int i = 0; i < _beamPath.Count - 1; ++i)
			{
				_SetupBeam(_beams[i], i, false, false);
				_bounceHighlights[i].color = _currentColor;
				_bounceHighlights[i].enabled = true;
				_bounceHighlights[i].transform.position = _beamPath[i + 1];
				lastValidBeam = i;
			}
		}
		else if (_targetCollider || _user == null)
		{
			_SetupBeam(beam, 0, false, false);
			if (TestDetectionFieldSegment())
			{
				_SetupWarningBeam(_beams[1]);
				lastValidBeam = 1;
			}
		}
		else
		{
			if (_incompleteRay)
			{
				// The end point is shortened temporarily for drawing only and then restored,
				// because the detector, the effects and the detection test read the full path. For
				// example, a 0-to-10 segment is drawn to 8.
				Vector3 cacheEndPos = _beamPath[1];
				_beamPath[1] = Vector3.Lerp(_beamPath[0], _beamPath[1], 0.8f);
				_SetupBeam(beam, 0, false, true);
				_beamPath[1] = cacheEndPos;
			}
			else
				_SetupBeam(beam, 0, false, false);

			if (TestDetectionFieldSegment())
			{
				_SetupWarningBeam(_beams[1]);
				lastValidBeam = 1;
			}
		}

		// Deactivate the remaining beams
		for (int i = lastValidBeam; i < bounces; ++i)
		{
			_bounceHighlights[i].enabled = false;
			_beams[i + 1].enabled = false;
		}
	}

	/// <summary>
	/// Sets the warning flag when an enemy target is focused, then tests the first beam segment
	/// against each overlapping detection field. If a field has an occlusion component that reports
	/// no detection, that field is skipped. If the component reports detection, the flag is set and
	/// the cone test still runs. The method returns true and fills _detectionFieldSegment for the
	/// first field whose cone the segment enters.
	/// </summary>
	bool TestDetectionFieldSegment()
	{
		_segmentDetected = false;
		if (_currentTarget != null && _currentTarget.GetType() == typeof(DesignatorTargetEnemy))
			_segmentDetected = true;

		if (_detectionFields != null && _detectionFields.Count > 0)
		{
			foreach (Collider col in _detectionFields)
			{
				//check detection field occlusion first
				DetectionFieldOcclusion detOcclusion = col.GetComponent<DetectionFieldOcclusion>();
				if (detOcclusion != null)
				{
					if (detOcclusion.IsSegmentDetected(_beamPath[0], _beamPath[1]))
					{
						_segmentDetected = true;
					}
					else
						continue;
				}

				DetectionField detField = col.GetComponent<DetectionField>();
				if (detField == null)
				{
					continue;
				}

				int inter = 0;
				float fov;
				// The cone is narrowed to half the spot angle minus 4 degrees. For example, a spot
				// angle of 60 gives 26 degrees, so fov = cos(26°) ≈ 0.899.
				float coneAngle = detField.detectionLight.spotAngle / 2 - 4;
				fov = Mathf.Cos(coneAngle * Mathf.Deg2Rad);

				Vector3 detFieldAxis = col.transform.forward;
				Vector3 detFieldOrigin = col.transform.position;
				Vector3 p0 = _beamPath[1] - _beamPath[0];
				p0.Normalize();

				// Beam line: _beamPath[0] + l * p0
				// Cone: dot(x - detFieldOrigin, detFieldAxis) ^ 2 = fov ^ 2 * dot(x - detFieldOrigin, x - detFieldOrigin)
				// Substituting gives a * l^2 + 2 * b * l + c = 0
				float axisDot = Vector3.Dot(detFieldAxis, p0);
				float fovSq = fov * fov;
				Vector3 p = _beamPath[0] - detFieldOrigin;
				float axisOffset = Vector3.Dot(detFieldAxis, p);
				float dirOffset = Vector3.Dot(p0, p);
				float offsetSq = Vector3.Dot(p, p);

				float a = axisDot * axisDot - fovSq;
				float b = axisDot * axisOffset - fovSq * dirOffset;
				float c = axisOffset * axisOffset - fovSq * offsetSq;

				// A nearly zero a (beam parallel to the cone surface) and a single touching root
				// both give no segment.
				if (Mathf.Abs(a) >= Mathf.Epsilon)
				{
					// With the quadratic written as a l² + 2b l + c = 0, the roots are (-b ±
					// sqrt(b² - ac)) / a, so this is the reduced discriminant.
					float dscr = b * b - c * a;
					if (dscr >= 0.0f)
					{
						if (dscr > Mathf.Epsilon)	// Two points intersection
						{
							float sqrt = Mathf.Sqrt(dscr);
							float dev = 1.0f / a;

							inter = 0;

							float l0 = (-b - sqrt) * dev;
							Vector3 ax0 = _beamPath[0] + l0 * p0;
							p = ax0 - detFieldOrigin;
							float angle = Vector3.Dot(p, detFieldAxis);
							// The squared cone equation also matches the mirrored cone behind the
							// origin. A positive projection on the axis keeps only points in front
							// of the light, so both roots must pass.
							if (angle > 0.0f)
							{
								inter++;
							}

							float l1 = (-b + sqrt) * dev;
							Vector3 ax1 = _beamPath[0] + l1 * p0;
							p = ax1 - detFieldOrigin;
							angle = Vector3.Dot(p, detFieldAxis);
							if (angle > 0.0f)
							{
								inter++;
							}

							// Direcional test would ensure that is an inner cone
							if (inter == 2)
							{
								if (_detectionFieldSegment == null)
									_detectionFieldSegment = new Vector3[2];

								// The entry and exit distances are ordered and clamped to the
								// segment. An entry behind the beam origin becomes the origin, and
								// an exit past the end becomes the end point.
								float beamDist = Vector3.Distance(_beamPath[1], _beamPath[0]);
								if (l0 < l1)
								{
									if (l0 < 0.0f)
										_detectionFieldSegment[0] = _beamPath[0];
									else
										_detectionFieldSegment[0] = ax0;
									if (l1 > beamDist)
										_detectionFieldSegment[1] = _beamPath[1];
									else
										_detectionFieldSegment[1] = ax1;
								}
								else
								{
									if (l1 < 0.0f)
										_detectionFieldSegment[0] = _beamPath[0];
									else
										_detectionFieldSegment[0] = ax1;
									if (l0 > beamDist)
										_detectionFieldSegment[1] = _beamPath[1];
									else
										_detectionFieldSegment[1] = ax0;
								}
								_segmentDetected = true;
								return true;
							}
						}
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Runs after targetKeepTime and drops the sticky snapshot. The trace restarts it whenever the
	/// sticky target is hit directly again.
	/// </summary>
	IEnumerator _ClearTarget()
	{
		yield return new WaitForSeconds(targetKeepTime);
		_stickyTargetCollider = null;
		_stickyTargetPos = Vector3.zero;
		_stickyTargetBeamDirection = Vector3.one;
		_keepTarget = null;
	}

	/// <summary>
	/// Single raycast from the beam toward a point. It uses the same skipped layers as the trace,
	/// and players also skip NPCSelect. The range runs 10 units past the point, so a surface just
	/// behind it still counts. Returns the first collider hit or null. The debug lines only appear
	/// in the editor.
	/// </summary>
	public override Collider TraceCollider(Vector3 target)
	{
		Ray ray = new Ray(beam.transform.position, (target - beam.transform.position).normalized);
		int layerMask = _playerLayerMask | _triggersLayerMask | _designatorIgnoreLayerMask | _npcLayerMask | _interactionsLayerMask;
		if (_user && _user.CompareTag("Player"))
			layerMask |= 1 << Utils.c_layer_NPCSelect;
		layerMask = ~layerMask;

		//ray - point
		RaycastHit hitInfo;
		float targetDist = Vector3.Magnitude(target - ray.origin) + 10.0f;
		if (Physics.Raycast(ray, out hitInfo, targetDist, layerMask))
		{
			Debug.DrawLine(ray.origin, hitInfo.point, Color.green, 2.0f);
			return hitInfo.collider;
		}
		else
		{
			Debug.DrawLine(ray.origin, hitInfo.point, Color.red, 2.0f);
		}
		return null;
	}

	/// <summary>
	/// Rebuilds _beamPath and every target field for this frame. With an action plane, the origin
	/// is snapped to the spline and the direction loses its component along the spline tangent. The
	/// loop then raycasts segment by segment. It either reflects off a DesignatorReflect with a
	/// ReflectionSpline, or stops at the first other hit or at a miss. It also sets the beam state,
	/// the sticky target, the target light and the selected character's interest target.
	/// </summary>
	void _TraceBeamActionPlane(Vector3 direction, bool useActionPlane = true)
	{
		_targetPos = Vector3.zero;
		_targetCollider = null;
		_reflectedRay = false;

		_validTraceTarget = false;
		_incompleteRay = false;
		_markerPos = beam.transform.position;
		Vector3 origin = beam.transform.position;
		_beamPath.Clear();
		_beamPath.Add(beam.transform.position);

		if (useActionPlane)
		{
			Vector3 tangent = Vector3.zero;
			Utils.GetLinearSplinePos(_actionPlaneSpline, beam.transform.position, ref origin, ref tangent);
			direction = Vector3.ProjectOnPlane(direction, tangent).normalized;
		}

		// The ray keeps the beam's height but uses the spline point's x and z.
		Ray ray = new Ray(new Vector3(origin.x, beam.transform.position.y, origin.z), direction);
		int layerMask = _playerLayerMask | _triggersLayerMask | _designatorIgnoreLayerMask | _npcLayerMask | _interactionsLayerMask;
		bool isPlayer = _user && _user.CompareTag("Player");
		// Players also skip NPCSelect and DesignatorTargets. Those layers are only hit when they
		// belong to the focus collider, which is moved to DesignatorFocus below, or after a
		// reflection adds DesignatorTargets back into the mask.
		if (isPlayer)
			layerMask |= (1 << Utils.c_layer_NPCSelect) | (1 << Utils.c_layer_DesignatorTargets);
		layerMask = ~layerMask;

		ValidCollider = null;
		if(_focusTargetCollider != null)
		{
			// Moves the focus collider onto a layer the ray can hit. The object's layer is not
			// restored in this method.
			if(_focusTargetCollider.gameObject.layer == Utils.c_layer_NPCSelect || _focusTargetCollider.gameObject.layer == Utils.c_layer_DesignatorTargets)
				_focusTargetCollider.gameObject.layer = Utils.c_layer_DesignatorFocus;
		}
		
		bool isTest = useActionPlane;
		Spline currentSpline = _actionPlaneSpline;

		//ray - point
		RaycastHit hitInfo;
		Vector3 markerDir = Vector3.zero;
		Collider markerLastCol = null;
		float markerCol = length;
		// With restrictRange, the ray aims at the AimSlot's aim target and its range becomes the
		// distance to it. Assigning Ray.direction normalizes the vector.
		if (currentSlot != null && (currentSlot as AimSlot).restrictRange)
		{
			markerCol = Vector3.Distance(ray.origin, (currentSlot as AimSlot).aimTarget.position);
			ray.direction = (currentSlot as AimSlot).aimTarget.position - ray.origin;
		}
		float targetDist = markerCol + 0.1f;
		Vector3 spherePos = ray.origin;
		// Must stay paired with OnEndIgnore after the loop. No path in the loop returns early
		// between them.
		DesignatorTarget.OnBeginIgnore(_user);
		float traceDist = 0.0f;
		for (int i = 0; i <= bounces; ++i)
		{
			if (i > 0)
			{
				// After a reflection, the range ends where the ray leaves the sphere of radius
				// length around the original start. A negative result becomes 0, so the raycast
				// misses.
				targetDist = global::Utils.Geometry.RaySphereIntersect(spherePos, length, ray);
				if (targetDist < 0.0f)
					targetDist = 0.0f;
			}
			if (Physics.Raycast(ray, out hitInfo, targetDist, layerMask))
			{
				float realDist = Vector3.Magnitude(hitInfo.point - ray.origin);
				if (realDist > targetDist)
				{
					//ray - point missed
					_beamPath.Add(hitInfo.point);
					_validTarget = false;
					_targetPos = Vector3.zero;
					_targetBeamDirection = Vector3.one;
					_targetHighlight.enabled = false;
					_targetFlare.enabled = false;
					break;
				}

				traceDist += realDist;
				// The hit point moved off the surface by hitBias. It is the reflection origin and
				// the default target point.
				Vector3 candidateNormal = hitInfo.point + hitInfo.normal * hitBias;
				bool computed = false;
				// No reflection happens on the last bounce. For players, only the focused collider
				// reflects; for other users, any DesignatorReflect does.
				if (i < bounces && (hitInfo.collider == _focusTargetCollider || !isPlayer))
				{
					if (hitInfo.collider.CompareTag("DesignatorReflect"))
					{
						ReflectionSpline reflectionSpline = hitInfo.collider.gameObject.GetComponent<ReflectionSpline>();
						if (reflectionSpline != null)
						{
							ray.origin = candidateNormal;
							ray.direction = Vector3.Reflect(ray.direction, hitInfo.normal).normalized;
							isTest = true;
							currentSpline = reflectionSpline.spline;
							Vector3 tangent = Vector3.zero;
							Utils.GetLinearSplinePos(currentSpline, ray.origin, ref origin, ref tangent);
							direction = Vector3.ProjectOnPlane(ray.direction, tangent).normalized;
							ray = new Ray(new Vector3(origin.x, ray.origin.y, origin.z), direction);
							// This extra increment, together with the loop's own, makes each
							// reflection use two bounce counts.
							++i;
							_beamPath.Add(candidateNormal);
							computed = true;
							_reflectedRay = true;
							_validTraceTarget = true;
							// After a reflection, the inverted mask also includes
							// DesignatorTargets, so targets behind a reflector can be hit.
							layerMask |= (1 << Utils.c_layer_DesignatorTargets);
						}
					}
				}
				if (!computed)
				{
					Vector3 candidatePos = candidateNormal;
					_targetCollider = hitInfo.collider;
					markerLastCol = hitInfo.collider;
					
					// Runs the layer filter so _validTargetCollider reflects this hit.
					ValidCollider = _targetCollider;

					bool computedPoint = true;
					bool validTarget = false;
					// Non-player users treat any hit as a valid target. Players need the filter to
					// accept it.
					if(!isPlayer)
					{
						validTarget = true;
					}
					else if(_validTargetCollider != null)
						validTarget = true;

					if (_targetCollider != null)
						_markerEnd = candidateNormal;
					else
						_markerEnd = _markerPos + ray.direction * targetDist;

					if (_targetCollider.CompareTag("DesignatorTarget") && validTarget)
					{
						DesignatorTarget target = (_targetCollider.GetComponent<DesignatorTarget>());
						bool valid = false;
						// Aims at a NPC?
						if (target && target.character)
						{
							valid = true;
							if (valid)
							{
								computedPoint = false;
								_SetBeamState(E_BEAM_STATES.FOCUS);
							}
							else
							{
								_targetCollider = null;
								_SetBeamState(E_BEAM_STATES.IDLE);
							}
						}
						else if (target.hoverSelect)
							_SetBeamState(E_BEAM_STATES.HOVERSELECT);
						else
							_SetBeamState(E_BEAM_STATES.FOCUS);

						candidatePos = candidateNormal;
						if (_targetCollider != null)
						{
							if (_keepTarget != null)
							{
								StopCoroutine(_keepTarget);
								_keepTarget = null;
							}
							// A sticky target records collider, point and bounce count, so later
							// misses at the same depth can fall back to it.
							if (target.sticky)
							{
								// Store sticky target
								_stickyTargetCollider = _targetCollider;
								_stickyTargetPos = candidateNormal;
								_stickyTargetBeamDirection = _targetBeamDirection;
								_stickyTargetBounces = i;
							}
						}
						if (i == 0 && _validTargetCollider == _targetCollider)
						{
							_validTraceTarget = true;
						}
					}
					else if (_stickyTargetCollider && _stickyTargetBounces == i)
					{
						if (_keepTarget == null)
							_keepTarget = StartCoroutine(_ClearTarget());
						_SetBeamState(E_BEAM_STATES.FOCUS);
						_targetCollider = _stickyTargetCollider;
						candidatePos = _stickyTargetPos;
						candidateNormal = _stickyTargetPos;
						_validTraceTarget = true;
					}
					else
					{
						Vector3 newCandidatePos = hitInfo.point;
						// On the first segment, the point is capped at the range: a hit at 15 with
						// range 12 is drawn at 12.
						if (i == 0)
							newCandidatePos = ray.GetPoint(Mathf.Min(realDist, markerCol));
						candidatePos = newCandidatePos;
						if (_user != null && _ValidFloor(candidateNormal))
						{
							if (i == 0 && _validTargetCollider == _targetCollider)
							{
								_validTraceTarget = true;
							}
							_SetBeamState(E_BEAM_STATES.FOCUS);
						}
						else
						{
							_targetCollider = null;
							_validTarget = false;
							_SetBeamState(E_BEAM_STATES.IDLE);

							markerDir = ray.GetPoint(length - 1f);

							// A miss that is more than 0.5 short of the range is drawn as a faded
							// incomplete ray. For example, a hit at 5 with range 12 is 7 short, so
							// it is incomplete.
							if (Mathf.Abs(realDist - markerCol) > 0.5)
								_incompleteRay = true;

							_targetPos = hitInfo.point;
							_targetBeamDirection = Vector3.one;
							_targetHighlight.enabled = false;
							_targetFlare.enabled = false;
							_targetBounces = 0;
						}
					}

					// Target valid
					if (_targetCollider != null)
					{
						// Targets reached in spline mode, or after a reflection, are snapped onto
						// the current spline so the target point lies on it.
						if (computedPoint && isTest)
						{
							Vector3 projected = Vector3.zero;
							Vector3 tangent = Vector3.zero;
							Utils.GetLinearSplinePos(currentSpline, candidateNormal, ref projected, ref tangent);
							candidateNormal = projected;
							candidatePos = candidateNormal;
						}

						_targetPos = candidateNormal;
						_targetHighlight.enabled = true;
						_targetFlare.enabled = true;

						_targetFlare.color = _currentColor;
						_targetHighlight.color = _currentColor;
						_targetHighlight.transform.position = _targetPos;

						_targetBeamDirection = ray.direction;
						_targetBounces = i;

						markerDir = _targetPos;
						_sensScale = Mathf.Clamp(traceDist / length, 0.0f, 1.0f);
					}

					_beamPath.Add(candidatePos);
					break;
				}
			}
			else
			{
				if (_stickyTargetCollider != null && _stickyTargetBounces == i)
				{
					// Nothing was hit at the sticky target's depth, so the sticky snapshot is used
					// in full, including its stored beam direction.
					if (_keepTarget == null)
						_keepTarget = StartCoroutine(_ClearTarget());
					_SetBeamState(E_BEAM_STATES.FOCUS);
					_beamPath.Add(_stickyTargetPos);
					_targetCollider = _stickyTargetCollider;
					_targetPos = _stickyTargetPos;
					_targetHighlight.enabled = true;
					_targetFlare.enabled = true;
					_targetFlare.color = _currentColor;
					_targetHighlight.color = _currentColor;
					_targetHighlight.transform.position = _targetPos;
					_targetBeamDirection = _stickyTargetBeamDirection;
					markerDir = _targetPos;
				}
				else
				{
					_SetBeamState(E_BEAM_STATES.IDLE);
					// A clean miss ends the path at the range: markerCol for the first segment, or
					// the sphere distance after a reflection.
					if (i == 0)
						_beamPath.Add(ray.GetPoint(markerCol));
					else
						_beamPath.Add(ray.GetPoint(targetDist));
					markerDir = ray.GetPoint(length - 1f);
					_validTarget = false;
					_targetPos = Vector3.zero;
					_targetBeamDirection = Vector3.one;
					_targetHighlight.enabled = false;
					_targetFlare.enabled = false;
					_targetBounces = 0;
					_sensScale = 0.0f;
				}
				break;
			}
		}

		DesignatorTarget.OnEndIgnore();

		_UpdateBeams();
		if (_detectorCollider && !_detectorCollider.gameObject.activeInHierarchy)
			_detectorCollider.gameObject.SetActive(true);

		// Only the player's selected character is given the target point as its interest target,
		// and loses it on a miss.
		if (_user == GameManager.Instance.PlayerController && _selectedCharacter)
		{
			if (_targetCollider)
			{
				_interestTarget.transform.position = _targetPos;
				_selectedCharacter.InterestTarget = _interestTarget.transform;
			}
			else
				_selectedCharacter.InterestTarget = null;
		}
	}

	/// <summary>
	/// Non-player users accept any collider on the Floor or CharPhysics layer. Players also need
	/// the filter to have kept a reflector or floor-layer collider this trace. _targetCollider must
	/// already be set by the caller.
	/// </summary>
	bool _ValidFloor(Vector3 pos)
	{
		bool isFloor = false;
		if (_targetCollider.gameObject.layer == Utils.c_layer_Floor || _targetCollider.gameObject.layer == Utils.c_layer_CharPhysics)
			isFloor = true;
		if (_user == null || !_user.CompareTag("Player"))
			return isFloor;
		if (isFloor && _validTargetCollider != null)
		{
			if(_validTargetCollider.CompareTag("DesignatorReflect") || _validTargetCollider.gameObject.layer == Utils.c_layer_Floor || _validTargetCollider.gameObject.layer == Utils.c_layer_CharPhysics)
				return true;
		}
		return false;
	}

	/// <summary>
	/// Reports the target point only when the trace marked it valid, as a sticky, floor or accepted
	/// first-segment target, or as any reflected path.
	/// </summary>
	public override bool GetHitTarget(out Vector3 targetPos)
	{
		if (_validTraceTarget)
		{
			targetPos = _targetPos;
			return (true);
		}

		targetPos = Vector3.zero;
		return (false);
	}

	/// <summary>
	/// Tints the first particle system, light and flare found under the marker with selectColor.
	/// </summary>
	void _SetMarkerColor(GameObject go)
	{
		ParticleSystem ps = go.GetComponentInChildren<ParticleSystem>();
		if (ps)
		{
			ps.startColor = selectColor;
		}
		Light l = go.GetComponentInChildren<Light>();
		if (l)
		{
			l.color = selectColor;
		}
		LensFlare lf = go.GetComponentInChildren<LensFlare>();
		if (lf)
		{
			lf.color = selectColor;
		}
	}

	// Update is called once per frame
	private void LateUpdate()
	{
		_segmentDetected = false;
		if (_isActive)
		{
			_TraceBeamActionPlane(transform.forward, _actionPlaneSpline != null);
			_ValidateTarget();

			if (_user && _pickTarget)
			{
				_pickTarget = false;
				// No target, or an invalid one, plays INVALID. A selected NPC or Pet is also
				// marked Denied.
				if (_targetCollider == null || !_validTarget)
				{
					// null target collider
					if (_selectedCharacter && (_selectedCharacter.CompareTag("NPC") || _selectedCharacter.CompareTag("Pet")))
					{
						_SetBeamState(E_BEAM_STATES.INVALID);
						_selectedCharacter.Denied = true;
					}
					else
						_SetBeamState(E_BEAM_STATES.INVALID);
				}
				else if(_currentTarget && _currentTarget.GetType() == typeof(DesignatorTargetEnemy))
				{
					_currentTarget.Select(true);
					_SetBeamState(E_BEAM_STATES.SELECT);
				}
				else if (_currentTarget && _currentTarget.character)
				{
					// Picking another character makes it the selection. An NPC or Pet gets this
					// slot's controller as its master, and the select event fires. Picking the
					// same character again does nothing.
					CommonCharController character = _currentTarget.character;
					if(character != _selectedCharacter)
					{
						if (_selectedCharacter)
						{
							if (_selectedCharacter.CompareTag("NPC") || _selectedCharacter.CompareTag("Pet"))
								_selectedCharacter.SelectionMaster = null;
						}
						_selectedCharacter = character;
						if (_selectedCharacter)
						{
							if (_selectedCharacter.CompareTag("NPC") || _selectedCharacter.CompareTag("Pet"))
							{
								_selectedCharacter.SelectionMaster = currentSlot.controller;
								if(OnSelectHandler != null)
									OnSelectHandler(this, _currentTarget);
							}
						}
						_SetBeamState(E_BEAM_STATES.SELECT);
					}
				}
				else if (_selectedCharacter)
				{
					// With an NPC or Pet selected, an accepted DesignatorTarget hands over its own
					// marker; any other hit creates a waypoint at the target point. If the brain
					// refuses, the character is Denied and a new waypoint is destroyed. If no
					// AIBrain is found, the result is INVALID without Denied.
					if (_selectedCharacter.CompareTag("NPC") || _selectedCharacter.CompareTag("Pet"))
					{
						bool validMarker = false;
						if (_currentTarget && _selectedCharacter.ValidateTarget(_currentTarget))
						{
							AIBrain characterBrain = (_selectedCharacter.GetComponentInChildren<AIBrain>());
							if (characterBrain)
							{
								if (!characterBrain.AddMarker(_currentTarget.marker))
								{
									_selectedCharacter.Denied = true;
								}
								else
								{
									GameObject go = _currentTarget.marker.SetWaypointMarker(markerWaypointPrefab);
									if (go != null)
										_SetMarkerColor(go);
									validMarker = true;
								}
							}
						}
						else
						{
							AIMarker marker = AIMarker.CreateWaypoint(_targetPos, _targetCollider, markerPrefab);
							if (marker != null)
							{
								AIBrain characterBrain = (_selectedCharacter.GetComponentInChildren<AIBrain>());
								if (characterBrain)
								{
									if (!characterBrain.AddMarker(marker))
									{
										_selectedCharacter.Denied = true;
										Destroy(marker.gameObject);
									}
									else
									{
										_SetMarkerColor(marker.gameObject);
										validMarker = true;
									}
								}
							}
						}
						_SetBeamState(validMarker ? E_BEAM_STATES.SELECT : E_BEAM_STATES.INVALID);
					}
				}
			}
		}
	}
}
}
