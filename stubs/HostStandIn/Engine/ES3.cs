// Stands in for Easy Save 3 (ES3), the game's save library: a file-backed key/value store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>Easy Save: a file of "key\tv1\tvalue" lines (primitive values and strings); relative paths sit under
/// Application.persistentDataPath.</summary>
public static class ES3
{
    public static T Load<T>(string key, string filePath, T defaultValue) => new ES3File(filePath).Load(key, defaultValue);
    public static void Save<T>(string key, T value, string filePath) { var f = new ES3File(filePath); f.Save(key, value); f.Sync(); }
}

public class ES3File
{
    readonly string _path;
    readonly Dictionary<string, string> _values = new();

    public ES3File(string filePath)
    {
        _path = FullPath(filePath);
        if (!File.Exists(_path)) return;
        foreach (var line in File.ReadAllLines(_path))
        {
            var parts = line.Split('\t');
            if (parts.Length == 3) _values[Toml.Unescape(parts[0])] = parts[2];
        }
    }

    internal static string FullPath(string filePath) => Path.GetFullPath(Path.Combine(Application.persistentDataPath, filePath));

    public bool KeyExists(string key) => _values.ContainsKey(key);
    public void Save<T>(string key, T value) => _values[key] = Encode(value);
    public T Load<T>(string key, T defaultValue) => _values.TryGetValue(key, out var text) ? (T)Decode(text, typeof(T))! : defaultValue;

    /// <summary>Writes the cached keys to the file.</summary>
    public void Sync()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllLines(_path, _values.Select(p => Toml.Escape(p.Key) + "\t" + "v1" + "\t" + p.Value));
    }

    static string Encode(object? value) => value switch
    {
        null => "~",
        string s => "s" + Toml.Escape(s),
        IFormattable f => "v" + f.ToString(null, CultureInfo.InvariantCulture),
        _ => "v" + value
    };

    static object? Decode(string text, Type type)
    {
        if (text == "~") return null;
        var body = text.Substring(1);
        switch (text[0])
        {
            case 's': return Toml.Unescape(body);
                default:
                if (type == typeof(bool)) return bool.Parse(body);
                if (type.IsEnum) return Enum.Parse(type, body);
                // Unlike Easy Save, which serializes arbitrary objects, this stub handles only
                // bools, enums and IConvertible primitives here. Any other type fails in
                // Convert.ChangeType.
                return Convert.ChangeType(body, type, CultureInfo.InvariantCulture);
        }
    }
}
