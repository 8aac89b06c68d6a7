/*
 * A hidden singleton that survives scene loads and holds runtime state shared by flux graphs. That
 * state is named event relays linking sender and receiver graphs, a map from owner objects to
 * reset contexts, per-scene data components, and a queue of nodes to initialize over several
 * frames. Queued nodes pass through three stages in order: first every node configures its ports,
 * then links are set up, then nodes are initialized. Each stage spends about the time quota per
 * frame unless a flush is requested. After the last stage, the receiver graphs of each event adopt
 * a sender's reset context.
 */
using System.Collections;
using System.Collections.Generic;

using System.Reflection;
using System;

using UnityEngine;
using UnityEngine.SceneManagement;

namespace Flux {

/// <summary>
/// One relay exists per event name. The node counters count registrations, while the sets hold
/// distinct graphs, so a graph with two sender nodes adds 2 to senderNodes but appears once in
/// senders.
/// </summary>
public class GraphEventRelay
{
  public int receiverNodes = 0;
  public int senderNodes = 0;
  public HashSet<Graph> senders = new HashSet<Graph> ();
  public HashSet<Graph> receivers = new HashSet<Graph> ();
  public delegate void CallEvent (Graph caller);

  public event CallEvent OnCallEvent;

  /// <summary>
  /// Calls every subscribed handler with the calling graph; does nothing when there are none.
  /// </summary>
  public void Run (Graph caller)
  {
    if (OnCallEvent != null)
      OnCallEvent (caller);
  }
};

public class GraphRuntimeManager : MonoBehaviour {

  // Global Variables
  [HideInInspector]
  public VariableContainerComponent globalContainerComponent;

  // Graph Events - for Event Manager nodes
  Dictionary<string, GraphEventRelay> _events;

  // Associates graph owners with reset contexts
  Dictionary<GameObject, ResetContext> _resetContexts;

  // Scene Data
  Dictionary<Scene, SceneData> _sceneDataMap;

  [HideInInspector] public bool editMode = false;
  
  static GraphRuntimeManager _instance;

  /// <summary>
  /// Array used as a growable list: _asyncListSize is how many nodes are queued, and
  /// _asyncInitIndex is how many have finished the third stage.
  /// </summary>
  private Node[] _asyncInitializationList;
  private int    _asyncListSize;
  private int    _asyncListCapacity;
  private int    _asyncInitIndex;
  private bool   _flushAsyncInit;
  /// <summary>
  /// Seconds of work allowed per frame in each stage, so 0.01 is about 10 ms.
  /// </summary>
  private float  _asyncInitQuota = 0.01f;

  public static GraphRuntimeManager Instance {
    get {
      // Created on first access, on a hidden object that is kept across scene loads.
      if (_instance == null) {
        GameObject go = new GameObject ("GraphRuntimeManager");
        GameObject.DontDestroyOnLoad (go);
        go.hideFlags = HideFlags.HideAndDontSave | HideFlags.HideInHierarchy;
        _instance = go.AddComponent<GraphRuntimeManager> ();
      }
      return _instance;
    }
  }

  public delegate void StartEvent ();
  public event StartEvent StartEventHandler;

  /// <summary>
  /// _asyncInitIndex only advances in the third stage, so this stays true from enqueueing through
  /// the first two stages until every queued node is initialized.
  /// </summary>
  public bool AsyncInitPending { get { return _asyncInitIndex < _asyncListSize; } }
  /// <summary>
  /// Write-only: assigning any value requests a flush, so the remaining stages run without
  /// yielding. The coroutine clears the request when it finishes.
  /// </summary>
  public bool FlushAsyncInit { set { _flushAsyncInit = true; } }
  public float AsyncInitQuota { get { return _asyncInitQuota; } set { _asyncInitQuota = value; } }

  void Awake ()
  {
    _asyncInitIndex = 0;
    _asyncListSize = 0;
    _asyncListCapacity = 1000;
    _asyncInitializationList = new Node[_asyncListCapacity];
    _flushAsyncInit = false;
  }

  void Start ()
  {
    if (StartEventHandler != null)
      StartEventHandler ();
  }

  public void ScanFluxTypes ()
  {
    // Only types in Node's own assembly are scanned.
    Type[] types = System.Reflection.Assembly.GetAssembly (typeof(Node)).GetTypes();
    foreach (var t in types) {
      if (t.IsSubclassOf (typeof(Node)))
        Node.ScanNodeType (t, null);
    }
  }

  void _AssignResetContext ()
  {
    // For each event, the first sender found in set order that has a context supplies it.
    // Receivers that already hold a context keep it, because the ResetContext setter ignores a
    // second assignment.
    if (_events != null) {
      foreach (var evt in _events.Values) {
        ResetContext context = null;
        foreach (var g in evt.senders) {
          if (g.ResetContext != null) {
            context = g.ResetContext;
            break;
          }
        }
        if (context != null) {
          foreach (var g in evt.receivers)
            g.ResetContext = context;
        }
      }
    }
  }
  
  // Scene data that contains components specific to each scene
  public SceneData GetSceneData (Scene scene, bool create = false)
  {
    if (_sceneDataMap == null)
      _sceneDataMap = new Dictionary<Scene, SceneData> ();
    
    SceneData d = null;
    // A missing entry is created only when create is true; otherwise null is returned.
    if (!_sceneDataMap.TryGetValue (scene, out d) && create) {
      var activeScene = SceneManager.GetActiveScene();
      // Temporarily making the requested scene active places the new GameObject in it; the
      // previously active scene is restored afterwards.
      SceneManager.SetActiveScene(scene);
      GameObject go = new GameObject ("FluxSceneData");
      d = go.AddComponent<SceneData> ();
      _sceneDataMap.Add (scene, d);
      SceneManager.SetActiveScene(activeScene);
    }
    return d;
  }

  public void RegisterSceneData (SceneData sceneData)
  {
    if (_sceneDataMap == null)
      _sceneDataMap = new Dictionary<Scene, SceneData> ();
    
    // The first SceneData registered for a scene wins; later ones for the same scene are ignored.
    if (!_sceneDataMap.ContainsKey (sceneData.gameObject.scene)) {
      _sceneDataMap.Add (sceneData.gameObject.scene, sceneData);
    }
  }

  public void UnregisterSceneData (SceneData sceneData)
  {
    if (_sceneDataMap == null)
      return;
    _sceneDataMap.Remove (sceneData.gameObject.scene);
  }

  public GraphEventRelay RegisterEventSender (string eventName, Graph sender)
  {
    GraphEventRelay r = _RegisterEvent (eventName);
    if(r.senders.Contains (sender) == false) {
      r.senders.Add (sender);
    }
    // The counter rises on every call, even when the graph is already in senders.
    r.senderNodes++;
    return r;
  }
  public GraphEventRelay RegisterEventReceiver (string eventName, Graph receiver)
  {
    GraphEventRelay r = _RegisterEvent (eventName);
    if (r.receivers.Contains (receiver) == false)
      r.receivers.Add (receiver);
    r.receiverNodes++;
    return r;
  }

  public void UnregisterEventReceiver (string eventName, Graph receiverGraph)
  {
    if (_events == null)
      return;
    GraphEventRelay relay = null; 
    if (_events.TryGetValue (eventName, out relay)) {
      // Only the counter drops; the graph stays in receivers. When both counters reach zero the
      // relay is removed, so a later registration creates a new relay, and callers still holding
      // the old one keep a detached object.
      relay.receiverNodes--;
      if (relay.receiverNodes == 0 && relay.senderNodes == 0) {
        _events.Remove (eventName);
      }
    }
  }

  public void UnregisterEventSender (string eventName, Graph senderGraph)
  {
    if (_events == null)
      return;
    GraphEventRelay relay = null; 
    if (_events.TryGetValue (eventName, out relay)) {
      relay.senderNodes--;
      if (relay.receiverNodes == 0 && relay.senderNodes == 0) {
        _events.Remove (eventName);
      }
    }
  }

  /// <summary>
  /// Returns false and keeps the existing context when the owner is already registered.
  /// </summary>
  public bool RegisterResetContextOwner (ResetContext context, GameObject owner)
  {
    if (_resetContexts == null)
      _resetContexts = new Dictionary<GameObject, ResetContext> ();
    if (_resetContexts.ContainsKey (owner))
      return false;

    _resetContexts.Add (owner, context);
    return true;
  }

  public bool UnregisterResetContextOwner (GameObject owner)
  {
    // Reports success when no map exists yet, since nothing can be registered.
    if (_resetContexts == null)
      return true;
    if (!_resetContexts.ContainsKey (owner))
      return false;
    _resetContexts.Remove (owner);
    return true;
  }

  public ResetContext GetResetContext (GameObject owner)
  {
    if (_resetContexts == null)
      return null;
    ResetContext context = null;
    if (_resetContexts.TryGetValue (owner, out context))
      return context;
    return null;
  }

  private GraphEventRelay _RegisterEvent (string eventName)
  {
    if (_events == null)
      _events = new Dictionary<string, GraphEventRelay> ();
    
    GraphEventRelay eventRelay = null;
    if (!_events.TryGetValue (eventName, out eventRelay)) {
      eventRelay = new GraphEventRelay ();
      _events.Add (eventName, eventRelay);
    }
    return eventRelay;
  }

  public void EnqueueAsyncNodeInitialization (Node node)
  {
    // Grows by 500 slots whenever full: 1000, then 1500, then 2000.
    if (_asyncListSize == _asyncListCapacity) {
      _asyncListCapacity += 500;
      Array.Resize<Node> (ref _asyncInitializationList, _asyncListCapacity);
    }
    _asyncInitializationList[_asyncListSize++] = node;
  }

  /// <summary>
  /// Empties the queue without shrinking the array; old entries stay until they are overwritten.
  /// </summary>
  public void ResetAsyncInitialization ()
  {
    _asyncInitIndex = 0;
    _asyncListSize = 0;
  }

  public void RunAsyncInitializaton ()
  {
    // With an empty queue no coroutine starts, so no context assignment happens and a pending
    // flush request stays set.
    if (_asyncListSize == 0)
      return;
    StartCoroutine (_AsyncNodeInit ());
  }

  IEnumerator _AsyncNodeInit ()
  {
    // first pass: allocate ports
    int nodeIndex = 0;
    while (nodeIndex < _asyncListSize) {
      var timeQuota = _flushAsyncInit ? float.MaxValue : _asyncInitQuota;
      var startT = Time.realtimeSinceStartup;
      // With a positive quota, at least one node is processed per frame, since the inner loop
      // checks the quota only after the first node.
      while (nodeIndex < _asyncListSize && timeQuota > 0) {
        _asyncInitializationList [nodeIndex++].ConfigurePorts ();
        timeQuota -= Time.realtimeSinceStartup - startT;
      }
      if (!_flushAsyncInit)
        yield return null;
    }

    // second pass: setup links
    nodeIndex = 0;
    // This stage starts only after the first has run over every queued node, so all ports exist
    // before any link is made.
    while (nodeIndex < _asyncListSize) {
      var timeQuota = _flushAsyncInit ? float.MaxValue : _asyncInitQuota;
      var startT = Time.realtimeSinceStartup;
      while (nodeIndex < _asyncListSize && timeQuota > 0) {
        _asyncInitializationList [nodeIndex++].InitLinks ();
        timeQuota -= Time.realtimeSinceStartup - startT;
      }
      if (!_flushAsyncInit)
        yield return null;
    }

    // third pass: init nodes
    _asyncInitIndex = 0;
    while (_asyncInitIndex < _asyncListSize) {
      var timeQuota = _flushAsyncInit ? float.MaxValue : _asyncInitQuota;
      var startT = Time.realtimeSinceStartup;
      while (_asyncInitIndex < _asyncListSize && timeQuota > 0) {
        // Each node is enabled just before it is initialized.
        _asyncInitializationList [_asyncInitIndex].enabled = true;
        _asyncInitializationList [_asyncInitIndex++].InitializeNode ();
        timeQuota -= Time.realtimeSinceStartup - startT;
      }
      if (!_flushAsyncInit)
        yield return null;
    }

    // Every queued sender and receiver has registered: receivers join their senders' reset context.
    _AssignResetContext ();

    // A flush request lasts for one run only.
    _flushAsyncInit = false;
  }
}
}
