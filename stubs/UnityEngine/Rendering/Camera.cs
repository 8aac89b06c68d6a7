// Stand-in for the engine's Camera: keeps what is set and does the real projection math from its field
// of view, aspect, clip planes, transform and the screen size; nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        float _fieldOfView = 60f;
        float _near = 0.3f, _far = 1000f;
        float _aspect = -1f;
        Matrix4x4? _projection;
        Matrix4x4? _worldToCamera;
        Rect _rect = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get { return _fieldOfView; } set { _fieldOfView = value; } }
        public float nearClipPlane { get { return _near; } set { _near = value; } }
        public float farClipPlane { get { return _far; } set { _far = value; } }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool hdr { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool layerCullSpherical { get; set; }
        /// <summary>
        /// Every read returns this same array, so writing into its elements changes the stored
        /// distances. Unity's getter returns a copy, and new distances take effect there only when
        /// a whole array is assigned back.
        /// </summary>
        public float[] layerCullDistances { get; set; } = new float[32];

        public Rect rect { get { return _rect; } set { _rect = value; } }

        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(_rect.x * w, _rect.y * h, _rect.width * w, _rect.height * h);
            }
            set
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                _rect = new Rect(value.x / w, value.y / h, value.width / w, value.height / h);
            }
        }

        public int pixelWidth { get { return (int)pixelRect.width; } }
        public int pixelHeight { get { return (int)pixelRect.height; } }

        public float aspect
        {
            get
            {
                if (_aspect > 0f)
                    return _aspect;
                Rect r = pixelRect;
                return r.height > 0f ? r.width / r.height : 1f;
            }
            set { _aspect = value; }
        }

        public Matrix4x4 projectionMatrix
        {
            get
            {
                if (_projection.HasValue)
                    return _projection.Value;
                if (!orthographic)
                    return Matrix4x4.Perspective(_fieldOfView, aspect, _near, _far);
                return Ortho(orthographicSize * aspect, orthographicSize, _near, _far);
            }
            set { _projection = value; }
        }

        static Matrix4x4 Ortho(float hw, float hh, float n, float f)
        {
            Matrix4x4 m = Matrix4x4.identity;
            m.m00 = 1f / hw;
            m.m11 = 1f / hh;
            m.m22 = -2f / (f - n);
            m.m23 = -(f + n) / (f - n);
            return m;
        }

        public void ResetProjectionMatrix() { _projection = null; }

        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (_worldToCamera.HasValue)
                    return _worldToCamera.Value;
                Matrix4x4 flip = Matrix4x4.identity;
                flip.m22 = -1f;
                return flip * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            }
            set { _worldToCamera = value; }
        }

        public Matrix4x4 cameraToWorldMatrix { get { return worldToCameraMatrix.inverse; } }

        // world <-> viewport: viewport x,y in 0..1, z the distance in front of the camera
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 c = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(c.x, c.y, c.z, 1f);
            float w = clip.w != 0f ? clip.w : 1f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -c.z);
        }

        // the camera-space points of the near and far planes under a viewport point
        void ViewportLine(Vector3 v, out Vector3 near, out Vector3 far)
        {
            Matrix4x4 inv = projectionMatrix.inverse;
            float x = v.x * 2f - 1f, y = v.y * 2f - 1f;
            near = inv.MultiplyPoint(new Vector3(x, y, -1f));
            far = inv.MultiplyPoint(new Vector3(x, y, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            return ViewportToScreenPoint(WorldToViewportPoint(position));
        }

        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }

        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }

        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 near, far;
            ViewportLine(position, out near, out far);
            Matrix4x4 c2w = cameraToWorldMatrix;
            Vector3 a = c2w.MultiplyPoint3x4(near), b = c2w.MultiplyPoint3x4(far);
            return new Ray(a, b - a);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            return ViewportPointToRay(ScreenToViewportPoint(position));
        }

        // command buffers draw nothing here, so nothing keeps them
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { }

        // the enabled cameras of active objects, by depth
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (Object o in Runtime.FindObjects(typeof(Camera), false))
                    if (((Camera)o).enabled)
                        list.Add((Camera)o);
                list.Sort((a, b) => a.depth.CompareTo(b.depth));
                return list.ToArray();
            }
        }

        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                    if (c.CompareTag("MainCamera"))
                        return c;
                return null;
            }
        }

        // the camera being rendered; nothing renders here, so the main camera stands for it
        public static Camera current { get { return main; } }
    }
}
