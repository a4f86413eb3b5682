// Stand-in for the Unity engine (assets and rendering components): textures with real pixels, materials with real properties, renderers, lights, particle systems, an Animator state store, Camera, the plain-text placeholder AssetBundle and Addressables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGBAFloat = 20, DXT1 = 10, DXT5 = 12 }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public int mipmapCount { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width; base.height = height; format = textureFormat; mipmapCount = mipChain ? 1 + (int)Math.Log(Math.Max(1, Math.Max(width, height)), 2) : 1;
            pixels = new Color[width * height];
        }
        static Texture2D white, black;
        public static Texture2D whiteTexture => white ?? (white = Filled("UnityWhite", Color.white));
        public static Texture2D blackTexture => black ?? (black = Filled("UnityBlack", Color.black));
        static Texture2D Filled(string n, Color c) { var t = new Texture2D(4, 4) { name = n }; for (int i = 0; i < 16; i++) t.pixels[i] = c; return t; }
        int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat) { x = ((x % width) + width) % width; y = ((y % height) + height) % height; }
            else { x = Mathf.Clamp(x, 0, width - 1); y = Mathf.Clamp(y, 0, height - 1); }
            return y * width + x;
        }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public Color GetPixel(int x, int y) => pixels[Index(x, y)];
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x = (int)Math.Floor(fx), y = (int)Math.Floor(fy);
            float tx = fx - x, ty = fy - y;
            return Color.Lerp(Color.Lerp(GetPixel(x, y), GetPixel(x + 1, y), tx), Color.Lerp(GetPixel(x, y + 1), GetPixel(x + 1, y + 1), tx), ty);
        }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Array size must be at least width*height"); colors.CopyTo(pixels, 0); }
        public Color32[] GetPixels32() => pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
        public bool Reinitialize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; return true; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds => new Bounds((rect.size * 0.5f - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, name = texture ? texture.name : "" };
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        internal static readonly List<string> idNames = new List<string>();
        public readonly HashSet<string> declaredProperties = new HashSet<string>();
        public bool isSupported => true;
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { ids[name] = id = idNames.Count; idNames.Add(name); }
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        readonly List<string> keywords = new List<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            CopyPropertiesFromMaterial(source);
        }
        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var kv in m.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in m.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in m.textures) textures[kv.Key] = kv.Value;
            keywords.Clear(); keywords.AddRange(m.keywords);
        }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public string[] shaderKeywords { get => keywords.ToArray(); set { keywords.Clear(); keywords.AddRange(value.Distinct()); } }
        public bool HasProperty(string name) => floats.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name) || shader != null && shader.declaredProperties.Contains(name);
        public bool HasProperty(int id) => HasProperty(N(id));
        public void SetFloat(string name, float v) => floats[name] = v;
        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;
        public void SetInt(string name, int v) => floats[name] = v;
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color c) => vectors[name] = c;
        public Color GetColor(string name) => vectors.TryGetValue(name, out var v) ? (Color)v : default;
        public void SetVector(string name, Vector4 v) => vectors[name] = v;
        public Vector4 GetVector(string name) => vectors.TryGetValue(name, out var v) ? v : default;
        public void SetTexture(string name, Texture t) => textures[name] = t;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        public void SetFloat(int id, float v) => SetFloat(N(id), v);
        public float GetFloat(int id) => GetFloat(N(id));
        public void SetColor(int id, Color c) => SetColor(N(id), c);
        public Color GetColor(int id) => GetColor(N(id));
        public void SetTexture(int id, Texture t) => SetTexture(N(id), t);
        public Texture GetTexture(int id) => GetTexture(N(id));
        public void EnableKeyword(string k) { if (!keywords.Contains(k)) keywords.Add(k); }
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public string[] GetTexturePropertyNames() => textures.Keys.ToArray();
        internal static string N(int id) => id >= 0 && id < Shader.idNames.Count ? Shader.idNames[id] : "#" + id;
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public bool isEmpty => values.Count == 0;
        public void Clear() => values.Clear();
        public void SetFloat(string name, float v) => values[name] = v;
        public void SetFloat(int id, float v) => values[Material.N(id)] = v;
        public void SetColor(string name, Color v) => values[name] = v;
        public void SetColor(int id, Color v) => values[Material.N(id)] = v;
        public void SetVector(string name, Vector4 v) => values[name] = v;
        public void SetTexture(string name, Texture v) => values[name] = v;
        public void SetTexture(int id, Texture v) => values[Material.N(id)] = v;
        public float GetFloat(string name) => values.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public Color GetColor(string name) => values.TryGetValue(name, out var v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Vector4 GetVector(string name) => values.TryGetValue(name, out var v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : default : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out var v) ? v as Texture : null;
        public bool HasProperty(string name) => values.ContainsKey(name);
        internal void CopyFrom(MaterialPropertyBlock o) { values.Clear(); foreach (var kv in o.values) values[kv.Key] = kv.Value; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; triangles = new int[0]; bounds = default; }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                var f = Vector3.Cross(vertices[triangles[i + 1]] - vertices[triangles[i]], vertices[triangles[i + 2]] - vertices[triangles[i]]);
                n[triangles[i]] += f; n[triangles[i + 1]] += f; n[triangles[i + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        [NonSerialized] bool[] instanced = new bool[0];
        [NonSerialized] MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public bool isVisible => enabled && go.activeInHierarchy;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) sharedMaterials = new[] { value }; else { mats[0] = value; Instanced[0] = false; } } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])(value ?? new Material[0]).Clone(); instanced = new bool[mats.Length]; } }
        bool[] Instanced => instanced != null && instanced.Length == mats.Length ? instanced : (instanced = new bool[mats.Length]);
        Material Instance(int i)
        {
            if (!Instanced[i] && mats[i]) { mats[i] = new Material(mats[i]) { name = mats[i].name + " (Instance)" }; instanced[i] = true; }
            return mats[i];
        }
        public Material material { get => mats.Length > 0 ? Instance(0) : null; set => sharedMaterial = value; }
        public Material[] materials { get { for (int i = 0; i < mats.Length; i++) Instance(i); return sharedMaterials; } set => sharedMaterials = value; }
        public virtual Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh ?? (this as SkinnedMeshRenderer)?.sharedMesh;
                return mesh ? Collider.BoundsOf(transform, mesh.bounds.center, mesh.bounds.size) : new Bounds(transform.position, Vector3.zero);
            }
        }
        public bool HasPropertyBlock() => block != null && !block.isEmpty;
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (block != null) properties.CopyFrom(block); else properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block = null; else (block ?? (block = new MaterialPropertyBlock())).CopyFrom(properties); }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }
    }
    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }
    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 p) => points[index] = p;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(points, 0); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(points.Length, positions.Length); Array.Copy(points, positions, n); return n; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0, 1, 1);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
    }
    public sealed class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public int positionCount { get; private set; }
        public void Clear() => positionCount = 0;
    }
    public sealed class ParticleSystemRenderer : Renderer { }

    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
        public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1; curve = null; }
        public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1; curve = null; }
        public float constant { get => constantMax; set { constantMin = constantMax = value; } }
        public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : mode == ParticleSystemCurveMode.TwoConstants ? (constantMin + constantMax) / 2 : constantMax;
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
    public struct MinMaxGradient
    {
        public Color colorMin, colorMax;
        public MinMaxGradient(Color c) { colorMin = colorMax = c; }
        public Color color { get => colorMax; set { colorMin = colorMax = value; } }
        public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
    }

    public sealed class ParticleSystem : Component
    {
        internal float duration = 5f, simulationSpeed = 1f, rateOverTime = 10f, shapeRadius = 1f;
        internal bool loop = true, playOnAwake = true, emissionEnabled = true, shapeEnabled = true;
        internal MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        internal MinMaxGradient startColor = Color.white;
        internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace simulationSpace;
        [NonSerialized] bool playing, emittingFlag;
        [NonSerialized] double playStart = double.NaN, stopTime = double.NaN;
        [NonSerialized] int emitted;

        public struct MainModule
        {
            readonly ParticleSystem ps; internal MainModule(ParticleSystem p) { ps = p; }
            public float duration { get => ps.duration; set => ps.duration = value; }
            public bool loop { get => ps.loop; set => ps.loop = value; }
            public bool playOnAwake { get => ps.playOnAwake; set => ps.playOnAwake = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public float startLifetimeMultiplier { get => ps.startLifetime.constantMax; set => ps.startLifetime.constant = value; }
            public MinMaxCurve startSpeed { get => ps.startSpeed; set => ps.startSpeed = value; }
            public float startSpeedMultiplier { get => ps.startSpeed.constantMax; set => ps.startSpeed.constant = value; }
            public MinMaxCurve startSize { get => ps.startSize; set => ps.startSize = value; }
            public float startSizeMultiplier { get => ps.startSize.constantMax; set => ps.startSize.constant = value; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public float simulationSpeed { get => ps.simulationSpeed; set => ps.simulationSpeed = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value.constantMax; }
            public float rateOverTimeMultiplier { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem ps; internal ShapeModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.shapeEnabled; set => ps.shapeEnabled = value; }
            public float radius { get => ps.shapeRadius; set => ps.shapeRadius = value; }
        }
        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        internal override void Activated() { if (playOnAwake) Play(false); }
        double Now => Time.timeAsDouble;
        float Life => Math.Max(startLifetime.constantMax, startLifetime.constantMin);
        void Refresh()
        {
            if (!playing) return;
            if (emittingFlag && !loop && Now - playStart >= duration / Math.Max(simulationSpeed, 1e-6f)) { emittingFlag = false; stopTime = playStart + duration; }
            if (!emittingFlag && Now - stopTime >= Life) { playing = false; emitted = 0; }
        }
        public bool isPlaying { get { Refresh(); return playing; } }
        public bool isEmitting { get { Refresh(); return playing && emittingFlag; } }
        public bool isStopped => !isPlaying;
        public bool isPaused => false;
        public float time => playing ? (float)(Now - playStart) : 0f;
        public int particleCount
        {
            get
            {
                Refresh();
                if (!playing) return 0;
                double since = Math.Min(Now - playStart, double.IsNaN(stopTime) ? double.MaxValue : stopTime - playStart);
                int fromRate = emissionEnabled ? (int)(rateOverTime * Math.Min(since, Life)) : 0;
                return Math.Min(maxParticles, emitted + fromRate);
            }
        }
        IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Targets(withChildren)) { p.playing = p.emittingFlag = true; p.playStart = p.Now; p.stopTime = double.NaN; } }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Targets(withChildren))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { p.playing = p.emittingFlag = false; p.emitted = 0; }
                else if (p.emittingFlag) { p.emittingFlag = false; p.stopTime = p.Now; }
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Targets(withChildren)) { p.emitted = 0; if (p.playing) p.playStart = p.Now; } }
        public void Emit(int count)
        {
            if (!playing) { playing = true; emittingFlag = false; playStart = stopTime = Now; }
            emitted += count;
        }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
    }
    public struct AnimatorStateInfo
    {
        internal int hash, fullHash; internal float norm, len, spd;
        public float normalizedTime => norm;
        public float length => len;
        public float speed => spd;
        public int shortNameHash => hash;
        public int fullPathHash => fullHash;
        public bool loop => true;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == hash || h == fullHash; }
    }
    public struct AnimatorTransitionInfo
    {
        internal float norm, dur; internal int hash;
        public float normalizedTime => norm;
        public float duration => dur;
        public int nameHash => hash;
    }
    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        sealed class LayerState { public string current, next; public double start, nextStart; public float transition; }
        public List<string> layerNames = new List<string> { "Base Layer" };
        public List<string> stateNames = new List<string>();
        public float stateLength = 1f;
        [NonSerialized] readonly Dictionary<int, LayerState> layers = new Dictionary<int, LayerState>();
        [NonSerialized] readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        [NonSerialized] readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public int layerCount => layerNames.Count;
        public AnimatorControllerParameter[] parameters => declared.ToArray();
        public int parameterCount => declared.Count;
        public static int StringToHash(string name)
        {
            unchecked { int h = (int)2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return h; }
        }

        public int GetLayerIndex(string layerName) => layerNames.IndexOf(layerName);
        public string GetLayerName(int layerIndex) => layerIndex >= 0 && layerIndex < layerNames.Count ? layerNames[layerIndex] : null;
        // the placeholder controller's layers start at full weight
        public float GetLayerWeight(int layerIndex) => weights.TryGetValue(layerIndex, out var w) ? w : layerIndex >= 0 && layerIndex < layerNames.Count ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) => weights[layerIndex] = weight;
        public bool HasState(int layerIndex, int stateID)
            => layerIndex >= 0 && layerIndex < layerNames.Count && (stateNames.Any(n => StringToHash(n) == stateID || StringToHash(layerNames[layerIndex] + "." + n) == stateID)
               || layers.TryGetValue(layerIndex, out var l) && (StringToHash(l.current) == stateID || StringToHash(l.next) == stateID));

        LayerState Layer(int layer)
        {
            if (layer < 0) layer = 0;
            if (!layers.TryGetValue(layer, out var l)) layers[layer] = l = new LayerState();
            if (l.next != null && Time.timeAsDouble - l.nextStart >= l.transition) { l.current = l.next; l.start = l.nextStart; l.next = null; }
            return l;
        }
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var l = Layer(layer);
            l.current = stateName; l.next = null;
            l.start = Time.timeAsDouble - (float.IsInfinity(normalizedTime) ? 0 : normalizedTime * stateLength / Math.Max(speed, 1e-6f));
        }
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(NameOf(stateNameHash, layer), layer, normalizedTime);
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => Play(stateName, layer, float.IsInfinity(fixedTime) ? fixedTime : fixedTime / stateLength);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            var l = Layer(layer);
            if (l.current == null || fixedTransitionDuration <= 0) { Play(stateName, layer, fixedTimeOffset / stateLength); return; }
            l.next = stateName; l.nextStart = Time.timeAsDouble - fixedTimeOffset; l.transition = fixedTransitionDuration;
        }
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
            => CrossFadeInFixedTime(stateName, normalizedTransitionDuration * stateLength, layer, float.IsInfinity(normalizedTimeOffset) ? 0 : normalizedTimeOffset * stateLength);
        string NameOf(int hash, int layer) => stateNames.FirstOrDefault(n => StringToHash(n) == hash) ?? "#" + hash;

        AnimatorStateInfo Info(string state, double start, int layer)
        {
            if (state == null) return default;
            string ln = GetLayerName(layer < 0 ? 0 : layer) ?? "";
            return new AnimatorStateInfo { hash = StringToHash(state), fullHash = StringToHash(ln + "." + state), len = stateLength, spd = speed, norm = (float)((Time.timeAsDouble - start) * speed / stateLength) };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var l = Layer(layerIndex); return Info(l.current, l.start, layerIndex); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { var l = Layer(layerIndex); return Info(l.next, l.nextStart, layerIndex); }
        public bool IsInTransition(int layerIndex) => Layer(layerIndex).next != null;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            return l.next == null ? default : new AnimatorTransitionInfo { dur = l.transition, hash = StringToHash(l.next), norm = (float)((Time.timeAsDouble - l.nextStart) / l.transition) };
        }
        // a placeholder controller holds no clips
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => 0;
        public int GetNextAnimatorClipInfoCount(int layerIndex) => 0;

        void Set(string name, object v, AnimatorControllerParameterType type)
        {
            if (!declared.Any(p => p.name == name)) declared.Add(new AnimatorControllerParameter { name = name, type = type });
            values[name] = v;
        }
        T Get<T>(string name)
        {
            if (values.TryGetValue(name, out var v) && v is T t) return t;
            var p = declared.FirstOrDefault(d => d.name == name);
            object def = p == null ? null : p.type == AnimatorControllerParameterType.Float ? p.defaultFloat : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : (object)p.defaultBool;
            return def is T d2 ? d2 : default;
        }
        string ParamName(int id) => declared.Select(p => p.name).FirstOrDefault(n => StringToHash(n) == id) ?? "#" + id;
        public void SetFloat(string name, float value) => Set(name, value, AnimatorControllerParameterType.Float);
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public void SetFloat(int id, float value) => SetFloat(ParamName(id), value);
        public float GetFloat(string name) => Get<float>(name);
        public float GetFloat(int id) => GetFloat(ParamName(id));
        public void SetBool(string name, bool value) => Set(name, value, AnimatorControllerParameterType.Bool);
        public void SetBool(int id, bool value) => SetBool(ParamName(id), value);
        public bool GetBool(string name) => Get<bool>(name);
        public bool GetBool(int id) => GetBool(ParamName(id));
        public void SetInteger(string name, int value) => Set(name, value, AnimatorControllerParameterType.Int);
        public void SetInteger(int id, int value) => SetInteger(ParamName(id), value);
        public int GetInteger(string name) => Get<int>(name);
        public int GetInteger(int id) => GetInteger(ParamName(id));
        public void SetTrigger(string name) => Set(name, true, AnimatorControllerParameterType.Trigger);
        public void ResetTrigger(string name) => Set(name, false, AnimatorControllerParameterType.Trigger);
        public void Rebind() { layers.Clear(); values.Clear(); }
        public void Update(float deltaTime) { }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = Color.black;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public float aspect => (float)Screen.width / Screen.height;
        public static Camera main => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).OrderByDescending(c => c.CompareTag("MainCamera")).FirstOrDefault();
        public static Camera[] allCameras => Object.FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = transform.InverseTransformDirection(p - transform.position);
            float h = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), z = Math.Abs(l.z) < 1e-6f ? 1e-6f : l.z;
            return new Vector3(0.5f + l.x / (z * h * aspect) * 0.5f, 0.5f + l.y / (z * h) * 0.5f, l.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p) { var v = WorldToViewportPoint(p); return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z); }
        public Ray ViewportPointToRay(Vector3 v)
        {
            float h = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var d = new Vector3((v.x - 0.5f) * 2 * h * aspect, (v.y - 0.5f) * 2 * h, 1);
            return new Ray(transform.position, transform.TransformDirection(d));
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
        public Vector3 ViewportToWorldPoint(Vector3 v) => ViewportPointToRay(v).GetPoint(v.z);
        public Vector3 ScreenToWorldPoint(Vector3 p) => ViewportToWorldPoint(new Vector3(p.x / pixelWidth, p.y / pixelHeight, p.z));
    }

    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> specs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> built = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        string path;

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
            var full = Path.GetFullPath(path);
            if (loaded.ContainsKey(full)) { Debug.LogError($"The AssetBundle '{path}' can't be loaded because another AssetBundle with the same files is already loaded."); return null; }
            var b = new AssetBundle { name = Path.GetFileName(path), path = full };
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var head = line.Split('|')[0].Trim();
                int sp = head.IndexOf(' ');
                if (sp < 0) { Debug.LogWarning($"{b.name}: bad line '{line}'"); continue; }
                b.specs[head.Substring(sp + 1).Trim()] = line;
            }
            loaded[full] = b;
            return b;
        }
        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.Values.ToArray();
        public void Unload(bool unloadAllLoadedObjects)
        {
            loaded.Remove(path);
            if (unloadAllLoadedObjects) foreach (var o in built.Values) DestroyImmediate(o);
            built.Clear();
        }
        public bool Contains(string name) => Key(name) != null;
        public string[] GetAllAssetNames() => specs.Keys.ToArray();
        string Key(string name)
        {
            if (name == null) return null;
            if (specs.ContainsKey(name)) return name;
            var shortName = Path.GetFileNameWithoutExtension(name);
            return specs.ContainsKey(shortName) ? shortName : null;
        }
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            var key = Key(name);
            if (key == null) return null;
            if (!built.TryGetValue(key, out var o) || !o) built[key] = o = Build(key, specs[key]);
            return o != null && type.IsInstanceOfType(o) ? o : null;
        }
        public T[] LoadAllAssets<T>() where T : Object => specs.Keys.Select(LoadAsset<T>).Where(o => o != null).ToArray();
        public Object[] LoadAllAssets() => specs.Keys.Select(k => LoadAsset(k)).Where(o => o != null).ToArray();

        static Object Build(string name, string line)
        {
            var parts = line.Split('|');
            var kind = parts[0].Trim().Split(' ')[0];
            switch (kind)
            {
                case "GameObject":
                    var go = new GameObject(name);
                    go.transform.SetParent(PrefabRoot, false);
                    if (parts.Length > 1) AddComponents(go, parts[1].Split(','));
                    if (parts.Length > 2)
                        foreach (var entry in parts[2].Split(','))
                        {
                            var e = entry.Trim();
                            if (e.Length == 0) continue;
                            int colon = e.IndexOf(':');
                            var childPath = colon < 0 ? e : e.Substring(0, colon);
                            var t = go.transform;
                            foreach (var seg in childPath.Split('/').Select(s => s.Trim()).Where(s => s.Length > 0))
                            {
                                var c = t.Find(seg);
                                if (c == null) { c = new GameObject(seg).transform; c.SetParent(t, false); }
                                t = c;
                            }
                            if (colon >= 0) AddComponents(t.gameObject, e.Substring(colon + 1).Split('+'));
                        }
                    // a fourth part names the layers of the placeholder's animator controller
                    if (parts.Length > 3 && go.GetComponent<Animator>() is Animator animator)
                        animator.layerNames.AddRange(parts[3].Split(';').Select(l => l.Trim()).Where(l => l.Length > 0 && !animator.layerNames.Contains(l)));
                    return go;
                case "Material": return new Material(Shader.Find("Standard")) { name = name };
                case "Texture":
                case "Texture2D": return new Texture2D(64, 64) { name = name };
                case "Sprite": var tex = new Texture2D(64, 64) { name = name }; var sp = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f); sp.name = name; return sp;
                case "Shader": return Shader.Find(name);
                case "Mesh": return new Mesh { name = name };
                default:
                    var type = FindType(kind, typeof(Object));
                    if (type == null || typeof(Component).IsAssignableFrom(type) || type.IsAbstract) { Debug.LogWarning($"AssetBundle: unknown asset kind '{kind}' for {name}"); return null; }
                    var o = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : (Object)EngineLoop.Create(type);
                    o.name = name;
                    return o;
            }
        }
        static void AddComponents(GameObject go, IEnumerable<string> names)
        {
            foreach (var raw in names)
            {
                var n = raw.Trim();
                if (n.Length == 0) continue;
                var t = FindType(n, typeof(Component));
                if (t == null) Debug.LogWarning($"AssetBundle: unknown component '{n}' on {go.name}");
                else go.AddComponent(t);
            }
        }
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();
        internal static Type FindType(string name, Type baseType)
        {
            if (typeCache.TryGetValue(name, out var hit) && hit != null && baseType.IsAssignableFrom(hit)) return hit;
            var asms = new[] { typeof(Object).Assembly }.Concat(AppDomain.CurrentDomain.GetAssemblies().Where(a => a != typeof(Object).Assembly));
            foreach (var a in asms)
            {
                Type[] types;
                try { types = a.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { types = e.Types.Where(x => x != null).ToArray(); }
                var t = types.FirstOrDefault(x => (x.Name == name || x.FullName == name) && baseType.IsAssignableFrom(x) && !x.IsAbstract && !x.ContainsGenericParameters);
                if (t != null) return typeCache[name] = t;
            }
            return null;
        }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result; readonly bool valid;
        internal AsyncOperationHandle(TObject result) { this.result = result; valid = true; }
        public TObject Result => result;
        public bool IsDone => valid;
        public bool IsValid() => valid;
        public float PercentComplete => valid ? 1f : 0f;
        public AsyncOperationStatus Status => !valid ? AsyncOperationStatus.None : result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
        public TObject WaitForCompletion() => result;
        public event Action<AsyncOperationHandle<TObject>> Completed { add => value?.Invoke(this); remove { } }
        public System.Threading.Tasks.Task<TObject> Task => System.Threading.Tasks.Task.FromResult(result);
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        static readonly Dictionary<string, object> registry = new Dictionary<string, object>();
        public static Func<string, Type, object> resolver;
        public static void Register(string key, object asset) => registry[key] = asset;
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var k = key is AssetReference r ? r.RuntimeKey as string : key as string ?? key?.ToString();
            object found = null;
            if (k != null && registry.TryGetValue(k, out var a) && a is TObject && (!(a is Object uo) || uo)) found = a;
            else if (k != null && resolver != null) found = resolver(k, typeof(TObject));
            if (!(found is TObject t)) { Debug.LogError($"InvalidKeyException: No Location found for Key={k}, Type={typeof(TObject).Name}"); t = default; }
            return new AsyncOperationHandle<TObject>(t);
        }
        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
        public static void Release<TObject>(TObject obj) { }
    }

    [Serializable]
    public class AssetReference
    {
        public AssetReference() : this("") { }
        public AssetReference(string guid) { AssetGUID = guid ?? ""; }
        public string AssetGUID { get; }
        public virtual object RuntimeKey => AssetGUID;
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);
        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>() => Addressables.LoadAssetAsync<TObject>(RuntimeKey);
        public override string ToString() => "[" + AssetGUID + "]";
    }
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
    }
    public class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject(string guid) : base(guid) { } }
    public class AssetReferenceTexture : AssetReferenceT<Texture> { public AssetReferenceTexture(string guid) : base(guid) { } }
}
