// Stand-in for the engine's Component, Behaviour and MonoBehaviour: lifecycle messages by reflection,
// coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        GameObject _gameObject;
        internal bool awoken;
        internal bool started;

        internal void Attach(GameObject go)
        {
            _gameObject = go;
            Runtime.RegisterComponent(this);
        }

        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject != null ? _gameObject.transform : null; } }

        public override string name
        {
            get { return _gameObject != null ? _gameObject.name : base.name; }
            set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
        }

        public string tag
        {
            get { return _gameObject.tag; }
            set { _gameObject.tag = value; }
        }

        public bool CompareTag(string tag) { return _gameObject.CompareTag(tag); }

        public T GetComponent<T>() { return _gameObject.GetComponent<T>(); }
        public Component GetComponent(string type) { return _gameObject.GetComponent(type); }
        public T[] GetComponents<T>() { return _gameObject.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return _gameObject.GetComponentInChildren<T>(); }
        public T[] GetComponentsInChildren<T>() { return _gameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _gameObject.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { _gameObject.GetComponentsInChildren(includeInactive, results); }
        public T GetComponentInParent<T>() { return _gameObject.GetComponentInParent<T>(); }

        internal virtual bool IsEnabledSelf { get { return true; } }

        // The object became active in the hierarchy (or this component was added to an active object).
        internal virtual void OnBecameActive()
        {
            if (!awoken)
            {
                awoken = true;
                Messages.Send(this, "Awake");
                if (destroyed || !gameObject.activeInHierarchy)
                    return;
            }
            if (IsEnabledSelf)
                Messages.Send(this, "OnEnable");
        }

        internal virtual void OnBecameInactive()
        {
            if (awoken && IsEnabledSelf)
                Messages.Send(this, "OnDisable");
        }

        internal virtual void DestroyComponent(bool detach)
        {
            if (destroyed)
                return;
            if (detach && gameObject.activeInHierarchy)
                OnBecameInactive();
            if (awoken)
                Messages.Send(this, "OnDestroy");
            destroyed = true;
            Runtime.UnregisterComponent(this);
            if (detach)
                gameObject.RemoveComponent(this);
        }

        internal override void DestroyNow()
        {
            // Destroying a Transform here destroys its whole game object; Unity instead refuses
            // and logs an error, leaving both in place.
            if (this is Transform)
            {
                gameObject.DestroyNow();
                return;
            }
            DestroyComponent(true);
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                if (destroyed || gameObject == null || !gameObject.activeInHierarchy)
                    return;
                if (!awoken)
                {
                    if (value)
                        OnBecameActive();
                    return;
                }
                Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled { get { return _enabled && gameObject != null && gameObject.activeInHierarchy && !destroyed; } }

        internal override bool IsEnabledSelf { get { return _enabled; } }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; }

        // coroutines
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
                throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutines.Start(this, routine, null);
        }

        public Coroutine StartCoroutine(string methodName)
        {
            return StartCoroutine(methodName, null);
        }

        public Coroutine StartCoroutine(string methodName, object value)
        {
            object r = Messages.Call(this, methodName, value);
            IEnumerator e = r as IEnumerator;
            if (e == null)
                return null;
            // Unlike Unity, which logs an error when the object is inactive, this overload returns
            // null without any message.
            if (!gameObject.activeInHierarchy)
                return null;
            return Coroutines.Start(this, e, methodName);
        }

        public void StopCoroutine(IEnumerator routine)
        {
            Coroutines.Stop(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Coroutines.Stop(this, routine);
        }

        public void StopCoroutine(string methodName)
        {
            Coroutines.StopByName(this, methodName);
        }

        public void StopAllCoroutines()
        {
            Coroutines.StopAll(this);
        }

        // invoke
        public void Invoke(string methodName, float time)
        {
            Runtime.AddInvoke(this, methodName, time, -1f);
        }

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Runtime.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke()
        {
            Runtime.CancelInvoke(this, null);
        }

        public void CancelInvoke(string methodName)
        {
            Runtime.CancelInvoke(this, methodName);
        }

        internal override void OnBecameInactive()
        {
            base.OnBecameInactive();
            if (!gameObject.activeInHierarchy || !gameObject.activeSelf)
                Coroutines.StopAll(this);
        }

        internal override void DestroyComponent(bool detach)
        {
            Coroutines.StopAll(this);
            Runtime.CancelInvoke(this, null);
            base.DestroyComponent(detach);
        }
    }
}
