// Stand-in for the Unity engine's rendering, animation and audio types (UnityEngine is not
// available here). Nothing is drawn: meshes, materials, textures and animators hold their data
// as plain values so code that builds and reads them runs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Lines = 3 }
    public enum TextureFormat { Alpha8 = 1, ARGB32 = 5, RGB24 = 3, RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        List<int>[] subs = { new List<int>() };
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;
        public int subMeshCount
        {
            get => subs.Length;
            set { var n = new List<int>[Math.Max(value, 0)]; for (int i = 0; i < n.Length; i++) n[i] = i < subs.Length ? subs[i] : new List<int>(); subs = n; }
        }
        public int[] triangles { get { var all = new List<int>(); foreach (var s in subs) all.AddRange(s); return all.ToArray(); } set { subMeshCount = 1; subs[0] = new List<int>(value); } }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => vertices = v;
        public void SetNormals(List<Vector3> v) => normals = v.ToArray();
        public void SetNormals(Vector3[] v) => normals = v;
        public void SetUVs(int ch, List<Vector2> v) { if (ch == 0) uv = v.ToArray(); }
        public void SetUVs(int ch, Vector2[] v) { if (ch == 0) uv = v; }
        public void SetColors(List<Color> c) => colors = c.ToArray();
        public void SetTriangles(int[] t, int sub) { if (sub >= subs.Length) subMeshCount = sub + 1; subs[sub] = new List<int>(t); }
        public void SetTriangles(List<int> t, int sub) => SetTriangles(t.ToArray(), sub);
        public void SetTriangles(int[] t, int sub, bool calculateBounds) { SetTriangles(t, sub); if (calculateBounds) RecalculateBounds(); }
        public void SetTriangles(List<int> t, int sub, bool calculateBounds) => SetTriangles(t.ToArray(), sub, calculateBounds);
        public void SetTriangles(int[] t, int sub, bool calculateBounds, int baseVertex) { var s = new int[t.Length]; for (int i = 0; i < t.Length; i++) s[i] = t[i] + baseVertex; SetTriangles(s, sub, calculateBounds); }
        public void SetIndices(int[] t, MeshTopology top, int sub) => SetTriangles(t, sub);
        public int[] GetTriangles(int sub) => subs[sub].ToArray();
        public int[] GetIndices(int sub) => GetTriangles(sub);
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(vertices[0], Vector3.zero); foreach (var v in vertices) b.Encapsulate(v); bounds = b;
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[vertices.Length];
            foreach (var s in subs)
                for (int i = 0; i + 2 < s.Count; i += 3)
                {
                    var f = Vector3.Cross(vertices[s[i + 1]] - vertices[s[i]], vertices[s[i + 2]] - vertices[s[i]]);
                    n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
        public void RecalculateTangents() => tangents = new Vector4[vertices.Length];
        public void UploadMeshData(bool noLongerReadable) { }
        public void Clear() { vertices = new Vector3[0]; normals = new Vector3[0]; uv = new Vector2[0]; subs = new[] { new List<int>() }; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>();
        public bool isSupported => true;
        /// <summary>Every shader name resolves: the stand-in renderer draws nothing.</summary>
        public static Shader Find(string n) { if (!known.TryGetValue(n, out var s)) known[n] = s = new Shader { name = n }; return s; }
        public static int PropertyToID(string n) => n.GetHashCode();
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Material(Shader s) { shader = s; name = s != null ? s.name : ""; }
        public Material(Material m) { shader = m.shader; name = m.name; renderQueue = m.renderQueue; foreach (var kv in m.props) props[kv.Key] = kv.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public bool HasProperty(string n) => true;
        public void SetFloat(string n, float v) => props[n] = v;
        public float GetFloat(string n) => props.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInt(string n, int v) => props[n] = (float)v;
        public void SetColor(string n, Color c) => props[n] = c;
        public Color GetColor(string n) => props.TryGetValue(n, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string n, Texture t) => props[n] = t;
        public Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
        public void SetVector(string n, Vector4 v) => props[n] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string k, string v) => props["tag:" + k] = v;
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        Color[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int w, int h) : this(w, h, TextureFormat.RGBA32, true) { }
        public Texture2D(int w, int h, TextureFormat f, bool mip) { width = w; height = h; format = f; pixels = new Color[w * h]; }
        public Texture2D(int w, int h, TextureFormat f, bool mip, bool linear) : this(w, h, f, mip) { }
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); var c = new Color[16]; for (int i = 0; i < 16; i++) c[i] = Color.white; t.SetPixels(c); return t; } }
        internal void Resize(int w, int h, Color[] px) { width = w; height = h; pixels = px; }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color GetPixelBilinear(float u, float v) => GetPixel((int)(u * width), (int)(v * height));
        public void SetPixels(Color[] c) { pixels = (Color[])c.Clone(); }
        public void SetPixels32(Color32[] c) { pixels = Array.ConvertAll(c, x => (Color)x); }
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(pixels, x => (Color32)x);
        public void Apply() { }
        public void Apply(bool mips) { }
        public void Apply(bool mips, bool makeNoLongerReadable) { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu) => Create(t, r, pivot);
    }

    /// <summary>PNG decoding for Texture2D (8-bit grey, RGB, grey-alpha and RGBA, non-interlaced).</summary>
    public static class ImageConversion
    {
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                if (data == null || data.Length < 33 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
                int pos = 8, w = 0, h = 0, depth = 0, type = 0, interlace = 0;
                var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
                    string kind = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    int body = pos + 8;
                    if (kind == "IHDR") { w = Be(data, body); h = Be(data, body + 4); depth = data[body + 8]; type = data[body + 9]; interlace = data[body + 12]; }
                    else if (kind == "IDAT") idat.Write(data, body, len);
                    else if (kind == "IEND") break;
                    pos = body + len + 4;
                }
                int ch = type == 0 ? 1 : type == 2 ? 3 : type == 4 ? 2 : type == 6 ? 4 : 0;
                if (w <= 0 || h <= 0 || depth != 8 || ch == 0 || interlace != 0) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var bytes = raw.ToArray();
                int stride = w * ch;
                if (bytes.Length < (stride + 1) * h) return false;
                var prev = new byte[stride]; var cur = new byte[stride];
                var px = new Color[w * h];
                for (int y = 0; y < h; y++)
                {
                    int f = bytes[y * (stride + 1)];
                    for (int i = 0; i < stride; i++)
                    {
                        int x = bytes[y * (stride + 1) + 1 + i], a = i >= ch ? cur[i - ch] : 0, b = prev[i], c = i >= ch ? prev[i - ch] : 0;
                        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
                        int pred = f == 1 ? a : f == 2 ? b : f == 3 ? (a + b) / 2 : f == 4 ? (pa <= pb && pa <= pc ? a : pb <= pc ? b : c) : 0;
                        cur[i] = (byte)(x + pred);
                    }
                    for (int x = 0; x < w; x++)
                    {
                        int o = x * ch;
                        Color32 c32 = ch == 1 ? new Color32(cur[o], cur[o], cur[o], 255) : ch == 2 ? new Color32(cur[o], cur[o], cur[o], cur[o + 1])
                            : ch == 3 ? new Color32(cur[o], cur[o + 1], cur[o + 2], 255) : new Color32(cur[o], cur[o + 1], cur[o + 2], cur[o + 3]);
                        px[(h - 1 - y) * w + x] = c32;   // Unity rows run bottom-up
                    }
                    var t = prev; prev = cur; cur = t;
                }
                tex.Resize(w, h, px);
                return true;
            }
            catch (Exception) { return false; }
        }
        static int Be(byte[] d, int i) => d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3];
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set => mats = new[] { value }; }
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = value ?? new Material[0]; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds bounds
        {
            get
            {
                var mf = GetComponent<MeshFilter>(); var m = mf != null ? mf.sharedMesh : (this as SkinnedMeshRenderer)?.sharedMesh;
                var b = m != null ? m.bounds : new Bounds();
                return new Bounds(transform.TransformPoint(b.center), Vector3.Scale(b.size, transform.lossyScale));
            }
        }
        public int renderingLayerMask { get; set; }
        public bool forceRenderingOff { get; set; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
    }
    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public enum CameraClearFlags { Skybox = 1, Color = 2, Depth = 3, Nothing = 4 }
    public class Camera : Behaviour
    {
        public static Camera main { get { foreach (var c in Object.FindObjectsOfType<Camera>()) if (c.tag == "MainCamera") return c; return null; } }
        public float fieldOfView { get; set; } = 60f;
        public int cullingMask { get; set; } = -1;
        public float nearClipPlane { get; set; } = 0.1f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public float aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var s = WorldToScreenPoint(p);
            return new Vector3(s.x / Mathf.Max(1, Screen.width), s.y / Mathf.Max(1, Screen.height), s.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var l = transform.InverseTransformPoint(p);
            float f = Screen.height / 2f / Mathf.Max(1e-4f, (float)Math.Tan(fieldOfView * Mathf.Deg2Rad / 2f));
            float z = Math.Abs(l.z) < 1e-4f ? 1e-4f : l.z;
            return new Vector3(Screen.width / 2f + l.x / z * f, Screen.height / 2f + l.y / z * f, l.z);
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }
    public class RuntimeAnimatorController : Object { }
    /// <summary>Keeps the parameters set on it; no animation is evaluated.</summary>
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public void SetBool(string n, bool v) => values[n] = v;
        public bool GetBool(string n) => values.TryGetValue(n, out var v) && v is bool b && b;
        public void SetFloat(string n, float v) => values[n] = v;
        public float GetFloat(string n) => values.TryGetValue(n, out var v) && v is float f ? f : 0f;
        public void SetInteger(string n, int v) => values[n] = v;
        public int GetInteger(string n) => values.TryGetValue(n, out var v) && v is int i ? i : 0;
        public void SetTrigger(string n) => values[n] = true;
        public void ResetTrigger(string n) => values.Remove(n);
        public void Play(string state) => values["@state"] = state;
        public void Play(string state, int layer, float t) => Play(state);
        public void CrossFade(string state, float d) => Play(state);
        /// <summary>Layer names of the controller; index 0 is the base layer.</summary>
        public List<string> layerNames { get; } = new List<string> { "Base Layer" };
        readonly Dictionary<int, float> layerWeights = new Dictionary<int, float>();
        public int layerCount => layerNames.Count;
        public int GetLayerIndex(string layerName) => layerNames.IndexOf(layerName);
        public string GetLayerName(int index) => index >= 0 && index < layerNames.Count ? layerNames[index] : null;
        public void SetLayerWeight(int index, float w) => layerWeights[index] = w;
        public float GetLayerWeight(int index) => layerWeights.TryGetValue(index, out var w) ? w : (index == 0 ? 1f : 0f);
    }

    public class AudioClip : Object
    {
        public float length { get; private set; }
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public int channels { get; private set; }
        float[] data;
        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = samples, channels = channels, frequency = frequency, length = frequency > 0 ? (float)samples / frequency : 0f, data = new float[samples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }
    /// <summary>Records what it was asked to play; no sound is made.</summary>
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool isPlaying { get; private set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public AudioClip LastPlayed { get; private set; }
        public void Play() { isPlaying = clip != null; LastPlayed = clip; }
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip c) { LastPlayed = c; }
        public void PlayOneShot(AudioClip c, float v) { LastPlayed = c; }
        /// <summary>Clips played with PlayClipAtPoint, in order (nothing is heard).</summary>
        public static readonly List<AudioClip> PlayedAtPoint = new List<AudioClip>();
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position) => PlayClipAtPoint(clip, position, 1f);
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume) { if (clip != null) PlayedAtPoint.Add(clip); }
    }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Light : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }
}
