// Stand-in for the SuperSplines package's Spline and SplineNode: a path through the positions of its
// node transforms, straight between nodes (the shape the game's own Utils.GetLinearSplinePos assumes);
// a parameter 0..1 is the fraction of the arc length, read fresh from the nodes at every call.
using System.Collections.Generic;
using UnityEngine;

public class SplineNode : MonoBehaviour
{
}

public class Spline : MonoBehaviour
{
    public List<SplineNode> splineNodesArray = new List<SplineNode>();

    void Awake()
    {
        if (splineNodesArray == null || splineNodesArray.Count == 0)
            UpdateSpline();
    }

    // Re-reads the nodes: the SplineNodes below the spline's object in hierarchy order, if it has any.
    public void UpdateSpline()
    {
        SplineNode[] nodes = GetComponentsInChildren<SplineNode>(true);
        if (nodes.Length > 0)
            splineNodesArray = new List<SplineNode>(nodes);
    }

    List<Transform> Nodes()
    {
        if (splineNodesArray == null || splineNodesArray.Count == 0)
            UpdateSpline();
        var nodes = new List<Transform>();
        foreach (SplineNode n in splineNodesArray)
            if (n)
                nodes.Add(n.transform);
        if (nodes.Count == 0)
            nodes.Add(transform);
        return nodes;
    }

    List<Vector3> Points()
    {
        return Nodes().ConvertAll(t => t.position);
    }

    static float ArcLength(List<Vector3> p)
    {
        float len = 0f;
        for (int i = 1; i < p.Count; i++)
            len += Vector3.Distance(p[i - 1], p[i]);
        return len;
    }

    public float Length { get { return ArcLength(Points()); } }

    // The segment holding the parameter and the fraction along it.
    static int Locate(List<Vector3> p, float param, out float u)
    {
        u = 0f;
        float d = Mathf.Clamp01(param) * ArcLength(p);
        for (int i = 0; i < p.Count - 1; i++)
        {
            float seg = Vector3.Distance(p[i], p[i + 1]);
            if (d <= seg || i == p.Count - 2)
            {
                u = seg > 0f ? Mathf.Clamp01(d / seg) : 0f;
                return i;
            }
            d -= seg;
        }
        return 0;
    }

    public Vector3 GetPositionOnSpline(float param)
    {
        return GetPositionOnSpline(Points(), param);
    }

    public Vector3 GetTangentToSpline(float param)
    {
        List<Vector3> p = Points();
        float u;
        int i = Locate(p, param, out u);
        // A node lying on the next one gives no direction: the nearest segment that has one does.
        for (int k = i; k < p.Count - 1; k++)
            if ((p[k + 1] - p[k]).sqrMagnitude > 1e-12f)
                return (p[k + 1] - p[k]).normalized;
        for (int k = i - 1; k >= 0; k--)
            if ((p[k + 1] - p[k]).sqrMagnitude > 1e-12f)
                return (p[k + 1] - p[k]).normalized;
        return transform.forward;
    }

    // Forward along the spline, up blended between the nodes' up vectors.
    public Quaternion GetOrientationOnSpline(float param)
    {
        List<Transform> nodes = Nodes();
        float u;
        int i = Locate(nodes.ConvertAll(t => t.position), param, out u);
        Vector3 up = nodes.Count < 2 ? nodes[0].up : Vector3.Lerp(nodes[i].up, nodes[i + 1].up, u).normalized;
        return Quaternion.LookRotation(GetTangentToSpline(param), up);
    }

    public float ConvertNormalizedParameterToDistance(float param)
    {
        return param * Length;
    }

    public float ConvertDistanceToNormalizedParameter(float distance)
    {
        float len = Length;
        return len > 0f ? distance / len : 0f;
    }

    // The parameter in [start, end] of the point nearest to the given one, found exactly segment by
    // segment (iterations and step are the sampling settings of a search that needs none here).
    public float GetClosestPointParam(Vector3 point, int iterations = 5, float start = 0f, float end = 1f, float step = .01f)
    {
        return Closest(seg => { Vector3 d = seg.b - seg.a; float dd = d.sqrMagnitude; return dd > 0f ? Vector3.Dot(point - seg.a, d) / dd : 0f; },
                       pos => (pos - point).sqrMagnitude, start, end);
    }

    // The parameter in [start, end] of the point nearest to the ray's line.
    public float GetClosestPointParamToRay(Ray ray, int iterations = 5, float start = 0f, float end = 1f, float step = .01f)
    {
        Vector3 dir = ray.direction.normalized;
        return Closest(seg =>
        {
            // distance to the line: |dir x (a + u(b-a) - o)|^2, a quadratic in u
            Vector3 p = Vector3.Cross(dir, seg.a - ray.origin), q = Vector3.Cross(dir, seg.b - seg.a);
            float qq = q.sqrMagnitude;
            return qq > 0f ? -Vector3.Dot(p, q) / qq : 0f;
        }, pos => Vector3.Cross(dir, pos - ray.origin).sqrMagnitude, start, end);
    }

    struct Segment { public Vector3 a, b; }

    float Closest(System.Func<Segment, float> bestU, System.Func<Vector3, float> dist, float start, float end)
    {
        List<Vector3> p = Points();
        float len = ArcLength(p);
        start = Mathf.Clamp01(start);
        end = Mathf.Clamp01(end);
        if (end < start)
            end = start;
        if (p.Count < 2 || len <= 0f)
            return start;
        float bestParam = start, bestDist = float.MaxValue, at = 0f;
        for (int i = 0; i < p.Count - 1; i++)
        {
            float seg = Vector3.Distance(p[i], p[i + 1]);
            float u = seg > 0f ? Mathf.Clamp01(bestU(new Segment { a = p[i], b = p[i + 1] })) : 0f;
            float param = Mathf.Clamp((at + u * seg) / len, start, end);
            float d = dist(GetPositionOnSpline(p, param));
            if (d < bestDist)
            {
                bestDist = d;
                bestParam = param;
            }
            at += seg;
        }
        return bestParam;
    }

    static Vector3 GetPositionOnSpline(List<Vector3> p, float param)
    {
        float u;
        int i = Locate(p, param, out u);
        return p.Count < 2 ? p[0] : Vector3.Lerp(p[i], p[i + 1], u);
    }
}
