// Stand-in for the engine's meshes and renderers (Mesh, MeshFilter, Renderer and its kinds): they keep what
// is set; a renderer's bounds are its mesh bounds carried into the world by its transform.
using System;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0];
        int[] _triangles = new int[0];
        Bounds _bounds;

        public Vector3[] vertices { get { return (Vector3[])_vertices.Clone(); } set { _vertices = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get { return (int[])_triangles.Clone(); } set { _triangles = (int[])value.Clone(); } }
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Bounds bounds { get { return _bounds; } set { _bounds = value; } }

        public void Clear(bool keepVertexLayout = true)
        {
            _vertices = new Vector3[0];
            _triangles = new int[0];
            normals = new Vector3[0];
            _bounds = new Bounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                _bounds = new Bounds();
                return;
            }
            Bounds b = new Bounds(_vertices[0], Vector3.zero);
            foreach (Vector3 v in _vertices)
                b.Encapsulate(v);
            _bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            for (int i = 0; i + 2 < _triangles.Length; i += 3)
            {
                int a = _triangles[i], b = _triangles[i + 1], c = _triangles[i + 2];
                Vector3 f = Vector3.Cross(_vertices[b] - _vertices[a], _vertices[c] - _vertices[a]);
                n[a] += f;
                n[b] += f;
                n[c] += f;
            }
            for (int i = 0; i < n.Length; i++)
                n[i] = n[i].normalized;
            normals = n;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        bool _enabled = true;
        Material[] _shared = new Material[0];
        bool[] _instanced = new bool[0];
        MaterialPropertyBlock _block;

        public bool enabled { get { return _enabled; } set { _enabled = value; } }
        /// <summary>
        /// Renderers that do not override this, such as the particle renderer here, report a
        /// zero-size box at the transform's position, whereas the engine's particle renderer bounds
        /// enclose its particles.
        /// </summary>
        internal virtual Bounds LocalBounds { get { return new Bounds(); } }

        // the world box around the local bounds' corners
        public Bounds bounds
        {
            get
            {
                Bounds lb = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 c = lb.center, e = lb.extents;
                Bounds b = new Bounds(m.MultiplyPoint3x4(c), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
                return b;
            }
        }

        public Material sharedMaterial
        {
            get { return _shared.Length > 0 ? _shared[0] : null; }
            set
            {
                if (_shared.Length == 0)
                    sharedMaterials = new[] { value };
                else
                {
                    _shared[0] = value;
                    _instanced[0] = false;
                }
            }
        }

        public Material[] sharedMaterials
        {
            get { return (Material[])_shared.Clone(); }
            set
            {
                _shared = (Material[])(value ?? new Material[0]).Clone();
                _instanced = new bool[_shared.Length];
            }
        }

        // reading the materials makes this renderer's own copies of the shared ones
        public Material material
        {
            get { return _shared.Length > 0 ? Instance(0) : null; }
            set { sharedMaterial = value; if (_instanced.Length > 0) _instanced[0] = true; }
        }

        public Material[] materials
        {
            get
            {
                for (int i = 0; i < _shared.Length; i++)
                    Instance(i);
                return (Material[])_shared.Clone();
            }
            set
            {
                sharedMaterials = value;
                for (int i = 0; i < _instanced.Length; i++)
                    _instanced[i] = true;
            }
        }

        Material Instance(int i)
        {
            if (!_instanced[i] && _shared[i] != null)
            {
                _shared[i] = new Material(_shared[i]) { name = _shared[i].name + " (Instance)" };
                _instanced[i] = true;
            }
            return _shared[i];
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
                _block = null;
            else
            {
                _block = new MaterialPropertyBlock();
                _block.CopyFrom(properties);
            }
        }

        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (_block != null)
                dest.CopyFrom(_block);
        }
    }

    public class MeshRenderer : Renderer
    {
        internal override Bounds LocalBounds
        {
            get
            {
                MeshFilter f = GetComponent<MeshFilter>();
                return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : new Bounds();
            }
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>
        /// The mesh's own bounds, carried by this transform, are used here; the engine's skinned
        /// renderer instead uses its settable localBounds, placed by the root bone when one is set.
        /// </summary>
        internal override Bounds LocalBounds { get { return sharedMesh != null ? sharedMesh.bounds : new Bounds(); } }
    }

    public class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[2] { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get { return _positions.Length; }
            set { Array.Resize(ref _positions, Math.Max(0, value)); }
        }

        public int numPositions { get { return positionCount; } set { positionCount = value; } }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
        public Vector3 GetPosition(int index) { return _positions[index]; }

        /// <summary>
        /// Only the positions are enclosed, with no room left for startWidth or endWidth, while the
        /// engine's line bounds also cover the drawn width of the line.
        /// </summary>
        internal override Bounds LocalBounds
        {
            get
            {
                if (_positions.Length == 0)
                    return new Bounds();
                Matrix4x4 toLocal = useWorldSpace ? transform.worldToLocalMatrix : Matrix4x4.identity;
                Bounds b = new Bounds(toLocal.MultiplyPoint3x4(_positions[0]), Vector3.zero);
                foreach (Vector3 p in _positions)
                    b.Encapsulate(toLocal.MultiplyPoint3x4(p));
                return b;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
    }
}
