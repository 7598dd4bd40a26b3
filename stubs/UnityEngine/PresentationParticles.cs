// Stand-in for Unity's particle system: plain data, nothing is simulated or drawn.
// As in Unity, the modules are small structs whose setters write through to their ParticleSystem, so
// `var m = ps.main; m.startSize = 2;` changes the system. The settings are kept as value fields of the
// system, so a cloned system gets its own copy.
namespace UnityEngine
{
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal struct MainData
        {
            public float duration; public bool loop, playOnAwake; public int maxParticles;
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace; public ParticleSystemScalingMode scalingMode;
        }
        internal struct EmissionData { public bool enabled; public MinMaxCurve rateOverTime; public Burst[] bursts; }
        internal struct ShapeData
        {
            public bool enabled, alignToDirection; public ParticleSystemShapeType shapeType;
            public float radius, radiusThickness, angle, donutRadius; public Vector3 rotation, scale;
        }
        internal struct ColorData { public bool enabled; public MinMaxGradient color; }
        internal struct SizeData { public bool enabled; public MinMaxCurve size; }
        internal struct VelocityData { public bool enabled; public ParticleSystemSimulationSpace space; public MinMaxCurve x, y, z, radial; }
        internal struct NoiseData { public bool enabled; public MinMaxCurve strength, scrollSpeed; public float frequency; }
        internal struct SheetData
        {
            public bool enabled; public ParticleSystemAnimationMode mode; public ParticleSystemAnimationType animation;
            public int numTilesX, numTilesY, cycleCount; public MinMaxCurve frameOverTime, startFrame;
        }

        internal MainData _main = new MainData
        {
            duration = 5f, loop = true, playOnAwake = true, maxParticles = 1000, startLifetime = 5f, startSpeed = 5f,
            startSize = 1f, gravityModifier = 0f, startColor = Color.white, scalingMode = ParticleSystemScalingMode.Local,
        };
        internal EmissionData _emission = new EmissionData { enabled = true, rateOverTime = 10f, bursts = new Burst[0] };
        internal ShapeData _shape = new ShapeData { enabled = true, shapeType = ParticleSystemShapeType.Cone, radius = 1f, radiusThickness = 1f, angle = 25f, donutRadius = 0.2f, scale = Vector3.one };
        internal ColorData _colorOverLifetime = new ColorData { color = Color.white };
        internal SizeData _sizeOverLifetime = new SizeData { size = 1f };
        internal VelocityData _velocityOverLifetime;
        internal NoiseData _noise = new NoiseData { strength = 1f, frequency = 0.5f };
        internal SheetData _textureSheetAnimation = new SheetData { numTilesX = 1, numTilesY = 1, cycleCount = 1, frameOverTime = 1f };

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);

        public bool isPlaying { get; private set; }
        public void Play() => Play(true);
        /// <summary>
        /// Only flips isPlaying, here and on every ParticleSystem found below this one, inactive
        /// ones included; unlike Unity, no particles are emitted, aged or drawn.
        /// </summary>
        public void Play(bool withChildren) { isPlaying = true; if (withChildren) ForChildren(p => p.Play(false)); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is passed on to the children but otherwise ignored: StopEmittingAndClear
        /// clears nothing here, since no particles exist.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { isPlaying = false; if (withChildren) ForChildren(p => p.Stop(false, stopBehavior)); }
        void ForChildren(System.Action<ParticleSystem> act)
        {
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) act(p);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s._main.duration; set => s._main.duration = value; }
            public bool loop { get => s._main.loop; set => s._main.loop = value; }
            public bool playOnAwake { get => s._main.playOnAwake; set => s._main.playOnAwake = value; }
            public int maxParticles { get => s._main.maxParticles; set => s._main.maxParticles = value; }
            public MinMaxCurve startLifetime { get => s._main.startLifetime; set => s._main.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s._main.startSpeed; set => s._main.startSpeed = value; }
            public MinMaxCurve startSize { get => s._main.startSize; set => s._main.startSize = value; }
            public MinMaxCurve startRotation { get => s._main.startRotation; set => s._main.startRotation = value; }
            public MinMaxCurve gravityModifier { get => s._main.gravityModifier; set => s._main.gravityModifier = value; }
            public MinMaxGradient startColor { get => s._main.startColor; set => s._main.startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s._main.simulationSpace; set => s._main.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s._main.scalingMode; set => s._main.scalingMode = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._emission.enabled; set => s._emission.enabled = value; }
            public MinMaxCurve rateOverTime { get => s._emission.rateOverTime; set => s._emission.rateOverTime = value; }
            /// <summary>
            /// Copies the array, so later edits to the caller's array do not change the system;
            /// unlike Unity, the bursts cannot be read back, as GetBursts and burstCount are
            /// absent.
            /// </summary>
            public void SetBursts(Burst[] bursts) => s._emission.bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._shape.enabled; set => s._shape.enabled = value; }
            public ParticleSystemShapeType shapeType { get => s._shape.shapeType; set => s._shape.shapeType = value; }
            public float radius { get => s._shape.radius; set => s._shape.radius = value; }
            public float radiusThickness { get => s._shape.radiusThickness; set => s._shape.radiusThickness = value; }
            public float angle { get => s._shape.angle; set => s._shape.angle = value; }
            public float donutRadius { get => s._shape.donutRadius; set => s._shape.donutRadius = value; }
            public Vector3 rotation { get => s._shape.rotation; set => s._shape.rotation = value; }
            public Vector3 scale { get => s._shape.scale; set => s._shape.scale = value; }
            public bool alignToDirection { get => s._shape.alignToDirection; set => s._shape.alignToDirection = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._colorOverLifetime.enabled; set => s._colorOverLifetime.enabled = value; }
            public MinMaxGradient color { get => s._colorOverLifetime.color; set => s._colorOverLifetime.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._sizeOverLifetime.enabled; set => s._sizeOverLifetime.enabled = value; }
            public MinMaxCurve size { get => s._sizeOverLifetime.size; set => s._sizeOverLifetime.size = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._velocityOverLifetime.enabled; set => s._velocityOverLifetime.enabled = value; }
            public ParticleSystemSimulationSpace space { get => s._velocityOverLifetime.space; set => s._velocityOverLifetime.space = value; }
            public MinMaxCurve x { get => s._velocityOverLifetime.x; set => s._velocityOverLifetime.x = value; }
            public MinMaxCurve y { get => s._velocityOverLifetime.y; set => s._velocityOverLifetime.y = value; }
            public MinMaxCurve z { get => s._velocityOverLifetime.z; set => s._velocityOverLifetime.z = value; }
            public MinMaxCurve radial { get => s._velocityOverLifetime.radial; set => s._velocityOverLifetime.radial = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._noise.enabled; set => s._noise.enabled = value; }
            public MinMaxCurve strength { get => s._noise.strength; set => s._noise.strength = value; }
            public float frequency { get => s._noise.frequency; set => s._noise.frequency = value; }
            public MinMaxCurve scrollSpeed { get => s._noise.scrollSpeed; set => s._noise.scrollSpeed = value; }
        }

        public struct TextureSheetAnimationModule
        {
            readonly ParticleSystem s;
            internal TextureSheetAnimationModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s._textureSheetAnimation.enabled; set => s._textureSheetAnimation.enabled = value; }
            public ParticleSystemAnimationMode mode { get => s._textureSheetAnimation.mode; set => s._textureSheetAnimation.mode = value; }
            public ParticleSystemAnimationType animation { get => s._textureSheetAnimation.animation; set => s._textureSheetAnimation.animation = value; }
            public int numTilesX { get => s._textureSheetAnimation.numTilesX; set => s._textureSheetAnimation.numTilesX = value; }
            public int numTilesY { get => s._textureSheetAnimation.numTilesY; set => s._textureSheetAnimation.numTilesY = value; }
            public int cycleCount { get => s._textureSheetAnimation.cycleCount; set => s._textureSheetAnimation.cycleCount = value; }
            public MinMaxCurve frameOverTime { get => s._textureSheetAnimation.frameOverTime; set => s._textureSheetAnimation.frameOverTime = value; }
            public MinMaxCurve startFrame { get => s._textureSheetAnimation.startFrame; set => s._textureSheetAnimation.startFrame = value; }
        }

        // A constant, a random value between two constants, or a curve times a multiplier.
        public struct MinMaxCurve
        {
            /// <summary>
            /// Unlike Unity's MinMaxCurve, this one has no mode, constant, constantMin,
            /// constantMax, curve or curveMultiplier properties, so a value stored here cannot be
            /// read back or evaluated.
            /// </summary>
            readonly float _min, _max; readonly AnimationCurve _curve;
            public MinMaxCurve(float constant) { _min = _max = constant; _curve = null; }
            public MinMaxCurve(float min, float max) { _min = min; _max = max; _curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { _min = _max = multiplier; _curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        // A colour, a random colour between two, or a gradient.
        public struct MinMaxGradient
        {
            /// <summary>
            /// Unlike Unity's MinMaxGradient, this one has no mode, color, colorMin, colorMax or
            /// gradient getters, so the stored colours and gradient cannot be read back.
            /// </summary>
            readonly Color _min, _max; readonly Gradient _gradient;
            public MinMaxGradient(Color color) { _min = _max = color; _gradient = null; }
            public MinMaxGradient(Color min, Color max) { _min = min; _max = max; _gradient = null; }
            public MinMaxGradient(Gradient gradient) { _min = _max = Color.white; _gradient = gradient; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Burst
        {
            /// <summary>
            /// Unity's Burst exposes time, count, cycleCount, repeatInterval and probability; here
            /// the time and count are stored but cannot be read, and there is no repeat or
            /// probability.
            /// </summary>
            readonly float _time; readonly MinMaxCurve _count;
            public Burst(float time, short count) { _time = time; _count = count; }
            public Burst(float time, MinMaxCurve count) { _time = time; _count = count; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        /// <summary>
        /// Defaults to 0, which Unity names Billboard; this enum has no member for 0.
        /// </summary>
        public ParticleSystemRenderMode renderMode { get; set; }
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
    }

    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10, Donut = 17 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemRenderMode { Stretch = 1, HorizontalBillboard = 2 }
    public enum ParticleSystemAnimationMode { Grid = 0 }
    public enum ParticleSystemAnimationType { WholeSheet = 0 }
}
