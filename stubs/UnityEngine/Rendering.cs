// Stand-in for Unity's rendering, physics and audio components. Meshes, materials, textures and renderers keep what
// the scripts set; nothing is drawn (a screenshot is a blank placeholder PNG). Camera projection, collider bounds and
// audio clips' samples are real; AudioSource records what it plays instead of sounding it.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum SpriteSortPoint { Center, Pivot }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        /// <summary>
        /// Always returns a new shader, even for an unknown name, whereas Unity returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { this.shader = shader; }
        public Shader shader { get; }
        public Color color { get; set; } = Color.white;
        public int renderQueue { get; set; } = 2000;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public bool isEmpty => colors.Count == 0;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var c) ? c : default;
        internal void CopyTo(MaterialPropertyBlock other) { other.colors.Clear(); foreach (var p in colors) other.colors[p.Key] = p.Value; }
    }

    public sealed class Mesh : Object
    {
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = Array.Empty<Vector3>();
        public Vector3[] normals { get; set; } = Array.Empty<Vector3>();
        public Color[] colors { get; set; } = Array.Empty<Color>();
        public int[] triangles { get; set; } = Array.Empty<int>();
        /// <summary>
        /// Bounds change only through RecalculateBounds. Unlike in Unity, assigning triangles does
        /// not recalculate them.
        /// </summary>
        public Bounds bounds { get; private set; }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// The submesh argument is ignored and each call replaces the single index list, whereas
        /// Unity keeps triangles per submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        /// <summary>
        /// Does nothing, so the mesh stays readable even with markNoLongerReadable true, unlike in
        /// Unity.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } }

    public class Renderer : Component
    {
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public int sortingOrder { get; set; }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => block.CopyTo(dest);
        public void SetPropertyBlock(MaterialPropertyBlock properties) => (properties ?? new MaterialPropertyBlock()).CopyTo(block);
        public virtual Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return StandInGeometry.WorldBounds(transform, mesh.bounds);
            }
        }
    }
    public sealed class MeshRenderer : Renderer { }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
    }
    public sealed class Sprite : Object { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = Array.Empty<Vector3>();
        public LineAlignment alignment { get; set; }
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public bool loop { get; set; }
        public bool useWorldSpace { get; set; } = true;
        public float widthMultiplier { get; set; } = 1f;
        public LineTextureMode textureMode { get; set; }
        public int positionCount { get => positions.Length; set => Array.Resize(ref positions, value); }
        public void SetPosition(int index, Vector3 position) => positions[index] = position;
    }

    public sealed class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    /// <summary>Colliders give the world bounds that the scripts' ray tests use; there is no physics simulation.</summary>
    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }
    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => StandInGeometry.WorldBounds(transform, new Bounds(center, size));
    }
    public sealed class Rigidbody : Component { }
    public static class Physics { public static void SyncTransforms() { } }

    public sealed class Animator : Behaviour
    {
        public bool applyRootMotion { get; set; }
        /// <summary>
        /// Empty: no animator state changes here, unlike in Unity.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity, float normalizedTransitionTime = 0f)
            { }
    }

    static class StandInGeometry
    {
        public static Bounds WorldBounds(Transform t, Bounds local)
        {
            Vector3 min = local.min, max = local.max;
            Bounds? world = null;
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                Vector3 p = t.TransformPoint(corner);
                if (world == null) world = new Bounds(p, Vector3.zero);
                else { var b = world.Value; b.Encapsulate(p); world = b; }
            }
            return world.Value;
        }
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main => StandInRuntime.FindObjects<Camera>(false).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");
        float? aspectOverride;
        public float aspect { get => aspectOverride ?? (float)Screen.width / Screen.height; set => aspectOverride = value; }
        public Color backgroundColor { get; set; }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public void Render() { }

        // Half extents of the view at unit depth (perspective) or of the whole view (orthographic).
        Vector2 HalfExtents(float depth)
        {
            float halfHeight = orthographic ? orthographicSize : depth * Mathf.Sin(fieldOfView * 0.5f * Mathf.Deg2Rad) / Mathf.Cos(fieldOfView * 0.5f * Mathf.Deg2Rad);
            return new Vector2(halfHeight * aspect, halfHeight);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfExtents(local.z);
            float x = Math.Abs(half.x) < 1e-8f ? 0.5f : 0.5f + local.x / half.x * 0.5f;
            float y = Math.Abs(half.y) < 1e-8f ? 0.5f : 0.5f + local.y / half.y * 0.5f;
            return new Vector3(x, y, local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            float vx = pos.x / pixelWidth * 2f - 1f, vy = pos.y / pixelHeight * 2f - 1f;
            Quaternion rotation = transform.rotation;
            if (orthographic)
            {
                Vector2 half = HalfExtents(1f);
                Vector3 origin = transform.position + rotation * new Vector3(vx * half.x, vy * half.y, nearClipPlane);
                return new Ray(origin, rotation * Vector3.forward);
            }
            Vector2 unit = HalfExtents(1f);
            Vector3 direction = rotation * new Vector3(vx * unit.x, vy * unit.y, 1f);
            return new Ray(transform.position + direction * nearClipPlane, direction);
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            pixels = new Color32[width * height];
        }
        public TextureFormat format { get; }
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        /// <summary>Nothing is rendered, so what is read from the screen is blank.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            for (int y = 0; y < (int)source.height && destY + y < height; y++)
                for (int x = 0; x < (int)source.width && destX + x < width; x++)
                    pixels[(destY + y) * width + destX + x] = new Color32(0, 0, 0, 255);
        }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        internal byte[] EncodePng() => StandInPng.Encode(width, height, pixels);
    }

    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        public void Release() { }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodePng();
    }

    public static class ScreenCapture
    {
        /// <summary>Writes a blank placeholder image of the screen's size: the renderer is not rebuilt.</summary>
        public static void CaptureScreenshot(string filename)
        {
            string directory = Path.GetDirectoryName(Path.GetFullPath(filename));
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(filename, StandInPng.Encode(Screen.width, Screen.height, new Color32[Screen.width * Screen.height]));
        }
    }

    static class StandInPng
    {
        public static byte[] Encode(int width, int height, Color32[] pixels)
        {
            var raw = new MemoryStream();
            for (int y = height - 1; y >= 0; y--)
            {
                raw.WriteByte(0);
                for (int x = 0; x < width; x++)
                {
                    var p = pixels[y * width + x];
                    raw.WriteByte(p.r); raw.WriteByte(p.g); raw.WriteByte(p.b); raw.WriteByte(p.a);
                }
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new MemoryStream();
            WriteInt(header, width); WriteInt(header, height);
            header.Write(new byte[] { 8, 6, 0, 0, 0 });
            Chunk(png, "IHDR", header.ToArray());
            var compressed = new MemoryStream();
            using (var z = new ZLibStream(compressed, CompressionLevel.Fastest, true)) raw.WriteTo(z);
            Chunk(png, "IDAT", compressed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }
        static void WriteInt(Stream s, int v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }
        static void Chunk(Stream s, string type, byte[] data)
        {
            WriteInt(s, data.Length);
            byte[] body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            s.Write(body);
            WriteInt(s, (int)Crc(body));
        }
        static uint Crc(byte[] bytes)
        {
            uint c = 0xFFFFFFFF;
            foreach (byte b in bytes)
            {
                c ^= b;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            }
            return c ^ 0xFFFFFFFF;
        }
    }

    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; }
        public static void DrawLine(Vector3 from, Vector3 to) { }
    }

    public sealed class Font : Object { }

    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        /// <summary>What has played: the clip's name, the time and the source that played it.</summary>
        public static readonly List<(string clip, float time, AudioSource source)> Played = new List<(string, float, AudioSource)>();
        float startedAt = -1f;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float panStereo { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying => clip != null && startedAt >= 0f && !AudioListener.pause
            && (loop || Time.unscaledTime - startedAt < clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch)));
        public void Play()
        {
            if (clip == null) return;
            startedAt = Time.unscaledTime;
            Played.Add((clip.name, Time.unscaledTime, this));
        }
        public void Stop() => startedAt = -1f;
    }

    public static class AudioListener
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum LightProbeUsage { Off, BlendProbes }
    public enum ReflectionProbeUsage { Off, BlendProbes }
    public enum RenderQueue { Geometry = 2000, Transparent = 3000 }
    public enum BlendMode { SrcAlpha = 5, OneMinusSrcAlpha = 10 }
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine.Pool
{
    public static class CollectionPool<TCollection, TItem> where TCollection : class, ICollection<TItem>, new()
    {
        static readonly Stack<TCollection> pool = new Stack<TCollection>();
        public static TCollection Get() => pool.Count > 0 ? pool.Pop() : new TCollection();
        public static void Release(TCollection toRelease) { toRelease.Clear(); pool.Push(toRelease); }
    }
}

namespace UnityEngine.TextCore.Text
{
    public sealed class FontAsset : Object
    {
        public static FontAsset CreateFontAsset(Font font) => font == null ? null : new FontAsset { name = font.name };
        public List<FontAsset> fallbackFontAssetTable { get; set; } = new List<FontAsset>();
    }
}
