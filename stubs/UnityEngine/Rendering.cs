// Stand-in for Unity's rendering types: materials with named properties, shaders, textures with
// real pixels, render textures and Blit, sprites, renderers, meshes and lights. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, DXT1 = 10, DXT5 = 12, BC7 = 25 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum SpriteMeshType { FullRect, Tight }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightShadows { None, Hard, Soft }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }

    public sealed class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        private Shader m_shader;
        private Dictionary<string, Color> m_colors = new Dictionary<string, Color>();
        private Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();
        private HashSet<string> m_properties = new HashSet<string>();

        public Material(Shader shader)
        {
            m_shader = shader;
            name = shader?.name ?? "";
        }

        public Material(Material source)
        {
            m_shader = source.m_shader;
            name = source.name;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_textures = new Dictionary<string, Texture>(source.m_textures);
            m_properties = new HashSet<string>(source.m_properties);
        }

        public Shader shader { get => m_shader; set => m_shader = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        /// <summary>A property exists once the shader's material has set it.</summary>
        public bool HasProperty(string property) => m_properties.Contains(property);
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color c) ? c : default;
        public Texture GetTexture(string property) => m_textures.TryGetValue(property, out Texture t) ? t : null;

        public void SetColor(string property, Color value)
        {
            // Unity's HasProperty answers from the shader's declared properties; here any name
            // passed to SetColor or SetTexture counts as present from then on, whatever the
            // shader.
            m_properties.Add(property);
            m_colors[property] = value;
        }

        public void SetTexture(string property, Texture value)
        {
            m_properties.Add(property);
            m_textures[property] = value;
        }

    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;

        internal virtual Color32[] ReadAll() => new Color32[width * height];
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_pixels;
        private bool m_readable = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
            // The mipChain and linear arguments are ignored: the texture holds only its base level
            // of pixels, all zero at the start.
            format = textureFormat;
            m_pixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }
        public override bool isReadable => m_readable;

        /// <summary>Replaces size and pixels, as decoding an image into the texture does.</summary>
        public void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public Color32[] GetPixels32()
        {
            if (!m_readable) throw new UnityException($"Texture '{name}' is not readable, the texture memory can not be accessed from scripts.");
            return (Color32[])m_pixels.Clone();
        }

        public void SetPixels32(Color32[] colors)
        {
            if (!m_readable) throw new UnityException($"Texture '{name}' is not readable.");
            if (colors.Length != m_pixels.Length) throw new ArgumentException("SetPixels32 called with invalid number of pixels in the array");
            m_pixels = (Color32[])colors.Clone();
        }

        public void SetPixels(Color[] colors) => SetPixels32(colors.Select(c => (Color32)c).ToArray());

        public void SetPixel(int x, int y, Color color)
        {
            if (!m_readable) throw new UnityException($"Texture '{name}' is not readable.");
            // Unity clamps or repeats coordinates outside the texture by its wrap mode; this stub
            // indexes the array directly, so an x past the width lands in the next row and
            // anything beyond the array throws.
            m_pixels[y * width + x] = color;
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        /// <summary>Uploads the pixels; makeNoLongerReadable leaves the texture unreadable.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) m_readable = false;
        }

        /// <summary>Copies a rectangle of RenderTexture.active into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active RenderTexture Unity reads from the screen; this stub throws a
            // UnityException.
            RenderTexture active = RenderTexture.active ?? throw new UnityException("ReadPixels needs an active RenderTexture.");
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, tx = destX + x, ty = destY + y;
                    if (sx < active.width && sy < active.height && tx < width && ty < height)
                        m_pixels[ty * width + tx] = active.m_pixels[sy * active.width + sx];
                }
        }

        internal override Color32[] ReadAll() => m_pixels;
    }

    public sealed class RenderTexture : Texture
    {
        internal Color32[] m_pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            m_pixels = new Color32[width * height];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height) => new RenderTexture(width, height, 0);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) => new RenderTexture(width, height, depthBuffer);

        /// <summary>
        /// Unity may hand back a pooled texture and honours the format and read-write mode; this
        /// stub always makes a new one and ignores both.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height, depthBuffer);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) => DestroyImmediate(temp);

        internal override Color32[] ReadAll() => m_pixels;
    }

    public static class Graphics
    {
        /// <summary>Copies the source's pixels into the target, scaled to its size (nearest).</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            Color32[] pixels = source.ReadAll();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.m_pixels[y * dest.width + x] = pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
        }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);

        /// <summary>The pivot is given normalised and kept in pixels, as Unity does.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public sealed class Mesh : Object
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Unity's mesh getter gives the filter its own copy of the shared mesh on first use; this
        /// stub returns and sets the shared mesh itself.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        private Material[] m_materials = new Material[0];
        [NonSerialized] private bool m_instanced;
        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])m_materials.Clone(); set => m_materials = (Material[])(value ?? new Material[0]).Clone(); }
        public Material sharedMaterial { get => m_materials.FirstOrDefault(); set => m_materials = new[] { value }; }

        /// <summary>The renderer's own copies of its materials, made on first use.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_instanced)
                {
                    m_materials = m_materials.Select(m => m == null ? null : new Material(m) { name = m.name + " (Instance)" }).ToArray();
                    m_instanced = true;
                }
                return (Material[])m_materials.Clone();
            }
            set
            {
                m_materials = (Material[])value.Clone();
                m_instanced = true;
            }
        }

        public Material material { get => materials.FirstOrDefault(); set => materials = new[] { value }; }
        /// <summary>
        /// Unity gives the world bounding box of what is rendered; here it is always zero size at
        /// the transform's position.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Bounds localBounds { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }
}
