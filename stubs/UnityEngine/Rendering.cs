// Stand-in for Unity's UnityEngine (not the real engine): textures, cameras, renderers, lights, audio.
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine.Rendering;

namespace UnityEngine;

public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
public enum TextureWrapMode { Repeat, Clamp }
public enum FilterMode { Point, Bilinear }
public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
public enum LightType { Spot, Directional, Point }

public class Texture : Object {
    public int width { get; } public int height { get; }
    public TextureWrapMode wrapMode; public FilterMode filterMode = FilterMode.Bilinear;
    internal Color32[] px;
    internal Texture(int w, int h) { width = w; height = h; px = new Color32[w * h]; }
}

// Pixels row by row from the bottom, as in Unity.
public class Texture2D : Texture {
    readonly TextureFormat format;
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    /// <summary>
    /// The mipChain argument is ignored; this stub keeps no mip levels.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { format = textureFormat; }
    void Put(int i, Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; px[i] = c; }
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) Put(y * width + x, color); }
    public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
    public void SetPixels32(Color32[] colors) { for (int i = 0; i < px.Length && i < colors.Length; i++) Put(i, colors[i]); }
    public Color32[] GetPixels32() => (Color32[])px.Clone();
    /// <summary>
    /// Does nothing here; in Unity, Apply uploads the pixels to the GPU, while this stub reads px
    /// directly.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    // Copies from RenderTexture.active.
    public void ReadPixels(Rect source, int destX, int destY) {
        RenderTexture rt = RenderTexture.active;
        for (int y = 0; rt != null && y < (int)source.height; y++)
            for (int x = 0; x < (int)source.width; x++) {
                int sx = (int)source.x + x, sy = (int)source.y + y;
                if (sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height) SetPixel(destX + x, destY + y, rt.px[sy * rt.width + sx]);
            }
    }
    // A real PNG: RGBA8, top row first, zlib-compressed.
    public byte[] EncodeToPNG() {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = height - 1; y >= 0; y--) { z.WriteByte(0); z.Write(MemoryMarshal.AsBytes(px.AsSpan(y * width, width))); }
        var o = new MemoryStream();
        o.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(o, "IHDR", [.. Be((uint)width), .. Be((uint)height), 8, 6, 0, 0, 0]);
        Chunk(o, "IDAT", raw.ToArray()); Chunk(o, "IEND", []);
        return o.ToArray();
    }
    static byte[] Be(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];
    static void Chunk(Stream o, string type, byte[] data) {
        byte[] td = [.. Encoding.ASCII.GetBytes(type), .. data];
        uint crc = 0xFFFFFFFF;
        foreach (byte x in td) { crc ^= x; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1))); }
        o.Write(Be((uint)data.Length)); o.Write(td); o.Write(Be(~crc));
    }
}

public class RenderTexture : Texture {
    public static RenderTexture active { get; set; }
    public int antiAliasing = 1;
    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { }
    /// <summary>
    /// Create always succeeds and Release frees nothing; in Unity they allocate and free the GPU
    /// texture.
    /// </summary>
    public bool Create() => true; public void Release() { }
}

public class Camera : Behaviour {
    /// <summary>
    /// Returns the first live camera of any kind; Unity returns the first enabled camera tagged
    /// MainCamera.
    /// </summary>
    public static Camera main { get { foreach (var b in World.behaviours) if (b is Camera c && c.Live) return c; return null; } }
    public bool orthographic, allowHDR = true, allowMSAA = true;
    public float orthographicSize = 5f, fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
    public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
    public Color backgroundColor = new(0.19f, 0.3f, 0.47f, 0f);
    public RenderTexture targetTexture;
    // No renderer: the target is cleared to the background colour.
    public void Render() { if (!(targetTexture is null)) Array.Fill(targetTexture.px, (Color32)backgroundColor); }
    // The view's half height at depth z; the aspect is the screen's.
    float Half(float z) => orthographic ? orthographicSize : MathF.Tan(fieldOfView * Mathf.Deg2Rad / 2f) * z;
    // Pixels from the bottom-left; z is the depth along the camera's forward.
    public Vector3 WorldToScreenPoint(Vector3 position) {
        Vector3 l = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float w = Screen.width, h = Screen.height, hh = Half(l.z);
        return new((l.x * h / (hh * w) + 1f) / 2f * w, (l.y / hh + 1f) / 2f * h, l.z);
    }
    public Ray ScreenPointToRay(Vector3 pos) {
        float w = Screen.width, h = Screen.height, hh = Half(1f);
        Vector3 d = new((pos.x / w * 2f - 1f) * hh * w / h, (pos.y / h * 2f - 1f) * hh, 1f);
        Quaternion q = transform.rotation;
        return orthographic ? new(transform.position + q * new Vector3(d.x, d.y, nearClipPlane), q * Vector3.forward) : new(transform.position + q * (d * nearClipPlane), q * d);
    }
}

public struct Ray {
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    public Vector3 GetPoint(float distance) => origin + direction * distance;
}

public struct Plane {
    Vector3 normal; float distance;
    public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal.normalized; distance = -Vector3.Dot(normal, inPoint); }
    public bool Raycast(Ray ray, out float enter) {
        float vd = Vector3.Dot(ray.direction, normal);
        enter = Mathf.Approximately(vd, 0f) ? 0f : (-Vector3.Dot(ray.origin, normal) - distance) / vd;
        return enter > 0f;
    }
}

public class Light : Behaviour { public LightType type = LightType.Point; public float intensity = 1f; public Color color = Color.white; }

public class Renderer : Component {
    internal Vector3 mesh;
    /// <summary>
    /// The material getter returns the shared material; in Unity it makes a per-renderer copy on
    /// first access.
    /// </summary>
    public Material sharedMaterial; public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
    public bool receiveShadows = true, enabled = true;
    // The primitive's unit mesh scaled by lossyScale around the position.
    public Bounds bounds { get { Vector3 s = Vector3.Mul(mesh, transform.lossyScale); return new(transform.position, new(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z))); } }
}

public class MeshRenderer : Renderer { }

/// <summary>
/// Any name gives a new shader here; Unity returns null for a shader it cannot find.
/// </summary>
public class Shader : Object { public static Shader Find(string name) => new Shader { name = name }; }

public class Material : Object {
    public Color color = Color.white;
    /// <summary>
    /// The shader is discarded; a Unity material keeps it.
    /// </summary>
    public Material(Shader shader) { }
    public Material(Material source) => color = source.color;
    // Only the main colour is kept: nothing renders.
    public void SetColor(string name, Color value) { if (name is "_Color" or "_BaseColor") color = value; }
    /// <summary>
    /// Float values and keywords are dropped here, unlike Unity, which stores them on the material.
    /// </summary>
    public void SetFloat(string name, float value) { }
    public void EnableKeyword(string keyword) { }
}

public class Font : Object { }

public class AudioClip : Object {
    float[] data = new float[0]; int channels = 1, frequency;
    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
        new AudioClip { name = name, data = new float[Math.Max(0, lengthSamples * channels)], channels = Math.Max(1, channels), frequency = frequency };
    public float length => frequency > 0 ? data.Length / channels / (float)frequency : 0f;
    public bool SetData(float[] samples, int offsetSamples) {
        int at = offsetSamples * channels, n = Math.Min(samples.Length, data.Length - at);
        if (at >= 0 && n >= 0) Array.Copy(samples, 0, data, at, n);
        return at >= 0 && n >= 0;
    }
}

// No audio output.
public class AudioSource : Behaviour {
    public AudioClip clip; public float volume = 1f, spatialBlend; public bool playOnAwake = true;
    public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
}
