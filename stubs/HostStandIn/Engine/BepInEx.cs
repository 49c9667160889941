// Stands in for BepInEx's configuration files: "[Section]" / "## description" / "Key = value" .cfg files bound to typed entries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class ConfigDefinition
{
    public ConfigDefinition(string section, string key) { Section = section; Key = key; }
    public string Section { get; }
    public string Key { get; }
    public override string ToString() => Section + "." + Key;
}

public sealed class ConfigDescription
{
    /// <summary>
    /// Only the text is kept. BepInEx's ConfigDescription also carries acceptable values and tags,
    /// which this stub lacks.
    /// </summary>
    public ConfigDescription(string description) => Description = description;
    public string Description { get; }
}

public abstract class ConfigEntryBase
{
    internal ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object? defaultValue, string description)
    {
        ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = new ConfigDescription(description);
    }
    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object? DefaultValue { get; }
    public abstract object? BoxedValue { get; set; }
    public string GetSerializedValue() => Toml.Write(BoxedValue, SettingType);
    public void SetSerializedValue(string value)
    {
        // A value that cannot be parsed is reported on the console here, not through BepInEx's
        // logger, and the old value stays.
        try { BoxedValue = Toml.Read(value, SettingType); }
        catch (Exception e) { Console.WriteLine($"[Warning:  BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}"); }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    T _value;
    internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, string description)
        : base(file, definition, typeof(T), defaultValue, description) => _value = defaultValue;
    public T Value
    {
        get => _value;
        set
        {
            if (Equals(_value, value)) return;
            _value = value;
            // Unlike BepInEx, this stub raises no SettingChanged event and applies no
            // acceptable-value clamping before the equality check.
            ConfigFile.OnSettingChanged();
        }
    }
    public override object? BoxedValue { get => Value; set => Value = (T)value!; }
}

/// <summary>A BepInEx .cfg file: "[Section]" headers, "## description" comments, "Key = value" lines.
/// Values in the file that no Bind has claimed yet are kept (orphans) and written back.</summary>
public class ConfigFile
{
    readonly BepInPlugin? _owner;
    readonly List<ConfigEntryBase> _entries = new();
    readonly Dictionary<(string, string), string> _orphans = new();
    bool _loading;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin? ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }
    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>
    /// Unlike BepInEx, which rejects a type its TOML converter cannot handle, this stub binds any
    /// T. Values of other types are written with ToString and read back through Convert.ChangeType.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
    {
        if (_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is { } existing)
            return (ConfigEntry<T>)existing;
        var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
        _entries.Add(entry);
        if (_orphans.TryGetValue((section, key), out var text))
        {
            _loading = true;
            try { entry.SetSerializedValue(text); } finally { _loading = false; }
            _orphans.Remove((section, key));
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    public void Reload()
    {
        _loading = true;
        try
        {
            _orphans.Clear();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var (key, value) = (line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                var entry = _entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
                if (entry != null) entry.SetSerializedValue(value); else _orphans[(section, key)] = value;
            }
        }
        finally { _loading = false; }
    }

    public void Save()
    {
        var text = new StringBuilder();
        if (_owner != null) text.Append($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}\n## Plugin GUID: {_owner.GUID}\n\n");
        var rows = _entries.Select(e => (e.Definition.Section, e.Definition.Key, Entry: (ConfigEntryBase?)e, Value: e.GetSerializedValue()))
            .Concat(_orphans.Select(o => (Section: o.Key.Item1, Key: o.Key.Item2, Entry: (ConfigEntryBase?)null, Value: o.Value)));
        foreach (var group in rows.GroupBy(r => r.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            text.Append($"[{group.Key}]\n\n");
            foreach (var r in group)
            {
                if (r.Entry is { } e)
                    text.Append($"## {e.Description.Description.Replace("\n", "\n## ")}\n# Setting type: {e.SettingType.Name}\n# Default value: {Toml.Write(e.DefaultValue, e.SettingType)}\n");
                text.Append($"{r.Key} = {r.Value}\n\n");
            }
        }
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
        File.WriteAllText(ConfigFilePath, text.ToString());
    }

    internal void OnSettingChanged() { if (SaveOnConfigSet && !_loading) Save(); }
}

/// <summary>BepInEx's value text: bools lower case, numbers invariant, strings with backslash escapes.</summary>
internal static class Toml
{
    internal static string Write(object? value, Type type) => value switch
    {
        null => "",
        bool b => b ? "true" : "false",
        string s => Escape(s),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };
    internal static object? Read(string text, Type type)
    {
        if (type == typeof(string)) return Unescape(text);
        if (type == typeof(bool)) return bool.Parse(text);
        if (type.IsEnum) return Enum.Parse(type, text, true);
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }

    /// <summary>Backslash escapes for backslash, tab and line breaks (also the save files' text).</summary>
    internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
    internal static string Unescape(string s)
    {
        var b = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '\\' || i + 1 == s.Length) { b.Append(s[i]); continue; }
            var c = s[++i];
            b.Append(c switch { 't' => '\t', 'n' => '\n', 'r' => '\r', _ => c });
        }
        return b.ToString();
    }
}
