/*
 * Lets a designator pick this object, tracks its focus and selection state, raises events for
 * listeners and fades a rim highlight on its renderers. Focus and Select set flags that turn
 * repeat calls into no-ops until Unfocus, Deselect or Reset clears them, and selecting also clears
 * focus. One MaterialPropertyBlock, applied to every highlight renderer, is ramped up or down by
 * coroutines, and StopAllCoroutines keeps only one fade running. Static lists shared by all
 * targets let chosen targets move to an ignore layer while a given character, or a user-less
 * device, is designating, and be restored afterwards.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace BlackTheFall
{
    public class DesignatorTarget : MonoBehaviour
    {
        public delegate void OnFocusTarget(bool validFocus, Color highlightColor);

        public event OnFocusTarget OnFocusTargetHandler;

        public delegate void OnUnfocusTarget();

        public event OnUnfocusTarget OnUnfocusTargetHandler;

        public delegate void OnSelectTarget(bool validSelect, Color highlightColor);

        public event OnSelectTarget OnSelectTargetHandler;

        public delegate void OnDeselectTarget();

        public event OnDeselectTarget OnDeselectTargetHandler;

        public delegate void OnDenied();

        public event OnDenied OnDeniedHandler;

        public GotoTargetCollider interactionSite;

        public InteractionTrigger interactionTrigger;

        public CommonCharController character;
        /// <summary>
        /// When set, the marker drives selection: marker selected selects this target and marker
        /// deselected deselects it, wired in Awake.
        /// </summary>
        public AIMarker marker;

        public bool hoverSelect = false;

        public List<Renderer> highlightMeshes;
        public bool sticky;

        /// <summary>
        /// Filled by AddMarker; IsMarked is true while at least one entry remains, and removing the
        /// last one deselects the target.
        /// </summary>
        private List<NPCGotoMarker> _markers;

        /// <summary>
        /// Default colours, replaced in Awake by global variables when they exist; the player
        /// colour is used when the player is the designating user, the NPC colour otherwise.
        /// </summary>
        private Color _highlightColorPlayer = Color.white;
        private Color _highlightColorNpc = Color.red;

        /// <summary>
        /// Ceiling for the fade-in, overridden by the InteractionHighlightIntensity global when
        /// present.
        /// </summary>
        private float _maxHighlightValue = 2.0f;

        /// <summary>
        /// Only created when highlightMeshes has entries; while it is null, no highlight fading
        /// happens at all.
        /// </summary>
        private MaterialPropertyBlock _highlightProps;
        /// <summary>
        /// Shared by both fade coroutines, so a fade in or out continues from wherever the previous
        /// one was stopped.
        /// </summary>
        private float _highlightValue;

        private bool _focused;
        private bool _selected;

        /// <summary>
        /// Pairs of target and the character whose designating should skip that target.
        /// </summary>
        private static List<DesignatorTargetIgnore> _designatorIgnoreMap;
        /// <summary>
        /// Targets moved to the ignore layer by the most recent OnBeginIgnore, together with their
        /// previous layers for OnEndIgnore.
        /// </summary>
        private static List<DesignatorLayerRestore> _designatorIgnoredList;

        /// <summary>
        /// Targets to skip when the designator has no user, that is, a device.
        /// </summary>
        private static List<DesignatorTarget> _designatorDeviceIgnoreMap;

        /// <summary>
        /// Records a target's layer before OnBeginIgnore changes it.
        /// </summary>
        private class DesignatorLayerRestore
        {
            public DesignatorTarget target;
            public int layer;

            public DesignatorLayerRestore(DesignatorTarget t, int l)
            {
                target = t;
                layer = l;
            }
        }

        /// <summary>
        /// Links a target to the character that should not be able to designate it.
        /// </summary>
        private class DesignatorTargetIgnore
        {
            public DesignatorTarget target;
            public CommonCharController character;

            public DesignatorTargetIgnore(DesignatorTarget t, CommonCharController c)
            {
                target = t;
                character = c;
            }
        }

        // Use this for initialization
        protected virtual void Awake()
        {
            _focused = false;
            _selected = false;

            // Values are read from the Flux global variable container when it exists; a variable
            // that is missing or of another type leaves the default in place.
            if (Flux.GraphRuntimeManager.Instance.globalContainerComponent != null)
            {
                var varColor = Flux.GraphRuntimeManager.Instance.globalContainerComponent.varContainer.GetVariable("SelectColorPlayer") as Flux.ColorVariableData;
                if (varColor != null)
                {
                    _highlightColorPlayer = (Color)varColor.Value;
                }
                varColor = Flux.GraphRuntimeManager.Instance.globalContainerComponent.varContainer.GetVariable("SelectColorNPC") as Flux.ColorVariableData;
                if (varColor != null)
                {
                    _highlightColorNpc = (Color)varColor.Value;
                }

                var varFloat = Flux.GraphRuntimeManager.Instance.globalContainerComponent.varContainer.GetVariable("InteractionHighlightIntensity") as Flux.FloatVariableData;
                if (varFloat != null)
                {
                    _maxHighlightValue = (float)varFloat.Value;
                }
            }

            if (highlightMeshes.Count != 0)
            {
                for (int i = 0, imax = highlightMeshes.Count; i < imax; i++)
                {
                    for (int j = 0, jmax = highlightMeshes[i].sharedMaterials.Length; j < jmax; j++)
                    {
                        if (highlightMeshes[i].sharedMaterials[j].HasProperty("_RimIntensity"))
                        {
                        }
                    }
                }
                _highlightProps = new MaterialPropertyBlock();
            }

            // Both marker handlers ignore their marker argument and only select or deselect this
            // target.
            if (marker != null)
            {
                marker.OnMarkerSelected += OnMarkerSelected;
                marker.OnMarkerDeselected += OnMarkerDeselected;
            }
        }

        private void OnMarkerSelected(AIMarker marker)
        {
            Select(true);
        }

        private void OnMarkerDeselected(AIMarker marker)
        {
            Deselect();
        }

        // Update is called once per frame
        private void Update()
        {
            // Sets the DesignatorTargets layer again every frame, so any other layer given to this
            // object lasts only until its next Update.
            gameObject.layer = LayerMask.NameToLayer("DesignatorTargets");
        }

        public bool IsMarked()
        {
            if (_markers != null && _markers.Count >= 1)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears both flags without raising events or fading the highlight, so the next Focus or
        /// Select acts again.
        /// </summary>
        public void Reset()
        {
            _focused = false;
            _selected = false;
        }

        protected void _CallFocusTargetHandler(Designator designator, bool validFocus)
        {
            // A null user is not the player, so it gets the NPC colour.
            var user = designator.GetUser();
            Color highlightColor = _highlightColorNpc;

            if (user == GameManager.Instance.PlayerController)
            {
                highlightColor = _highlightColorPlayer;
            }

            // The fade runs only when there is a property block and a user; the focus event is
            // raised either way.
            if (_highlightProps != null && user != null)
            {
                // Set color
                _highlightProps.SetColor("_RimColorNear", highlightColor);
                _highlightProps.SetColor("_RimColorFar", highlightColor);
                // Stopping any running coroutine cancels a fade-out in progress, so the fade-in
                // starts from the current intensity.
                StopAllCoroutines();
                StartCoroutine(_HighlightOn());
            }

            if (OnFocusTargetHandler != null)
            {
                OnFocusTargetHandler(validFocus, highlightColor);
            }
        }

        // Focus() is called every frame while the target is cursor focused in the designator
        public virtual void Focus(Designator designator, bool validFocus)
        {
            // Focus arrives every frame, so this guard fires the handler and the fade only once
            // per focus; a selected target ignores focus entirely.
            if (_focused || _selected)
            {
                return;
            }

            _CallFocusTargetHandler(designator, validFocus);
            _focused = true;
        }

        private void _SetHighlightValue()
        {
            // Clamps at zero because the last step of _HighlightOff can go below it.
            if (_highlightValue < 0.0f)
            {
                _highlightValue = 0.0f;
            }

            _highlightProps.SetFloat("_RimIntensity", _highlightValue);

            for (int i = 0, imax = highlightMeshes.Count; i < imax; i++)
            {
                highlightMeshes[i].SetPropertyBlock(_highlightProps);
            }
        }

        private IEnumerator _HighlightOn()
        {
            // Rises at 7 units per second, so the default maximum of 2.0 takes about 0.29 s; the
            // final step is not clamped and can pass the maximum.
            while (_highlightValue < _maxHighlightValue)
            {
                _highlightValue += Time.deltaTime * 7.0f;
                _SetHighlightValue();
                yield return null;
            }
        }

        private IEnumerator _HighlightOff()
        {
            // Falls at the same 7 per second until it reaches zero.
            while (_highlightValue > 0.0f)
            {
                _highlightValue -= Time.deltaTime * 7.0f;
                _SetHighlightValue();
                yield return null;
            }
        }

        protected void _CallUnfocusTargetHandler(Designator designator)
        {
            // Listeners hear the unfocus even without a user, but the fade-out needs both a user
            // and a property block.
            if (OnUnfocusTargetHandler != null)
            {
                OnUnfocusTargetHandler();
            }
            var user = designator.GetUser();

            if (_highlightProps != null && user != null)
            {
                StopAllCoroutines();
                StartCoroutine(_HighlightOff());
            }
        }

        public virtual void Unfocus(Designator designator)
        {
            // if already selected, don't unfocus this
            if (_selected || !_focused)
            {
                return;
            }
            _CallUnfocusTargetHandler(designator);
            _focused = false;
        }

        public virtual void Select(bool validSelect)
        {
            if (_selected)
            {
                return;
            }

            // Here the colour comes from the character's SelectionMaster, not from a designator
            // user; without a character it is always the NPC colour.
            var highlightColor = _highlightColorNpc;

            if (character != null && character.SelectionMaster == GameManager.Instance.PlayerController)
            {
                highlightColor = _highlightColorPlayer;
            }

            if (OnSelectTargetHandler != null)
            {
                OnSelectTargetHandler(validSelect, highlightColor);
            }

            // Selecting clears focus, so after Deselect the target can be focused again.
            _selected = true;
            _focused = false;
        }

        /// <summary>
        /// Raises the select event without touching _selected, for subclasses that replace Select.
        /// </summary>
        protected void CallSelectedHandler(bool validSelect, Color highlightColor)
        {
            if (OnSelectTargetHandler != null)
            {
                OnSelectTargetHandler(validSelect, highlightColor);
            }
        }

        public virtual void Deselect()
        {
            if (!_selected)
            {
                return;
            }

            if (OnDeselectTargetHandler != null)
            {
                OnDeselectTargetHandler();
            }

            // Unlike unfocus, the deselect fade-out does not need a user.
            if (_highlightProps != null)
            {
                StopAllCoroutines();
                StartCoroutine(_HighlightOff());
            }

            _selected = false;
        }

        public void Denied()
        {
            if (OnDeniedHandler != null)
            {
                OnDeniedHandler();
            }
        }

        /// <summary>
        /// Duplicates are kept, so a marker added twice must be removed twice before the target
        /// deselects.
        /// </summary>
        public void AddMarker(NPCGotoMarker marker)
        {
            if (_markers == null)
            {
                _markers = new List<NPCGotoMarker>();
            }
            _markers.Add(marker);
        }

        public void RemoveMarker(NPCGotoMarker marker)
        {
            if (_markers != null)
            {
                _markers.Remove(marker);
                if (_markers.Count == 0)
                {
                    // Deselect does nothing unless the target is currently selected.
                    Deselect();
                }
            }
        }

        /// <summary>
        /// Creates the restore list as well, because OnBeginIgnore and the unregister methods use
        /// it after any registration.
        /// </summary>
        public static void RegisterIgnore(DesignatorTarget target, CommonCharController user)
        {
            if (_designatorIgnoreMap == null)
            {
                _designatorIgnoreMap = new List<DesignatorTargetIgnore>();
            }
            if (_designatorIgnoredList == null)
            {
                _designatorIgnoredList = new List<DesignatorLayerRestore>();
            }
            _designatorIgnoreMap.Add(new DesignatorTargetIgnore(target, user));
        }

        public static void UnregisterIgnore(DesignatorTarget target)
        {
            if (_designatorIgnoreMap == null || _designatorIgnoreMap.Count == 0)
            {
                return;
            }

            // Walks backwards so RemoveAt does not skip the entry that shifts into the freed
            // index; every entry for the target is removed.
            for (int i = _designatorIgnoreMap.Count - 1; i >= 0; i--)
            {
                if (_designatorIgnoreMap[i].target == target)
                {
                    _designatorIgnoreMap.RemoveAt(i);
                }
            }

            // Emptying the restore list means a later OnEndIgnore restores nothing from the
            // previous ignore pass.
            _designatorIgnoredList.Clear();
        }

        public static void RegisterDeviceIgnore(DesignatorTarget target)
        {
            if (_designatorDeviceIgnoreMap == null)
            {
                _designatorDeviceIgnoreMap = new List<DesignatorTarget>();
            }
            if (_designatorIgnoredList == null)
            {
                _designatorIgnoredList = new List<DesignatorLayerRestore>();
            }
            _designatorDeviceIgnoreMap.Add(target);
        }

        public static void UnregisterDeviceIgnore(DesignatorTarget target)
        {
            if (_designatorDeviceIgnoreMap == null || _designatorDeviceIgnoreMap.Count == 0)
            {
                return;
            }

            for (int i = _designatorDeviceIgnoreMap.Count - 1; i >= 0; i--)
            {
                if (_designatorDeviceIgnoreMap[i] == target)
                {
                    _designatorDeviceIgnoreMap.RemoveAt(i);
                }
            }

            _designatorIgnoredList.Clear();
        }

        /// <summary>
        /// A non-null user hides only the targets registered for that character; a null user,
        /// meaning a device, hides every device-ignored target. Each hidden target's current layer
        /// is saved before it is changed.
        /// </summary>
        public static void OnBeginIgnore(CommonCharController designatorUser)
        {
            if (designatorUser != null)
            {
                if (_designatorIgnoreMap == null || _designatorIgnoreMap.Count == 0)
                {
                    return;
                }

                // Only the latest pass is remembered, so OnEndIgnore restores just the targets
                // hidden here.
                _designatorIgnoredList.Clear();

                for (int i = 0, imax = _designatorIgnoreMap.Count; i < imax; i++)
                {
                    var targetIgnore = _designatorIgnoreMap[i];
                    if (targetIgnore.character == designatorUser)
                    {
                        _designatorIgnoredList.Add(new DesignatorLayerRestore(targetIgnore.target, targetIgnore.target.gameObject.layer));
                        targetIgnore.target.gameObject.layer = Utils.c_layer_DesignatorIgnore;
                    }
                }
            }
            else
            {
                if (_designatorDeviceIgnoreMap == null || _designatorDeviceIgnoreMap.Count == 0)
                {
                    return;
                }

                _designatorIgnoredList.Clear();

                for (int i = 0, imax = _designatorDeviceIgnoreMap.Count; i < imax; i++)
                {
                    var targetIgnore = _designatorDeviceIgnoreMap[i];
                    _designatorIgnoredList.Add(new DesignatorLayerRestore(targetIgnore, targetIgnore.gameObject.layer));
                    targetIgnore.gameObject.layer = Utils.c_layer_DesignatorIgnore;
                }
            }
        }

        public static void OnEndIgnore()
        {
            if (_designatorIgnoredList == null || _designatorIgnoredList.Count == 0)
            {
                return;
            }

            // Puts each saved target back on its recorded layer; the list is not emptied, so a
            // second call applies the same layers again.
            for (int i = 0, imax = _designatorIgnoredList.Count; i < imax; i++)
            {
                _designatorIgnoredList[i].target.gameObject.layer = _designatorIgnoredList[i].layer;
            }
        }
    }
}
