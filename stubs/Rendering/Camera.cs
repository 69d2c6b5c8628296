// Stand-in for UnityEngine.Camera: held settings, and the point conversions of an orthographic camera (viewport, screen, world).

namespace UnityEngine
{
    /// <summary>
    /// Holds camera settings and converts points as an orthographic camera would, even when
    /// orthographic is false. main is looked up again on a new frame or when the cached camera
    /// stops qualifying.
    /// </summary>
    [System.Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public sealed class Camera : Behaviour
    {
        static Camera s_Main;
        static int s_MainFrame = -1;
        float? _aspect;

        // The first enabled camera tagged MainCamera, looked up once a frame.
        public static Camera main
        {
            get
            {
                if (s_MainFrame != Time.frameCount || !(s_Main != null && s_Main.isActiveAndEnabled && s_Main.CompareTag("MainCamera")))
                {
                    s_MainFrame = Time.frameCount;
                    s_Main = null;
                    foreach (var o in s_Live.Values)
                        if (o is Camera c && !c.m_DestroyPending && c.isActiveAndEnabled && c.CompareTag("MainCamera")) { s_Main = c; break; }
                }
                return s_Main;
            }
        }

        public bool orthographic { get; set; } = true;
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public DepthTextureMode depthTextureMode { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        Rect pixelRect => new Rect(rect.x * Screen.width, rect.y * Screen.height, rect.width * Screen.width, rect.height * Screen.height);

        public float aspect
        {
            get => _aspect ?? (pixelRect.height > 0 ? pixelRect.width / pixelRect.height : 1f);
            set => _aspect = value;
        }

        /// <summary>
        /// Both are empty: unlike Unity, nothing is rendered and no replacement shader is applied.
        /// </summary>
        public void Render() { }
        public void SetReplacementShader(Shader shader, string replacementTag) { }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = orthographicSize * 2f, w = h * aspect;
            var local = new Vector3((position.x - 0.5f) * w, (position.y - 0.5f) * h, position.z);
            return transform.position + transform.rotation * local;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            float h = orthographicSize * 2f, w = h * aspect;
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            return new Vector3(local.x / w + 0.5f, local.y / h + 0.5f, local.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var r = pixelRect;
            return ViewportToWorldPoint(new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var r = pixelRect;
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * r.width + r.x, v.y * r.height + r.y, v.z);
        }

    }
}
