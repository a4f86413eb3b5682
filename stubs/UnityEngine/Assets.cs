// Stand-in for the Unity engine (assets and rendering components): textures, materials with real properties, renderers, lights, particle systems, an Animator state store, Camera, the plain-text placeholder AssetBundle and Addressables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Clamp = 1 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// The format and mip flag are ignored and no pixel storage is made, while Unity allocates
        /// a texture of that format, with mipmaps when mipChain is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { base.width = width; base.height = height; }
        static Texture2D white;
        public static Texture2D whiteTexture => white ?? (white = new Texture2D(4, 4) { name = "UnityWhite" });
        // nothing reads pixels back
        public void SetPixel(int x, int y, Color color) { }
        /// <summary>
        /// Does nothing here, while Unity uploads the pixels set since the last call to the GPU.
        /// </summary>
        public void Apply() { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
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
        public readonly HashSet<string> declaredProperties = new HashSet<string>();
        /// <summary>
        /// Any non-empty name yields a shader, made on first use and reused after that, while Unity
        /// returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>();
        readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            CopyPropertiesFromMaterial(source);
        }
        public void CopyPropertiesFromMaterial(Material m)
        {
            foreach (var kv in m.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in m.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in m.textures) textures[kv.Key] = kv.Value;
        }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// Also true for any name already set on this material, even if the shader does not declare
        /// it, while Unity asks only the shader.
        /// </summary>
        public bool HasProperty(string name) => floats.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name) || shader != null && shader.declaredProperties.Contains(name);
        public void SetFloat(string name, float v) => floats[name] = v;
        public void SetColor(string name, Color c) => vectors[name] = c;
        public Color GetColor(string name) => vectors.TryGetValue(name, out var v) ? (Color)v : default;
        public void SetTexture(string name, Texture t) => textures[name] = t;
        public Texture GetTexture(string name) => textures.TryGetValue(name, out var t) ? t : null;
        /// <summary>
        /// Does nothing here, while Unity turns the keyword on for the material's shader.
        /// </summary>
        public void EnableKeyword(string k) { }
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetFloat(string name, float v) => values[name] = v;
        public void SetColor(string name, Color v) => values[name] = v;
        internal void CopyFrom(MaterialPropertyBlock o) { values.Clear(); foreach (var kv in o.values) values[kv.Key] = kv.Value; }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        [NonSerialized] MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) sharedMaterials = new[] { value }; else mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (block != null) properties.CopyFrom(block); else properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block = null; else (block ?? (block = new MaterialPropertyBlock())).CopyFrom(properties); }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
    }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
    public sealed class LineRenderer : Renderer
    {
    }
    public sealed class TrailRenderer : Renderer
    {
        public int positionCount { get; private set; }
        public void Clear() => positionCount = 0;
    }
    public sealed class ParticleSystemRenderer : Renderer { }
    public sealed class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public struct MinMaxCurve
    {
        public float constantMin, constantMax;
        public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }

    public sealed class ParticleSystem : Component
    {
        internal float duration = 5f, simulationSpeed = 1f;
        internal bool loop = true, playOnAwake = true, emissionEnabled = true;
        internal MinMaxCurve startLifetime = 5f;
        [NonSerialized] bool playing, emittingFlag;
        [NonSerialized] double playStart = double.NaN, stopTime = double.NaN;
        public struct EmissionModule
        {
            readonly ParticleSystem ps; internal EmissionModule(ParticleSystem p) { ps = p; }
            public bool enabled { get => ps.emissionEnabled; set => ps.emissionEnabled = value; }
        }
        public EmissionModule emission => new EmissionModule(this);

        internal override void Activated() { if (playOnAwake) Play(false); }
        double Now => Time.timeAsDouble;
        float Life => Math.Max(startLifetime.constantMax, startLifetime.constantMin);
        void Refresh()
        {
            if (!playing) return;
            if (emittingFlag && !loop && Now - playStart >= duration / Math.Max(simulationSpeed, 1e-6f)) { emittingFlag = false; stopTime = playStart + duration; }
            if (!emittingFlag && Now - stopTime >= Life) playing = false;
        }
        public bool isPlaying { get { Refresh(); return playing; } }
        IEnumerable<ParticleSystem> Targets(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (var p in Targets(withChildren)) { p.playing = p.emittingFlag = true; p.playStart = p.Now; p.stopTime = double.NaN; } }
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var p in Targets(withChildren))
            {
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.playing = p.emittingFlag = false;
                else if (p.emittingFlag) { p.emittingFlag = false; p.stopTime = p.Now; }
            }
        }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var p in Targets(withChildren)) if (p.playing) p.playStart = p.Now; }
    }

    public enum AnimatorCullingMode { AlwaysAnimate }
    public sealed class AnimatorControllerParameter
    {
        public string name { get; set; }
    }
    public struct AnimatorStateInfo
    {
        internal int hash, fullHash; internal float norm;
        public float normalizedTime => norm;
        public bool IsName(string name) { int h = Animator.StringToHash(name); return h == hash || h == fullHash; }
    }
    public struct AnimatorTransitionInfo
    {
        internal float norm;
        public float normalizedTime => norm;
    }

    public class Animator : Behaviour
    {
        sealed class LayerState { public string current, next; public double start, nextStart; public float transition; }
        public List<string> layerNames = new List<string> { "Base Layer" };
        public List<string> stateNames = new List<string>();
        public float stateLength = 1f;
        [NonSerialized] readonly Dictionary<int, LayerState> layers = new Dictionary<int, LayerState>();
        List<AnimatorControllerParameter> declared = new List<AnimatorControllerParameter>();
        [NonSerialized] readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public AnimatorCullingMode cullingMode { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => declared.ToArray();
        public static int StringToHash(string name)
        {
            unchecked { int h = (int)2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return h; }
        }

        public int GetLayerIndex(string layerName) => layerNames.IndexOf(layerName);
        public string GetLayerName(int layerIndex) => layerIndex >= 0 && layerIndex < layerNames.Count ? layerNames[layerIndex] : null;
        // the placeholder controller's layers start at full weight
        public float GetLayerWeight(int layerIndex) => layerIndex >= 0 && layerIndex < layerNames.Count ? 1f : 0f;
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
        /// <summary>
        /// A negative layer falls to layer 0 inside Layer, while Unity with layer -1 plays the
        /// first state of that name found in any layer.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity)
        {
            var l = Layer(layer);
            l.current = stateName; l.next = null;
            l.start = Time.timeAsDouble - (float.IsInfinity(normalizedTime) ? 0 : normalizedTime * stateLength / Math.Max(speed, 1e-6f));
        }
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f, float normalizedTransitionTime = 0f)
        {
            var l = Layer(layer);
            if (l.current == null || fixedTransitionDuration <= 0) { Play(stateName, layer, fixedTimeOffset / stateLength); return; }
            l.next = stateName; l.nextStart = Time.timeAsDouble - fixedTimeOffset; l.transition = fixedTransitionDuration;
        }

        AnimatorStateInfo Info(string state, double start, int layer)
        {
            if (state == null) return default;
            string ln = GetLayerName(layer < 0 ? 0 : layer) ?? "";
            return new AnimatorStateInfo { hash = StringToHash(state), fullHash = StringToHash(ln + "." + state), norm = (float)((Time.timeAsDouble - start) * speed / stateLength) };
        }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) { var l = Layer(layerIndex); return Info(l.current, l.start, layerIndex); }
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) { var l = Layer(layerIndex); return Info(l.next, l.nextStart, layerIndex); }
        public bool IsInTransition(int layerIndex) => Layer(layerIndex).next != null;
        public AnimatorTransitionInfo GetAnimatorTransitionInfo(int layerIndex)
        {
            var l = Layer(layerIndex);
            return l.next == null ? default : new AnimatorTransitionInfo { norm = (float)((Time.timeAsDouble - l.nextStart) / l.transition) };
        }
        // a placeholder controller holds no clips
        public int GetCurrentAnimatorClipInfoCount(int layerIndex) => 0;
        public int GetNextAnimatorClipInfoCount(int layerIndex) => 0;

        /// <summary>
        /// Writing a parameter that was never declared adds it to parameters, while Unity leaves
        /// the list unchanged and warns that the parameter does not exist.
        /// </summary>
        void Set(string name, object v)
        {
            if (!declared.Any(p => p.name == name)) declared.Add(new AnimatorControllerParameter { name = name });
            values[name] = v;
        }
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetBool(string name, bool value) => Set(name, value);
        public bool GetBool(string name) => values.TryGetValue(name, out var v) && v is bool b && b;
    }
    public sealed class Camera : Behaviour
    {
    }

    public sealed class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> specs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Object> built = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        string path;

        /// <summary>
        /// Reads the file as text instead of a built archive: blank and '#' lines are skipped, and
        /// each other line is stored under the text after the first space of its part before the
        /// first '|', with the first word later choosing what Build makes.
        /// </summary>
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
        string Key(string name)
        {
            if (name == null) return null;
            if (specs.ContainsKey(name)) return name;
            var shortName = Path.GetFileNameWithoutExtension(name);
            return specs.ContainsKey(shortName) ? shortName : null;
        }
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            var key = Key(name);
            if (key == null) return null;
            if (!built.TryGetValue(key, out var o) || !o) built[key] = o = Build(key, specs[key]);
            return o != null && type.IsInstanceOfType(o) ? o : null;
        }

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
                            foreach (var part in childPath.Split('/'))
                            {
                                // a child may give its local position after '@': "name@x y z"
                                int at = part.IndexOf('@');
                                var seg = (at < 0 ? part : part.Substring(0, at)).Trim();
                                if (seg.Length == 0) continue;
                                var c = t.Find(seg);
                                if (c == null) { c = new GameObject(seg).transform; c.SetParent(t, false); }
                                if (at >= 0)
                                {
                                    var xyz = part.Substring(at + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                        .Select(n => float.Parse(n, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                                    c.localPosition = new Vector3(xyz[0], xyz[1], xyz[2]);
                                }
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
    public struct AsyncOperationHandle<TObject>
    {
        readonly TObject result; readonly bool valid;
        internal AsyncOperationHandle(TObject result) { this.result = result; valid = true; }
        public TObject WaitForCompletion() => result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        static readonly Dictionary<string, object> registry = new Dictionary<string, object>();
        public static Func<string, Type, object> resolver;
        /// <summary>
        /// Resolves at once, first from registry and then from resolver, so WaitForCompletion never
        /// waits. An unknown key only logs and gives a handle holding default, while Unity gives a
        /// failed handle whose operation exception is an InvalidKeyException.
        /// </summary>
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var k = key is AssetReference r ? r.RuntimeKey as string : key as string ?? key?.ToString();
            object found = null;
            if (k != null && registry.TryGetValue(k, out var a) && a is TObject && (!(a is Object uo) || uo)) found = a;
            else if (k != null && resolver != null) found = resolver(k, typeof(TObject));
            if (!(found is TObject t)) { Debug.LogError($"InvalidKeyException: No Location found for Key={k}, Type={typeof(TObject).Name}"); t = default; }
            return new AsyncOperationHandle<TObject>(t);
        }
    }

    [Serializable]
    public class AssetReference
    {
        public AssetReference(string guid) { AssetGUID = guid ?? ""; }
        public string AssetGUID { get; }
        public virtual object RuntimeKey => AssetGUID;
        public override string ToString() => "[" + AssetGUID + "]";
    }
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
    }
}
