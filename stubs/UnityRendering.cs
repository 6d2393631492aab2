// Stand-in fuer die Unity-Engine (UnityEngine, UnityEngine.Audio, UnityEngine.Rendering): Materialien,
// Shader, Renderer, Licht, Partikel, Ton, Mixer und AssetBundle - jedes haelt, was gesetzt wird; es wird
// nichts gezeichnet und nichts abgespielt. Das AssetBundle liest den Text-Platzhalter src/Assets/peakblackjack.bundle.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly Dictionary<string, float> _exposed = new Dictionary<string, float>();
        internal readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        public AudioMixer(string name) { this.name = name; }

        /// <summary>
        /// Any name is accepted and true is always returned. Unity returns false when the mixer has
        /// no exposed parameter of that name, and Unity's GetFloat reads the parameter's current
        /// value even before it is set.
        /// </summary>
        public bool SetFloat(string name, float value) { _exposed[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _exposed.TryGetValue(name, out value);

        /// <summary>Gruppen, deren Name den Teilpfad enthaelt.</summary>
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.Where(g => g.name.IndexOf(subPath, StringComparison.Ordinal) >= 0).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; }

        public AudioMixerGroup(AudioMixer mixer, string name)
        {
            audioMixer = mixer;
            this.name = name;
            mixer.groups.Add(this);
        }
    }
}

namespace UnityEngine
{
    public class Texture : Object { }

    public class Shader : Object
    {
        /// <summary>
        /// Find creates and caches a shader for any name, so it never gives null. Unity returns
        /// null for a shader it cannot find.
        /// </summary>
        static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();

        internal Shader(string name) { this.name = name; }

        /// <summary>Ein Shader je Name.</summary>
        public static Shader Find(string name) =>
            Loaded.TryGetValue(name, out var shader) ? shader : Loaded[name] = new Shader(name);
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> _properties;
        readonly HashSet<string> _keywords;
        readonly Dictionary<string, string> _tags;
        public Shader shader;
        public int renderQueue;
        public Vector2 mainTextureScale = new Vector2(1f, 1f);
        public Vector2 mainTextureOffset;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            _properties = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
            _tags = new Dictionary<string, string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            mainTextureScale = source.mainTextureScale;
            mainTextureOffset = source.mainTextureOffset;
            _properties = new Dictionary<string, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
            _tags = new Dictionary<string, string>(source._tags);
        }

        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public float GetFloat(string name) => _properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetInt(string name, int value) => _properties[name] = (float)value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) => _colors[name] = value;
    }

    public class Renderer : Component
    {
        Material[] _materials = new Material[0];
        MaterialPropertyBlock _block;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;

        /// <summary>Wie in Unity: lesen und setzen arbeiten mit Kopien des Felds.</summary>
        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                var materials = _materials.Length > 0 ? sharedMaterials : new Material[1];
                materials[0] = value;
                _materials = materials;
            }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties;
    }

    public class MeshRenderer : Renderer { }
    public class ParticleSystemRenderer : Renderer { }

    public class Light : Component
    {
        public float intensity = 1f;
        public Color color = Color.white;
    }

    public class ParticleSystem : Component
    {
        MinMaxGradient _startColor;
        public bool isPlaying { get; private set; }
        public MainModule main => new MainModule(this);

        public void Play(bool withChildren = true) => isPlaying = true;

        public struct MainModule
        {
            readonly ParticleSystem _system;
            internal MainModule(ParticleSystem system) { _system = system; }
            public MinMaxGradient startColor { get => _system._startColor; set => _system._startColor = value; }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    public class AudioClip : Object
    {
        float[] _data = new float[0];
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples => _data.Length / Math.Max(1, channels);

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        /// <summary>
        /// Data past the end of the clip is dropped here. Unity's SetData wraps the remainder
        /// around to the start of the clip.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Component
    {
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public AudioClip clip;
        public float time, volume = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Once set, isPlaying stays true here because no playback time advances. Unity clears it
        /// when a non-looping clip ends. PlayOneShot changes nothing here, whereas in Unity the
        /// source reports playing during a one-shot.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
    }

    public class RectTransform
    {
        public Vector2 sizeDelta;
    }

    /// <summary>
    /// Liest den Text-Platzhalter statt Unitys Binaerformat: je Zeile
    /// <c>Pfad/Des/Objekts [x y z] [renderer:MAT,MAT] [particles] [light]</c>; # leitet Kommentare ein.
    /// Die Wurzeln sind Prefabs ausserhalb jeder Szene; je Materialname ein gemeinsames Material.
    /// </summary>
    public class AssetBundle : Object
    {
        readonly List<GameObject> _roots = new List<GameObject>();

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            var bundle = new AssetBundle();
            var shader = new Shader("Universal Render Pipeline/Lit");
            var materials = new Dictionary<string, Material>();
            foreach (var raw in Encoding.UTF8.GetString(binary).Split('\n'))
            {
                var parts = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#", StringComparison.Ordinal)) continue;
                var go = bundle.Path(parts[0]);
                int k = 1;
                if (parts.Length >= 4 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x))
                {
                    go.transform.localPosition = new Vector3(x, Parse(parts[2]), Parse(parts[3]));
                    k = 4;
                }
                for (; k < parts.Length; k++)
                {
                    // A single unrecognised token makes the whole load return null, not just that
                    // line.
                    if (parts[k].StartsWith("renderer:", StringComparison.Ordinal))
                        go.AddComponent<MeshRenderer>().sharedMaterials = parts[k].Substring(9).Split(',')
                            .Select(n => materials.TryGetValue(n, out var m) ? m : materials[n] = new Material(shader) { name = n }).ToArray();
                    else if (parts[k] == "particles") { go.AddComponent<ParticleSystem>(); go.AddComponent<ParticleSystemRenderer>(); }
                    else if (parts[k] == "light") go.AddComponent<Light>();
                    else return null;
                }
            }
            return bundle._roots.Count > 0 ? bundle : null;
        }

        static float Parse(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        GameObject Path(string path)
        {
            Transform parent = null;
            foreach (var part in path.Split('/'))
            {
                var found = parent != null ? parent.Find(part) : _roots.Find(r => r.name == part)?.transform;
                if (found == null)
                {
                    var go = new GameObject(part) { scene0 = default };
                    if (parent != null) go.transform.SetParent(parent, false);
                    else _roots.Add(go);
                    found = go.transform;
                }
                parent = found;
            }
            return parent.gameObject;
        }

        public T LoadAsset<T>(string name) where T : Object => _roots.Find(r => r.name == name) as T;

        /// <summary>
        /// The names returned are root object names as written in the text. Unity returns lowercase
        /// asset paths, so LoadAsset here matches only an exact root name.
        /// </summary>
        public string[] GetAllAssetNames() => _roots.Select(r => r.name).ToArray();
    }
}
