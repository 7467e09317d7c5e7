// Stand-in for Unity's UnityEngine (not the real engine): Debug, PlayerPrefs, Resources, JsonUtility.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine;

// Each message is one line on standard output.
public static class Debug {
    static void Print(object message) { Console.Out.WriteLine(message?.ToString() ?? "Null"); Console.Out.Flush(); }
    public static void Log(object message) => Print(message);
    /// <summary>
    /// Warnings and errors go to standard output with no severity marker, unlike Unity, which
    /// records them as warning and error log entries.
    /// </summary>
    public static void LogWarning(object message) => Print(message);
    public static void LogError(object message) => Print(message);
}

// A flat JSON object in persistentDataPath/prefs.json, read on first use, written on Save().
public static class PlayerPrefs {
    static Dictionary<string, object> cache;
    static string FilePath => Path.Combine(Application.persistentDataPath, "prefs.json");
    static Dictionary<string, object> D {
        get {
            if (cache != null) return cache; cache = new();
            try {
                using var doc = JsonDocument.Parse(File.ReadAllText(FilePath));
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.String) cache[p.Name] = p.Value.GetString();
                    else if (p.Value.ValueKind == JsonValueKind.Number) cache[p.Name] = p.Value.TryGetInt32(out int i) ? i : (object)p.Value.GetSingle();
            } catch (Exception) { }
            return cache;
        }
    }
    internal static void Clear() => cache = null;
    public static int GetInt(string key, int defaultValue = 0) => D.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
    public static float GetFloat(string key, float defaultValue = 0f) => D.TryGetValue(key, out object v) && v is float or int ? Convert.ToSingle(v) : defaultValue;
    public static string GetString(string key, string defaultValue = "") => D.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
    public static void SetInt(string key, int value) => D[key] = value;
    public static void SetFloat(string key, float value) => D[key] = value;
    public static void SetString(string key, string value) => D[key] = value ?? "";
    public static bool HasKey(string key) => D.ContainsKey(key);
    public static void DeleteKey(string key) => D.Remove(key);
    public static void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(D, new JsonSerializerOptions { WriteIndented = true, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals }));
}

public static class Resources {
    // Only fonts: a file Resources/<path>.* beside the program.
    public static T Load<T>(string path) where T : Object {
        if (!typeof(T).IsAssignableFrom(typeof(Font))) return null;
        string full = Path.Combine(AppContext.BaseDirectory, "Resources", path), dir = Path.GetDirectoryName(full);
        if (!Directory.Exists(dir)) return null;
        // The returned Font has only its name set, from the first file that matches, and no font
        // data is read, unlike Unity, which loads the asset itself.
        foreach (string f in Directory.GetFiles(dir, Path.GetFileName(full) + ".*")) return new Font { name = Path.GetFileNameWithoutExtension(f) } as T;
        return null;
    }
}

// Public fields only, as Unity's serializer.
public static class JsonUtility {
    static readonly JsonSerializerOptions options = new() {
        IncludeFields = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { ti => {
            for (int i = ti.Kind == JsonTypeInfoKind.Object ? ti.Properties.Count - 1 : -1; i >= 0; i--)
                if (!(ti.Properties[i].AttributeProvider is FieldInfo f) || f.IsDefined(typeof(NonSerializedAttribute))) ti.Properties.RemoveAt(i);
        } } }
    };
    public static string ToJson(object obj) => obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), options);
    public static T FromJson<T>(string json) { try { return JsonSerializer.Deserialize<T>(json, options); } catch (JsonException e) { throw new ArgumentException(e.Message, e); } }
}
