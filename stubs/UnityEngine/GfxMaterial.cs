// Stand-in for Unity's Material, Shader, MaterialPropertyBlock, Texture, Texture2D and RenderTexture:
// no rendering; they hold what is set on them so it reads back.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public class Shader : Object
    {
        // The engine's built-in shaders that a player build carries; Find returns null for others.
        private static readonly string[] BuiltIn =
        {
            "Standard", "Sprites/Default", "Unlit/Color", "Hidden/Internal-Colored",
            "Legacy Shaders/Particles/Additive", "Legacy Shaders/Particles/Alpha Blended",
            "Particles/Additive", "Particles/Standard Unlit", "Mobile/Particles/Alpha Blended"
        };

        private static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();

        public bool isSupported
        {
            // Always true in this stub, unlike Unity, where this reports whether the shader can
            // run on the current graphics hardware.
            get { return true; }
        }

        public static Shader Find(string name)
        {
            if (name == null || System.Array.IndexOf(BuiltIn, name) < 0)
            {
                return null;
            }
            Shader s;
            if (!found.TryGetValue(name, out s) || s == null)
            {
                s = new Shader();
                s.name = name;
                found[name] = s;
            }
            return s;
        }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private int m_renderQueue = -1;

        public Material(Shader shader)
        {
            m_shader = shader;
            name = shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            m_renderQueue = source.m_renderQueue;
            foreach (KeyValuePair<string, object> kv in source.props)
            {
                props[kv.Key] = kv.Value;
            }
            keywords.UnionWith(source.keywords);
        }

        public Shader shader
        {
            get { return m_shader; }
            set { m_shader = value; }
        }

        public Color color
        {
            get { return GetColor("_Color"); }
            set { SetColor("_Color", value); }
        }

        public Texture mainTexture
        {
            get { return GetTexture("_MainTex"); }
            set { SetTexture("_MainTex", value); }
        }

        // -1 means "the shader's queue" (2000, geometry) as in the engine.
        public int renderQueue
        {
            get { return m_renderQueue < 0 ? 2000 : m_renderQueue; }
            set { m_renderQueue = value; }
        }

        public bool enableInstancing { get; set; }

        public bool HasProperty(string name)
        {
            // True in this stub only once a value has been set under that name. Unity instead asks
            // whether the material's shader declares the property, whether or not it has been set.
            return props.ContainsKey(name);
        }

        public void SetColor(string name, Color value)
        {
            props[name] = value;
        }

        public Color GetColor(string name)
        {
            object v;
            return props.TryGetValue(name, out v) && v is Color ? (Color)v : Color.white;
        }

        public void SetFloat(string name, float value)
        {
            props[name] = value;
        }

        public float GetFloat(string name)
        {
            object v;
            if (props.TryGetValue(name, out v))
            {
                if (v is float)
                {
                    return (float)v;
                }
                if (v is int)
                {
                    return (int)v;
                }
            }
            return 0f;
        }

        public void SetInt(string name, int value)
        {
            props[name] = value;
        }

        /// <summary>
        /// Private in this stub, so a texture can go in only through mainTexture. In Unity,
        /// SetTexture is public and takes any texture property name.
        /// </summary>
        private void SetTexture(string name, Texture value)
        {
            props[name] = value;
        }

        public Texture GetTexture(string name)
        {
            object v;
            return props.TryGetValue(name, out v) ? v as Texture : null;
        }

        // For the model loader, which switches on what a material file enables.
        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> props = new Dictionary<string, object>();

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            props.Clear();
            if (other == null)
            {
                return;
            }
            foreach (KeyValuePair<string, object> kv in other.props)
            {
                props[kv.Key] = kv.Value;
            }
        }

        public void SetColor(string name, Color value)
        {
            props[name] = value;
        }
    }

    public class Texture : Object
    {
        protected int m_width;
        protected int m_height;

        public virtual int width
        {
            get { return m_width; }
            set { m_width = value; }
        }

        public virtual int height
        {
            get { return m_height; }
            set { m_height = value; }
        }

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        private static Texture2D white;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // The stub ignores textureFormat and mipChain. In Unity they choose the pixel format
            // and whether a mipmap chain is made.
            m_width = width;
            m_height = height;
            pixels = new Color[width * height];
        }

        // A 4x4 all-white texture, made once.
        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4);
                    for (int i = 0; i < white.pixels.Length; i++)
                    {
                        white.pixels[i] = Color.white;
                    }
                    white.name = "UnityWhite";
                }
                return white;
            }
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= m_width || y >= m_height)
            {
                return;
            }
            pixels[y * m_width + x] = color;
        }

        // Uploads to the graphics card in the engine; nothing to do here (pixels are kept as set).
        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps)
        {
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth)
        {
            m_width = width;
            m_height = height;
            this.depth = depth;
        }

        public int depth { get; set; }
    }
}
