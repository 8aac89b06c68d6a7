// The host's part of physics: the engine stand-in simulates nothing, so after each frame the host sends the
// trigger messages the engine would. A pair of enabled colliders, one a trigger, at least one moving with a
// rigidbody and not both on the same one, gets OnTriggerEnter when their world bounds meet and
// OnTriggerExit when they part.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public static class Contacts
{
	static HashSet<(Collider, Collider)> s_touching = new HashSet<(Collider, Collider)>();

	// Steps frames, sending the trigger messages after each.
	public static void Step(int frames = 1)
	{
		for (int i = 0; i < frames; i++)
		{
			Host.Step(1);
			Update();
		}
	}

	static void Update()
	{
		var colliders = new List<Collider>();
		foreach (Collider c in Object.FindObjectsOfType<Collider>())
			if (c.enabled)
				colliders.Add(c);
		var now = new HashSet<(Collider, Collider)>();
		for (int i = 0; i < colliders.Count; i++)
			for (int j = i + 1; j < colliders.Count; j++)
			{
				Collider a = colliders[i], b = colliders[j];
				Rigidbody ra = a.attachedRigidbody, rb = b.attachedRigidbody;
				if ((a.isTrigger || b.isTrigger) && (ra || rb) && ra != rb && a.bounds.Intersects(b.bounds))
					now.Add((a, b));
			}
		foreach (var p in now)
			if (!s_touching.Contains(p))
				Send(p, "OnTriggerEnter");
		foreach (var p in s_touching)
			if (!now.Contains(p))
				Send(p, "OnTriggerExit");
		s_touching = now;
	}

	static void Send((Collider a, Collider b) p, string message)
	{
		if (p.a && p.b)
		{
			Host.Send(p.a.gameObject, message, p.b);
			if (p.a && p.b)
				Host.Send(p.b.gameObject, message, p.a);
		}
	}
}
