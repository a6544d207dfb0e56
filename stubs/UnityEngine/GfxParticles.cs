// Stand-in for Unity's ParticleSystem (its modules, MinMaxCurve, MinMaxGradient, Burst) and
// ParticleSystemRenderer: nothing is simulated or drawn; every module setting is held on the system
// so it reads back through any later copy of the module, as in the engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        World = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Circle = 10
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4
    }

    public enum ParticleSystemRenderSpace
    {
        Local = 2
    }

    public enum ParticleSystemSortMode
    {
        Distance = 1
    }

    public enum ParticleSystemAnimationMode
    {
        Grid = 0
    }

    public enum ParticleSystemAnimationType
    {
        WholeSheet = 0
    }

    public enum ParticleSystemCollisionType
    {
        World = 1
    }

    public enum ParticleSystemCollisionMode
    {
        Collision3D = 0
    }

    public enum ParticleSystemCollisionQuality
    {
        Medium = 1
    }

    public enum ParticleSystemNoiseQuality
    {
        Medium = 1
    }

    public enum ParticleSystemCustomData
    {
        Custom1 = 0
    }

    public enum ParticleSystemCustomDataMode
    {
        Vector = 1
    }

    public enum ParticleSystemSubEmitterType
    {
        Birth = 0
    }

    [System.Flags]
    public enum ParticleSystemSubEmitterProperties
    {
        InheritNothing = 0
    }

    public enum ParticleSystemVertexStream
    {
        Position = 0,
        Color = 3,
        UV = 4,
        UV2 = 5,
        AnimBlend = 6,
        Custom1XY = 18
    }

    public sealed class ParticleSystem : Component
    {
        // Every module setting, keyed "module.member"; a module is a view onto this store.
        private readonly Dictionary<string, object> hostProps = new Dictionary<string, object>();
        /// <summary>
        /// This starts false, and nothing in the stub reads main.playOnAwake, so a system plays
        /// only after Play is called. In Unity, a system with playOnAwake set starts by itself when
        /// it becomes active.
        /// </summary>
        private bool playing;

        internal T HostGet<T>(string key, T fallback)
        {
            object v;
            return hostProps.TryGetValue(key, out v) ? (T)v : fallback;
        }

        internal void HostSet(string key, object value)
        {
            hostProps[key] = value;
        }

        // The engine gives every particle system its renderer.
        internal override void HostOnAdd()
        {
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null)
            {
                gameObject.AddComponent<ParticleSystemRenderer>();
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public CustomDataModule customData => new CustomDataModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public float duration
            {
                get => ps.HostGet<float>("main.duration", 5f);
                set => ps.HostSet("main.duration", value);
            }

            public bool loop
            {
                get => ps.HostGet<bool>("main.loop", true);
                set => ps.HostSet("main.loop", value);
            }

            public bool playOnAwake
            {
                get => ps.HostGet<bool>("main.playOnAwake", true);
                set => ps.HostSet("main.playOnAwake", value);
            }

            public ParticleSystemSimulationSpace simulationSpace
            {
                get => ps.HostGet<ParticleSystemSimulationSpace>("main.simulationSpace", default(ParticleSystemSimulationSpace));
                set => ps.HostSet("main.simulationSpace", value);
            }

            public int maxParticles
            {
                get => ps.HostGet<int>("main.maxParticles", 1000);
                set => ps.HostSet("main.maxParticles", value);
            }

            public MinMaxCurve startDelay
            {
                get => ps.HostGet<MinMaxCurve>("main.startDelay", 0f);
                set => ps.HostSet("main.startDelay", value);
            }

            public MinMaxCurve startLifetime
            {
                get => ps.HostGet<MinMaxCurve>("main.startLifetime", 5f);
                set => ps.HostSet("main.startLifetime", value);
            }

            public MinMaxCurve startSpeed
            {
                get => ps.HostGet<MinMaxCurve>("main.startSpeed", 5f);
                set => ps.HostSet("main.startSpeed", value);
            }

            public MinMaxCurve startSize
            {
                get => ps.HostGet<MinMaxCurve>("main.startSize", 1f);
                set => ps.HostSet("main.startSize", value);
            }

            public MinMaxCurve startRotation
            {
                get => ps.HostGet<MinMaxCurve>("main.startRotation", 0f);
                set => ps.HostSet("main.startRotation", value);
            }

            public bool startRotation3D
            {
                get => ps.HostGet<bool>("main.startRotation3D", false);
                set => ps.HostSet("main.startRotation3D", value);
            }

            public MinMaxCurve startRotationX
            {
                get => ps.HostGet<MinMaxCurve>("main.startRotationX", 0f);
                set => ps.HostSet("main.startRotationX", value);
            }

            public MinMaxCurve startRotationY
            {
                get => ps.HostGet<MinMaxCurve>("main.startRotationY", 0f);
                set => ps.HostSet("main.startRotationY", value);
            }

            public MinMaxCurve startRotationZ
            {
                get => ps.HostGet<MinMaxCurve>("main.startRotationZ", 0f);
                set => ps.HostSet("main.startRotationZ", value);
            }

            public MinMaxGradient startColor
            {
                get => ps.HostGet<MinMaxGradient>("main.startColor", Color.white);
                set => ps.HostSet("main.startColor", value);
            }

            public MinMaxCurve gravityModifier
            {
                get => ps.HostGet<MinMaxCurve>("main.gravityModifier", 0f);
                set => ps.HostSet("main.gravityModifier", value);
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("emission.enabled", true);
                set => ps.HostSet("emission.enabled", value);
            }

            public MinMaxCurve rateOverTime
            {
                get => ps.HostGet<MinMaxCurve>("emission.rateOverTime", 10f);
                set => ps.HostSet("emission.rateOverTime", value);
            }

            public void SetBursts(Burst[] bursts)
            {
                ps.HostSet("emission.bursts", bursts != null ? (Burst[])bursts.Clone() : new Burst[0]);
            }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("shape.enabled", true);
                set => ps.HostSet("shape.enabled", value);
            }

            public ParticleSystemShapeType shapeType
            {
                get => ps.HostGet<ParticleSystemShapeType>("shape.shapeType", ParticleSystemShapeType.Cone);
                set => ps.HostSet("shape.shapeType", value);
            }

            public float angle
            {
                get => ps.HostGet<float>("shape.angle", 25f);
                set => ps.HostSet("shape.angle", value);
            }

            public float radius
            {
                get => ps.HostGet<float>("shape.radius", 1f);
                set => ps.HostSet("shape.radius", value);
            }

            public float radiusThickness
            {
                get => ps.HostGet<float>("shape.radiusThickness", 1f);
                set => ps.HostSet("shape.radiusThickness", value);
            }

            public Vector3 rotation
            {
                get => ps.HostGet<Vector3>("shape.rotation", Vector3.zero);
                set => ps.HostSet("shape.rotation", value);
            }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal SizeOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("size.enabled", false);
                set => ps.HostSet("size.enabled", value);
            }

            public MinMaxCurve size
            {
                get => ps.HostGet<MinMaxCurve>("size.size", 1f);
                set => ps.HostSet("size.size", value);
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ColorOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("colorLife.enabled", false);
                set => ps.HostSet("colorLife.enabled", value);
            }

            public MinMaxGradient color
            {
                get => ps.HostGet<MinMaxGradient>("colorLife.color", Color.white);
                set => ps.HostSet("colorLife.color", value);
            }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal ForceOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("force.enabled", false);
                set => ps.HostSet("force.enabled", value);
            }

            public ParticleSystemSimulationSpace space
            {
                get => ps.HostGet<ParticleSystemSimulationSpace>("force.space", default(ParticleSystemSimulationSpace));
                set => ps.HostSet("force.space", value);
            }

            public MinMaxCurve x
            {
                get => ps.HostGet<MinMaxCurve>("force.x", 0f);
                set => ps.HostSet("force.x", value);
            }

            public MinMaxCurve y
            {
                get => ps.HostGet<MinMaxCurve>("force.y", 0f);
                set => ps.HostSet("force.y", value);
            }

            public MinMaxCurve z
            {
                get => ps.HostGet<MinMaxCurve>("force.z", 0f);
                set => ps.HostSet("force.z", value);
            }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal LimitVelocityOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("limit.enabled", false);
                set => ps.HostSet("limit.enabled", value);
            }

            public MinMaxCurve limit
            {
                get => ps.HostGet<MinMaxCurve>("limit.limit", 1f);
                set => ps.HostSet("limit.limit", value);
            }

            public float dampen
            {
                get => ps.HostGet<float>("limit.dampen", 0f);
                set => ps.HostSet("limit.dampen", value);
            }

            public MinMaxCurve drag
            {
                get => ps.HostGet<MinMaxCurve>("limit.drag", 0f);
                set => ps.HostSet("limit.drag", value);
            }

            public bool multiplyDragByParticleSize
            {
                get => ps.HostGet<bool>("limit.multiplyDragByParticleSize", true);
                set => ps.HostSet("limit.multiplyDragByParticleSize", value);
            }

            public bool multiplyDragByParticleVelocity
            {
                get => ps.HostGet<bool>("limit.multiplyDragByParticleVelocity", true);
                set => ps.HostSet("limit.multiplyDragByParticleVelocity", value);
            }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            internal RotationOverLifetimeModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("rotation.enabled", false);
                set => ps.HostSet("rotation.enabled", value);
            }

            public bool separateAxes
            {
                get => ps.HostGet<bool>("rotation.separateAxes", false);
                set => ps.HostSet("rotation.separateAxes", value);
            }

            public MinMaxCurve x
            {
                get => ps.HostGet<MinMaxCurve>("rotation.x", 0f);
                set => ps.HostSet("rotation.x", value);
            }

            public MinMaxCurve y
            {
                get => ps.HostGet<MinMaxCurve>("rotation.y", 0f);
                set => ps.HostSet("rotation.y", value);
            }

            public MinMaxCurve z
            {
                get => ps.HostGet<MinMaxCurve>("rotation.z", 0f);
                set => ps.HostSet("rotation.z", value);
            }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem ps;

            internal CollisionModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("collision.enabled", false);
                set => ps.HostSet("collision.enabled", value);
            }

            public ParticleSystemCollisionType type
            {
                get => ps.HostGet<ParticleSystemCollisionType>("collision.type", default(ParticleSystemCollisionType));
                set => ps.HostSet("collision.type", value);
            }

            public ParticleSystemCollisionMode mode
            {
                get => ps.HostGet<ParticleSystemCollisionMode>("collision.mode", ParticleSystemCollisionMode.Collision3D);
                set => ps.HostSet("collision.mode", value);
            }

            public ParticleSystemCollisionQuality quality
            {
                get => ps.HostGet<ParticleSystemCollisionQuality>("collision.quality", default(ParticleSystemCollisionQuality));
                set => ps.HostSet("collision.quality", value);
            }

            public MinMaxCurve bounce
            {
                get => ps.HostGet<MinMaxCurve>("collision.bounce", 1f);
                set => ps.HostSet("collision.bounce", value);
            }

            public MinMaxCurve dampen
            {
                get => ps.HostGet<MinMaxCurve>("collision.dampen", 0f);
                set => ps.HostSet("collision.dampen", value);
            }

            public MinMaxCurve lifetimeLoss
            {
                get => ps.HostGet<MinMaxCurve>("collision.lifetimeLoss", 0f);
                set => ps.HostSet("collision.lifetimeLoss", value);
            }

            public float radiusScale
            {
                get => ps.HostGet<float>("collision.radiusScale", 1f);
                set => ps.HostSet("collision.radiusScale", value);
            }

            public LayerMask collidesWith
            {
                get => ps.HostGet<LayerMask>("collision.collidesWith", (LayerMask)(-1));
                set => ps.HostSet("collision.collidesWith", value);
            }

            public int maxCollisionShapes
            {
                get => ps.HostGet<int>("collision.maxCollisionShapes", 256);
                set => ps.HostSet("collision.maxCollisionShapes", value);
            }

            public bool enableDynamicColliders
            {
                get => ps.HostGet<bool>("collision.enableDynamicColliders", true);
                set => ps.HostSet("collision.enableDynamicColliders", value);
            }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem ps;

            internal NoiseModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("noise.enabled", false);
                set => ps.HostSet("noise.enabled", value);
            }

            public MinMaxCurve strength
            {
                get => ps.HostGet<MinMaxCurve>("noise.strength", 1f);
                set => ps.HostSet("noise.strength", value);
            }

            public float frequency
            {
                get => ps.HostGet<float>("noise.frequency", 0.5f);
                set => ps.HostSet("noise.frequency", value);
            }

            public MinMaxCurve scrollSpeed
            {
                get => ps.HostGet<MinMaxCurve>("noise.scrollSpeed", 0f);
                set => ps.HostSet("noise.scrollSpeed", value);
            }

            public int octaveCount
            {
                get => ps.HostGet<int>("noise.octaveCount", 1);
                set => ps.HostSet("noise.octaveCount", value);
            }

            public ParticleSystemNoiseQuality quality
            {
                get => ps.HostGet<ParticleSystemNoiseQuality>("noise.quality", default(ParticleSystemNoiseQuality));
                set => ps.HostSet("noise.quality", value);
            }
        }

        public struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem ps;

            internal TextureSheetAnimationModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("sheet.enabled", false);
                set => ps.HostSet("sheet.enabled", value);
            }

            public ParticleSystemAnimationMode mode
            {
                get => ps.HostGet<ParticleSystemAnimationMode>("sheet.mode", ParticleSystemAnimationMode.Grid);
                set => ps.HostSet("sheet.mode", value);
            }

            public int numTilesX
            {
                get => ps.HostGet<int>("sheet.numTilesX", 1);
                set => ps.HostSet("sheet.numTilesX", value);
            }

            public int numTilesY
            {
                get => ps.HostGet<int>("sheet.numTilesY", 1);
                set => ps.HostSet("sheet.numTilesY", value);
            }

            public ParticleSystemAnimationType animation
            {
                get => ps.HostGet<ParticleSystemAnimationType>("sheet.animation", ParticleSystemAnimationType.WholeSheet);
                set => ps.HostSet("sheet.animation", value);
            }

            public MinMaxCurve frameOverTime
            {
                get => ps.HostGet<MinMaxCurve>("sheet.frameOverTime", 0f);
                set => ps.HostSet("sheet.frameOverTime", value);
            }

            public int cycleCount
            {
                get => ps.HostGet<int>("sheet.cycleCount", 1);
                set => ps.HostSet("sheet.cycleCount", value);
            }

            public float flipU
            {
                get => ps.HostGet<float>("sheet.flipU", 0f);
                set => ps.HostSet("sheet.flipU", value);
            }
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem ps;

            internal CustomDataModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("custom.enabled", false);
                set => ps.HostSet("custom.enabled", value);
            }

            public void SetMode(ParticleSystemCustomData stream, ParticleSystemCustomDataMode mode)
            {
                ps.HostSet("custom.mode." + stream, mode);
            }

            public void SetVectorComponentCount(ParticleSystemCustomData stream, int count)
            {
                ps.HostSet("custom.count." + stream, count);
            }

            public void SetVector(ParticleSystemCustomData stream, int component, MinMaxCurve curve)
            {
                ps.HostSet("custom.vector." + stream + "." + component, curve);
            }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem ps;

            internal SubEmittersModule(ParticleSystem ps)
            {
                this.ps = ps;
            }

            public bool enabled
            {
                get => ps.HostGet<bool>("sub.enabled", false);
                set => ps.HostSet("sub.enabled", value);
            }

            public void AddSubEmitter(ParticleSystem subEmitter, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties)
            {
                int n = ps.HostGet("sub.count", 0);
                ps.HostSet("sub.system." + n, subEmitter);
                ps.HostSet("sub.type." + n, type);
                ps.HostSet("sub.properties." + n, properties);
                ps.HostSet("sub.count", n + 1);
            }
        }

        public bool isPlaying
        {
            // In this stub the flag stays true until Stop is called. In Unity, a system that does
            // not loop stops playing by itself once its duration has passed and its particles have
            // died.
            get { return playing; }
        }

        // Starts this system and the systems below it.
        public void Play()
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
            {
                p.playing = true;
            }
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            // The stub ignores stopBehavior, since it holds no particles to clear or to keep
            // alive; only the playing flag changes.
            if (!withChildren)
            {
                playing = false;
                return;
            }
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
            {
                p.playing = false;
            }
        }

        /// <summary>
        /// Unlike Unity's MinMaxCurve, this one has no mode property. A reader tells the constant,
        /// two-constant and curve forms apart only by which fields are set; both curves are null in
        /// the constant forms.
        /// </summary>
        public struct MinMaxCurve
        {
            private readonly float min;
            private readonly float max;
            private readonly float multiplier;
            private readonly AnimationCurve lowCurve;
            private readonly AnimationCurve highCurve;

            public MinMaxCurve(float constant)
            {
                min = constant;
                max = constant;
                multiplier = 1f;
                lowCurve = null;
                highCurve = null;
            }

            public MinMaxCurve(float min, float max)
            {
                this.min = min;
                this.max = max;
                multiplier = 1f;
                lowCurve = null;
                highCurve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                min = 0f;
                max = 0f;
                this.multiplier = multiplier;
                lowCurve = null;
                highCurve = curve;
            }

            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max)
            {
                this.min = 0f;
                this.max = 0f;
                this.multiplier = multiplier;
                lowCurve = min;
                highCurve = max;
            }

            public float constantMin => min;

            public float constantMax => max;

            public float curveMultiplier => multiplier;

            public AnimationCurve curveMin => lowCurve;

            public AnimationCurve curveMax => highCurve;

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        /// <summary>
        /// Unlike Unity's MinMaxGradient, this one has no mode property. A gradient value is known
        /// only by a non-null gradient, and its two colours are then white.
        /// </summary>
        public struct MinMaxGradient
        {
            private readonly Color min;
            private readonly Color max;
            private readonly Gradient m_gradient;

            public MinMaxGradient(Color color)
            {
                min = color;
                max = color;
                m_gradient = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                this.min = min;
                this.max = max;
                m_gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                min = Color.white;
                max = Color.white;
                m_gradient = gradient;
            }

            public Color colorMin => min;

            public Color colorMax => max;

            public Gradient gradient => m_gradient;

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }

            public static implicit operator MinMaxGradient(Gradient gradient)
            {
                return new MinMaxGradient(gradient);
            }
        }

        public struct Burst
        {
            public Burst(float _time, short _count)
            {
                time = _time;
                count = _count;
            }

            public float time { get; set; }

            public MinMaxCurve count { get; set; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        private Mesh[] meshes = new Mesh[0];
        private readonly List<ParticleSystemVertexStream> streams = new List<ParticleSystemVertexStream>
        {
            ParticleSystemVertexStream.Position, ParticleSystemVertexStream.Color, ParticleSystemVertexStream.UV
        };

        public ParticleSystemRenderMode renderMode { get; set; }

        public ParticleSystemRenderSpace alignment { get; set; }

        public ParticleSystemSortMode sortMode { get; set; }

        public float lengthScale { get; set; } = 2f;

        public float velocityScale { get; set; }

        public float cameraVelocityScale { get; set; }

        public Vector3 pivot { get; set; }

        public float sortingFudge { get; set; }

        public void SetMeshes(Mesh[] meshes)
        {
            this.meshes = meshes != null ? (Mesh[])meshes.Clone() : new Mesh[0];
        }

        public void SetActiveVertexStreams(List<ParticleSystemVertexStream> streams)
        {
            this.streams.Clear();
            this.streams.AddRange(streams);
        }
    }
}
