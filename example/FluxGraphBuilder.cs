// Builds graphs as a loaded scene holds them: an inactive Graph object whose child objects carry
// the nodes, parentGraph and links set as serialized, woken by activating the graph object.
using System;
using System.Collections.Generic;
using Flux;
using UnityEngine;

public static class FluxGraphBuilder
{
	public static Graph NewGraph(bool asyncInit = false, string name = "Graph")
	{
		return NewGraph<Graph>(asyncInit, name);
	}

	public static T NewGraph<T>(bool asyncInit = false, string name = "Graph") where T : Graph
	{
		var go = new GameObject(name);
		go.SetActive(false);
		var g = go.AddComponent<T>();
		g.asyncInit = asyncInit;
		return g;
	}

	public static T Add<T>(Graph g, Action<T> setup = null) where T : Node
	{
		var go = new GameObject(typeof(T).Name);
		go.transform.SetParent(g.transform);
		var n = go.AddComponent<T>();
		n.parentGraph = g;
		setup?.Invoke(n);
		return n;
	}

	// A wire is saved on both of its nodes, each naming its own port first; ports are named by
	// their field names (output, input...), not by their labels.
	public static void Link(Node a, string aPort, Node b, string bPort)
	{
		LinkOneSide(a, aPort, b, bPort);
		LinkOneSide(b, bPort, a, aPort);
	}

	public static void LinkOneSide(Node a, string aPort, Node b, string bPort)
	{
		(a.links ??= new List<NodeLink>()).Add(new NodeLink(aPort, bPort, b.gameObject));
	}

	public static void Activate(Graph g)
	{
		g.gameObject.SetActive(true);
	}
}
