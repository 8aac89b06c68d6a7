/*
 * Streams one zone/scene pair from asset bundles: an optional static scene with an "_st" suffix
 * first, then the gameplay scene. Activation happens either at once or later, when ActivateScene
 * is set or FlushStreaming is called. A static flag and a current-loader reference track the
 * stream in progress until OnSceneCompleted clears them. Drop unloads both scenes and destroys the
 * loader, while OnDestroy without Drop releases the bundles directly. Priority maps load priority
 * onto Unity's background loading thread priority.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.SceneManagement;

namespace BlackTheFall
{
public class SceneLoader : MonoBehaviour
{
  [HideInInspector]
  public int          zoneID;
  [HideInInspector]
  public int          sceneID;
 
  WWW                 _bundleRequest;
  AssetBundle         _assetBundle;

  string              _sceneName;
  string              _staticSceneName;
  
  public bool         sceneHasStarted;

  SceneLoadPriority   _priority = SceneLoadPriority.CRITICAL;
  bool                _activateScene = true;

  public bool        autoLoadPrevious;

  public delegate void OnSceneLoaded(SceneManager sceneManager);
  public event OnSceneLoaded SceneLoadedHandler;
  
  public SceneLoadPriority Priority
  {
    get { return _priority;}
    set 
    { 
      _priority = value;
      // The initial CRITICAL value is assigned directly to the field, so the global setting only
      // changes once this property is set.
      switch( _priority)
      {			  
        case SceneLoadPriority.NORMAL:
          Application.backgroundLoadingPriority = ThreadPriority.Low;                 
          break;
          
        case SceneLoadPriority.CRITICAL:
          Application.backgroundLoadingPriority = ThreadPriority.High;
          break;
      }
    }
  }
  
  public bool ActivateScene
  {
    get { return _activateScene;}
    set 
    {     
     if (value != _activateScene)
     {
      _activateScene = value;
      
      // Outside a stream the flag is only stored for the next Run, and turning it off mid-stream
      // has no immediate effect.
      if (!isStreaming)
        return;
      
      if (_activateScene)
      {
        // Activate the scenes for all sync'd loaders
        StartCoroutine(_ActivateScenes());
      }      
     }
    }
  }

  public void Run()
  {
    // Both IDs must be non-zero. Zone 3, scene 12 gives "z3s12" and, with static scenes,
    // "z3s12_st".
    if (zoneID != 0 && sceneID != 0)
    {
      _sceneName = "z" + zoneID.ToString() + "s" + sceneID.ToString();

      if (AssetManager.Instance.useStaticScenes)
        _staticSceneName = _sceneName + "_st";

      StartCoroutine(_Stream());
    }
  }

  public void Drop()
  {
    StartCoroutine(UnloadScene());
  }

  IEnumerator UnloadScene()
  {
    yield return StartCoroutine(AssetManager.UnloadLevelAsync(_sceneName, _sceneName, !AssetManager.Instance.useStaticScenes));

    if (AssetManager.Instance.useStaticScenes)
    {
      yield return StartCoroutine(AssetManager.UnloadLevelAsync(_staticSceneName, _staticSceneName, true));
    }

    // Tells OnDestroy to skip its own bundle unloading.
    _dropped = true;
    Destroy(gameObject);
  }

  public void OnSceneCompleted(SceneManager sceneManager)
  {
    if (SceneLoadedHandler != null)
      SceneLoadedHandler(sceneManager);

    // This also ends the stream, so FlushStreaming does nothing until another Run starts.
    Application.backgroundLoadingPriority = ThreadPriority.Low;
    isStreaming = false;
    _currentLoader = null;    

    _staticSceneRequest = null;
    _gameplaySceneRequest = null;
  }

  // -------------------------------------------------------------------------
 public static bool isStreaming = false;
  /// <summary>
  /// Forces the running stream to finish quickly by raising background priority and letting both
  /// pending scene loads activate.
  /// </summary>
  public static void FlushStreaming()
  {
    if (isStreaming)
    {
      Application.backgroundLoadingPriority = ThreadPriority.High;
      _currentLoader._activateScene = true;

      if (_currentLoader._staticSceneRequest != null)
        _currentLoader._staticSceneRequest.ActivateScene();
      
      if (_currentLoader._gameplaySceneRequest != null)
        _currentLoader._gameplaySceneRequest.ActivateScene();    
    }
  }
 
  IEnumerator _Stream()
  {
    isStreaming = true;
    _currentLoader = this;

    _staticSceneRequest = null;
    _gameplaySceneRequest = null;

    //-----------------------------------
    // Step 1: Load static scene first
    //-----------------------------------
    if (AssetManager.Instance.useStaticScenes)
    {
      _staticSceneRequest = AssetManager.LoadLevelAsync(_staticSceneName, _staticSceneName, true, _activateScene);

      if (_staticSceneRequest == null)
        yield break;

      if (_activateScene)
      {
        // wait for the static scene to load in full
        yield return StartCoroutine(_staticSceneRequest);
      }
      else
      {

        // A deferred async scene load stops at 0.9 progress until activation is allowed, so this
        // waits for that point instead of for completion.
        while(_staticSceneRequest.Progress() < 0.9f)
        {
          yield return null;
        }

        // Wait one more frame to ensure all awake messages have fired
        yield return null;
      }
    }

    //-----------------------------------
    // Step 2: Load gameplay scene
    //-----------------------------------
    _gameplaySceneRequest = AssetManager.LoadLevelAsync(_sceneName, _sceneName, true, _activateScene);

    if (_gameplaySceneRequest == null)
      yield break;

    yield return StartCoroutine(_gameplaySceneRequest);
  }

  
  /// <summary>
  /// Activates the static scene and waits for it to finish before activating the gameplay scene,
  /// keeping the same order as _Stream.
  /// </summary>
  IEnumerator _ActivateScenes()
  {
    if (_staticSceneRequest != null)
    {
      _staticSceneRequest.ActivateScene();

      while (!_staticSceneRequest.IsDone())
      {
        yield return null;
      }
    }

    // Wait one frame to ensure all awake messages have fired
    yield return null;
   
    if (_gameplaySceneRequest != null)
    {
      _gameplaySceneRequest.ActivateScene();
    }
  }
    
  /// <summary>
  /// When the loader is destroyed without Drop, the bundles for both scene names are released here.
  /// </summary>
  private void OnDestroy()
  {
    if (!_dropped)
    {
      AssetManager.UnloadAssetBundle(_sceneName);

      if (AssetManager.Instance != null && AssetManager.Instance.useStaticScenes)
        AssetManager.UnloadAssetBundle(_staticSceneName);
    }
  }

  bool              _dropped;
  static            SceneLoader _currentLoader;
  AssetBundleLoadOperation _staticSceneRequest;
  AssetBundleLoadOperation _gameplaySceneRequest;

}
}
