// Stand-in for the Unity engine (UnityEngine.dll), not the engine itself: the scene objects,
// materials and textures that GreenHolds and its host use, doing the same work in plain memory.
// Textures are pixel arrays, rows bottom-up, and always readable; there is no GPU.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        /// <summary>
        /// Live objects in creation order. Destroy takes them out.
        /// </summary>
        internal static readonly List<Object> live = new List<Object>();
        readonly int id = --lastId;   // negative, like objects made at run time
        string objectName = "";
        bool destroyed;

        public Object() { live.Add(this); }

        public virtual string name { get { return objectName; } set { objectName = value; } }

        public int GetInstanceID() { return id; }

        /// <summary>
        /// Destroying a GameObject destroys its components too.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destruction takes effect at once, and GameObjects parented under this one's
            // transform stay alive; Unity waits until the end of the frame and destroys the whole
            // hierarchy.
            if (obj == null) return;
            obj.destroyed = true;
            live.Remove(obj);
            if (obj is GameObject go)
                foreach (Component c in go.components) Destroy(c);
        }

        /// <summary>
        /// sortMode is ignored: results always come in creation order, which here is descending
        /// instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object o in live)
                if (o is T t) found.Add(t);
            return found.ToArray();
        }

        // A destroyed object equals null, as in Unity.
        static bool Gone(Object o) { return (object)o == null || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Gone(a) || Gone(b) ? Gone(a) && Gone(b) : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object other) { return other is Object o && this == o; }
        public override int GetHashCode() { return id; }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        /// <summary>
        /// Runs the new component's Awake at once, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            // Only Awake is sent; Unity also sends OnEnable before AddComponent returns.
            T c = Activator.CreateInstance<T>();
            c.gameObject = this;
            components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        // A component goes by its GameObject's name.
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    }

    public class Transform : Component
    {
        public Transform parent { get; set; }
    }

    public class MonoBehaviour : Component
    {
        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            Engine.invokes.Add(new Engine.Repeat { target = this, method = methodName, next = Time.realtimeSinceStartup + time, rate = repeatRate });
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        public Material[] sharedMaterials { get; set; } = new Material[0];
        // Set by the host: whether a camera sees the renderer.
        public bool isVisible { get; set; } = true;

        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(sharedMaterials); }
        public void SetSharedMaterials(List<Material> materials) { sharedMaterials = materials.ToArray(); }
        public bool HasPropertyBlock() { return block != null; }
        // Blocks are copied in and out, so the caller's block stays its own.
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(block); }
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (block == null) block = new MaterialPropertyBlock();
            block.CopyFrom(properties);
        }
    }

    public class MaterialPropertyBlock
    {
        readonly Dictionary<int, Color> values = new Dictionary<int, Color>();

        public bool isEmpty { get { return values.Count == 0; } }
        public bool HasColor(int nameID) { return values.ContainsKey(nameID); }
        // Colors are kept as vectors, so every color is a vector too.
        public bool HasVector(int nameID) { return values.ContainsKey(nameID); }
        public Color GetColor(int nameID) { Color c; values.TryGetValue(nameID, out c); return c; }
        public void SetColor(int nameID, Color value) { values[nameID] = value; }

        internal void CopyFrom(MaterialPropertyBlock source)
        {
            values.Clear();
            if (source != null)
                foreach (KeyValuePair<int, Color> kv in source.values) values[kv.Key] = kv.Value;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        readonly (string name, ShaderPropertyType type)[] properties;

        // For the host: a shader and its properties in order.
        public Shader(string name, params (string name, ShaderPropertyType type)[] properties)
        {
            this.name = name;
            this.properties = properties;
        }

        public static int PropertyToID(string name)
        {
            int id;
            if (!ids.TryGetValue(name, out id)) { id = ids.Count + 1; ids[name] = id; }
            return id;
        }

        public int GetPropertyCount() { return properties.Length; }
        public string GetPropertyName(int propertyIndex) { return properties[propertyIndex].name; }
        public ShaderPropertyType GetPropertyType(int propertyIndex) { return properties[propertyIndex].type; }
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors;
        readonly Dictionary<int, Texture> textures;

        public Material(Shader shader)
        {
            this.shader = shader;
            colors = new Dictionary<int, Color>();
            textures = new Dictionary<int, Texture>();
        }

        // Copies every value, as Unity does.
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
            textures = new Dictionary<int, Texture>(source.textures);
        }

        public Shader shader { get; set; }

        public bool HasProperty(string name)
        {
            for (int i = 0; i < shader.GetPropertyCount(); i++)
                if (shader.GetPropertyName(i) == name) return true;
            return false;
        }

        public Color GetColor(int nameID) { Color c; colors.TryGetValue(nameID, out c); return c; }
        public void SetColor(int nameID, Color value) { colors[nameID] = value; }
        public Texture GetTexture(string name) { return GetTexture(Shader.PropertyToID(name)); }
        public Texture GetTexture(int nameID) { Texture t; textures.TryGetValue(nameID, out t); return t; }
        public void SetTexture(int nameID, Texture value) { textures[nameID] = value; }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }

    public class Texture : Object
    {
        internal readonly Color32[] pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; }
        public int height { get; }
        /// <summary>
        /// Both are only stored: Texel samples the same way whatever they hold, while Unity's
        /// sampling follows them.
        /// </summary>
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        /// <summary>
        /// Point sampling at texture coordinates that run up from the bottom row, clamped to the edge.
        /// </summary>
        internal Color32 Texel(float u, float v)
        {
            int x = Mathf.Clamp((int)Math.Floor(u * width), 0, width - 1);
            int y = Mathf.Clamp((int)Math.Floor(v * height), 0, height - 1);
            return pixels[y * width + x];
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D white;

        /// <summary>
        /// textureFormat and mipChain are ignored: every texture holds Color32 pixels and has no
        /// mipmaps.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public static Texture2D whiteTexture
        {
            get
            {
                if (white == null)
                {
                    white = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                    for (int i = 0; i < white.pixels.Length; i++) white.pixels[i] = new Color32(255, 255, 255, 255);
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors) { Array.Copy(colors, pixels, pixels.Length); }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        // Nothing to upload: drawing reads the pixels themselves.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }

        /// <summary>
        /// Copies a block of RenderTexture.active into this texture, both counted from the bottom row.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    pixels[(destY + y) * width + destX + x] = src.pixels[((int)source.y + y) * src.width + (int)source.x + x];
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : base(width, height) { }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// Each call makes a new texture and ignores the format and depth; Unity pools temporaries
        /// and can hand back one that was released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format)
        {
            return new RenderTexture(width, height, depthBuffer);
        }

        /// <summary>
        /// Destroys the texture at once instead of returning it to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        // Copies the pixels, point-sampled where the sizes differ.
        public static void Blit(Texture source, RenderTexture dest)
        {
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest.pixels[y * dest.width + x] = source.Texel((x + 0.5f) / dest.width, (y + 0.5f) / dest.height);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
