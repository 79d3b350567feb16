// Stand-in for Unity's Camera and GeometryUtility: settings held, real projection and frustum on a 1920x1080 screen.
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    public sealed class Camera : Behaviour
    {
        float? aspectOverride;

        Camera() { }

        // The first enabled camera tagged MainCamera on an active object.
        public static Camera main
        {
            get
            {
                foreach (var o in Engine.EnumerateObjects(typeof(Camera), false))
                {
                    var c = (Camera)o;
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        // Width over height of what the camera draws into, unless the game set its own.
        public float aspect
        {
            get => aspectOverride ?? (float)pixelWidth / pixelHeight;
            set => aspectOverride = value;
        }

        // Drawing is the renderer's part; the stand-in has none.
        public void Render() { }

        // Camera space: x right, y up, z the distance along the camera's forward.
        Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        // Half the view's height and width at one unit in front (perspective) or in world units (orthographic).
        float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float HalfWidth => HalfHeight * aspect;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var c = ToCamera(position);
            float div = orthographic ? 1f : c.z;
            if (Mathf.Abs(div) < 1e-6f) div = div < 0f ? -1e-6f : 1e-6f;
            float nx = c.x / (div * HalfWidth), ny = c.y / (div * HalfHeight);
            return new Vector3((nx + 1f) * 0.5f, (ny + 1f) * 0.5f, c.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        // z is the distance in front of the camera, in world units.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            float scale = orthographic ? 1f : position.z;
            return ToWorld(new Vector3(nx * HalfWidth * scale, ny * HalfHeight * scale, position.z));
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z));

        // From the near plane through the point: diverging from the eye in perspective, parallel to forward in orthographic.
        public Ray ViewportPointToRay(Vector3 position)
        {
            var origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            var direction = orthographic ? transform.forward : origin - transform.position;
            return new Ray(origin, direction);
        }

        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));

        // The six planes (left, right, bottom, top, near, far) with normals pointing into the view.
        internal void FrustumPlanes(Plane[] planes)
        {
            var q = transform.rotation;
            var p = transform.position;
            float w = HalfWidth, h = HalfHeight;
            if (orthographic)
            {
                planes[0] = new Plane(q * Vector3.right, ToWorld(new Vector3(-w, 0f, 0f)));
                planes[1] = new Plane(q * Vector3.left, ToWorld(new Vector3(w, 0f, 0f)));
                planes[2] = new Plane(q * Vector3.up, ToWorld(new Vector3(0f, -h, 0f)));
                planes[3] = new Plane(q * Vector3.down, ToWorld(new Vector3(0f, h, 0f)));
            }
            else
            {
                planes[0] = new Plane(q * new Vector3(1f, 0f, w), p);
                planes[1] = new Plane(q * new Vector3(-1f, 0f, w), p);
                planes[2] = new Plane(q * new Vector3(0f, 1f, h), p);
                planes[3] = new Plane(q * new Vector3(0f, -1f, h), p);
            }
            planes[4] = new Plane(q * Vector3.forward, ToWorld(new Vector3(0f, 0f, nearClipPlane)));
            planes[5] = new Plane(q * Vector3.back, ToWorld(new Vector3(0f, 0f, farClipPlane)));
        }
    }

    public static class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            if (planes == null || planes.Length != 6) throw new System.ArgumentException("Planes array must be of length 6.", nameof(planes));
            camera.FrustumPlanes(planes);
        }

        // Outside only when the box lies wholly behind one of the planes.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            var c = bounds.center;
            var e = bounds.extents;
            foreach (var plane in planes)
            {
                var n = plane.normal;
                float reach = Mathf.Abs(n.x) * e.x + Mathf.Abs(n.y) * e.y + Mathf.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) + reach < 0f) return false;
            }
            return true;
        }
    }
}
