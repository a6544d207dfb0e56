// Stand-in for Unity's Camera: nothing is rendered; the lens settings are held, and the projection
// between world, viewport and screen is a real perspective one on the screen (or target texture).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;
        public static CameraCallback onPostRender;

        public float fieldOfView { get; set; } = 60f;

        public float nearClipPlane { get; set; } = 0.3f;

        public float farClipPlane { get; set; } = 1000f;

        public int cullingMask { get; set; } = -1;

        public float depth { get; set; }

        public RenderTexture targetTexture { get; set; }

        public bool useOcclusionCulling { get; set; } = true;

        // The shader the camera draws everything with instead (null: each material's own).
        public Shader HostReplacement { get; private set; }
        internal string hostReplacementTag;

        public void SetReplacementShader(Shader shader, string replacementTag)
        {
            HostReplacement = shader;
            hostReplacementTag = replacementTag;
        }

        public void ResetReplacementShader()
        {
            HostReplacement = null;
            hostReplacementTag = null;
        }

        // The first enabled camera on an active object tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera c in HostAll<Camera>())
                {
                    if (c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera")
                    {
                        return c;
                    }
                }
                return null;
            }
        }

        private int pixelWidth
        {
            get { return targetTexture != null ? targetTexture.width : Screen.width; }
        }

        private int pixelHeight
        {
            get { return targetTexture != null ? targetTexture.height : Screen.height; }
        }

        private float aspect
        {
            get { return pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f; }
        }

        // Copies the lens settings and the pose of another camera.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView;
            nearClipPlane = other.nearClipPlane;
            farClipPlane = other.farClipPlane;
            cullingMask = other.cullingMask;
            depth = other.depth;
            targetTexture = other.targetTexture;
            useOcclusionCulling = other.useOcclusionCulling;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

        // Pixels from the bottom-left corner; z is the distance in front of the camera.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        private Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 q = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float x = q.x / (q.z * t * aspect);
            float y = q.y / (q.z * t);
            return new Vector3(0.5f + 0.5f * x, 0.5f + 0.5f * y, q.z);
        }

        // A ray from the near plane through the viewport point (0..1 across the view).
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            Vector3 local = new Vector3((pos.x * 2f - 1f) * t * aspect, (pos.y * 2f - 1f) * t, 1f);
            Vector3 dir = transform.rotation * local;
            Vector3 origin = transform.position + dir * nearClipPlane;
            return new Ray(origin, dir.normalized);
        }

        // The fog density this camera's last render drew with (read between its callbacks).
        public float HostFogDrawn { get; private set; }

        // One render of this camera: the engine's callbacks around culling and drawing (a throwing
        // callback is reported and the others still run).
        private void HostRender()
        {
            HostInvoke(onPreCull);
            HostFogDrawn = RenderSettings.fogDensity;
            HostInvoke(onPostRender);
        }

        private void HostInvoke(CameraCallback callback)
        {
            if (callback == null)
            {
                return;
            }
            foreach (CameraCallback one in callback.GetInvocationList())
            {
                try
                {
                    one(this);
                }
                catch (System.Exception e)
                {
                    HostLoop.HostReport(e);
                }
            }
        }

        // For the frame loop (after LateUpdate, before OnGUI): renders every enabled camera on an active object, lowest depth first.
        internal static void HostRenderAll()
        {
            List<Camera> list = HostAll<Camera>();
            list.RemoveAll(c => !c.enabled || !c.gameObject.activeInHierarchy);
            list.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (Camera c in list)
            {
                c.HostRender();
            }
        }
    }
}
