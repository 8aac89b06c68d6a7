/*
 * Builds a flat strip mesh, in edit mode as well as play, that follows a Spline between two
 * percentages of its parameter range. Samples are taken about step apart. At each sample, two edge
 * points are set sideways from the spline and dropped onto the ground by a downward raycast. Each
 * pair joins the previous one with two triangles. All instances share one emissive material
 * created on first Awake. UpdateMesh rebuilds from scratch and can be called again after settings
 * change.
 */
using UnityEngine;
using System.Collections.Generic;

namespace BlackTheFall
{

[ExecuteInEditMode]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SplineRangeMesh : MonoBehaviour 
{
    [MinMaxRange(0.0f, 100f)] 
    public RangedFloat      splineRange = new RangedFloat(0f, 100f);
    [Range(0.5f, 100f)] public float step = 4;
    public Spline           sourceSpline = null;
    [Range(1.0f, 100f)] public float width = 6f;
    [Range(0f, 100f)] public float centerOffset = 1f;
    public bool             left = true;
    public bool             right = true;
    public bool             flip = false;

    Mesh                    _mesh = null;
    /// <summary>
    /// Static, so it is created once and shared by every instance.
    /// </summary>
    static Material         _material = null;

    void Awake() {
        if (_mesh == null) {
            _mesh = new Mesh();
            _mesh.name = "SplineRangeMesh";
            GetComponent<MeshFilter>().sharedMesh = _mesh;
        }
        if (_material == null) {
            Shader shader = Shader.Find("Standard");
            _material = new Material(shader);
            _material.EnableKeyword("_EMISSION");
            _material.SetColor("_Color", Color.black);
            _material.SetColor( "_EmissionColor", new Color(1f, 0.4f, 0.2f));
        }
        GetComponent<MeshRenderer>().sharedMaterial = _material;

        UpdateMesh();
    }

    public void UpdateMesh() {
        // Cleared first, so the mesh stays empty when there is no spline or both sides are off.
        _mesh.Clear();
        if (sourceSpline != null) {
            if (left || right) {
                List<Vector3> verts = new List<Vector3>();
                List<int> tris = new List<int>();
                int terrainMask = (1 << LayerMask.NameToLayer("Default")) | (1 << LayerMask.NameToLayer("Props")) | (1 << LayerMask.NameToLayer("Floor"));

                sourceSpline.UpdateSpline();

                int meshStep = -1;

                // Parameter increment for about step units of spline length. Length 200 and step 4
                // give 0.02, so a 0 to 100 range samples t = 0, 0.02, ... up to about 0.98:
                // roughly 50 pairs and 49 quads.
                float euclidStep = (1f / sourceSpline.Length) * step;
                float t = splineRange.minValue / 100f;
                while (t < splineRange.maxValue / 100f) {
                    Vector3 pos = sourceSpline.GetPositionOnSpline(t);
                    Vector3 localRight = Vector3.Cross (sourceSpline.GetOrientationOnSpline(t) * Vector3.forward, Vector3.up);
                    // An enabled side reaches width; a disabled side stops at centerOffset with
                    // the same sign. With width 6, centerOffset 1 and only right on, the edges lie
                    // at pos - localRight * 6 and pos + localRight * 1.
                    float rightOffset = (right ? width : centerOffset);
                    Vector3 trialPos = pos - localRight * rightOffset;
                    RaycastHit hit;
                    // Casts down up to 100 units against Default, Props and Floor; on a miss the
                    // point keeps the spline height. The point is then lifted 0.1 and converted to
                    // local space, since the mesh is in object space.
                    if (Physics.Raycast (trialPos, -Vector3.up, out hit, 100f, terrainMask))
                        trialPos = hit.point;
                    verts.Add (transform.InverseTransformPoint(trialPos + Vector3.up * 0.1f));

                    float leftOffset = (left ? width : centerOffset);
                    trialPos = pos + localRight * leftOffset;
                    if (Physics.Raycast (trialPos, -Vector3.up, out hit, 100f, terrainMask))
                        trialPos = hit.point;
                    verts.Add (transform.InverseTransformPoint(trialPos + Vector3.up * 0.1f));

                    // The first pair adds no triangles; each later pair k+1 joins pair k through
                    // vertices 2k to 2k+3. flip reverses the winding so the strip faces the other
                    // way.
                    if (meshStep != -1) {
                        if (flip) {
                            tris.Add (meshStep * 2 + 0);
                            tris.Add (meshStep * 2 + 2);
                            tris.Add (meshStep * 2 + 1);
                            tris.Add (meshStep * 2 + 2);
                            tris.Add (meshStep * 2 + 3);
                            tris.Add (meshStep * 2 + 1);
                        } else {
                            tris.Add (meshStep * 2 + 0);
                            tris.Add (meshStep * 2 + 1);
                            tris.Add (meshStep * 2 + 2);
                            tris.Add (meshStep * 2 + 2);
                            tris.Add (meshStep * 2 + 1);
                            tris.Add (meshStep * 2 + 3);
                        }
                    }
                    meshStep ++;

                    t+= euclidStep;
                }

                _mesh.vertices = verts.ToArray();
                _mesh.triangles = tris.ToArray();
                _mesh.RecalculateBounds();
                _mesh.RecalculateNormals();
            }
        }
    }

}

}
