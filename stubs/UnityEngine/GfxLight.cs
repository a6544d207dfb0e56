// Stand-in for Unity's Light, LineRenderer and TrailRenderer: nothing is lit or drawn; what is set
// on them is held so it reads back.
namespace UnityEngine
{
    /// <summary>
    /// Only Spot and Point exist in this stub, with Unity's values; Unity's LightType also has
    /// Directional and more.
    /// </summary>
    public enum LightType
    {
        Spot = 0,
        Point = 2
    }

    /// <summary>
    /// Unity also has Hard and Soft shadows; this stub has only None.
    /// </summary>
    public enum LightShadows
    {
        None = 0
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public Color color { get; set; } = Color.white;

        public float intensity { get; set; } = 1f;

        public float range { get; set; } = 10f;

        public float spotAngle { get; set; } = 30f;

        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;

        public bool loop { get; set; }

        public Color startColor { get; set; } = Color.white;

        public Color endColor { get; set; } = Color.white;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float widthMultiplier { get; set; } = 1f;

        public int numCapVertices { get; set; }

        public int positionCount
        {
            get { return points.Length; }
            set
            {
                Vector3[] p = new Vector3[Mathf.Max(0, value)];
                System.Array.Copy(points, p, Mathf.Min(points.Length, p.Length));
                points = p;
            }
        }

        public void SetPosition(int index, Vector3 position)
        {
            points[index] = position;
        }

        public Vector3 GetPosition(int index)
        {
            return points[index];
        }
    }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;

        public float startWidth { get; set; } = 1f;

        public float endWidth { get; set; } = 1f;

        public float minVertexDistance { get; set; } = 0.1f;

        public int numCapVertices { get; set; }

        public Gradient colorGradient { get; set; } = new Gradient();

        public bool emitting { get; set; } = true;
    }
}
