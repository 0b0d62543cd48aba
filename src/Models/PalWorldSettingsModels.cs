/*
 * Holds the world settings schema, the parsed option entries of a settings file, and a plain
 * key-value set of rates. The document keeps the original text together with the start and end of
 * the option span so the file can be rebuilt. It looks keys up case-insensitively through
 * EntriesByKey, which must stay in step with Entries.
 */
namespace DralaTra.Models;

public sealed class PalWorldSettingDefinition
{
    public string Key { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string Category { get; init; } = string.Empty;
    public string Description { get; init; } = string.Empty;
    public string DefaultValue { get; init; } = string.Empty;
    public PalWorldSettingType Type { get; init; } = PalWorldSettingType.String;
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public string[]? EnumValues { get; init; }
    public bool RequiresRestart { get; init; } = true;
    public bool IsRecommendedForBasicUi { get; init; }
}

public sealed class PalWorldSettingEntry
{
    public string Key { get; init; } = string.Empty;
    /// <summary>
    /// RawValue keeps the text as it was read, while Value holds the edited text; the two match for
    /// entries added through Set.
    /// </summary>
    public string RawValue { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public bool IsModified { get; set; }
}

public sealed class PalWorldSettingsDocument
{
    public string OriginalContent { get; init; } = string.Empty;
    public int OptionStart { get; init; }
    public int OptionEnd { get; init; }
    public List<PalWorldSettingEntry> Entries { get; } = new();
    public Dictionary<string, PalWorldSettingEntry> EntriesByKey { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Get(string key, string fallback = "")
    {
        return EntriesByKey.TryGetValue(key, out var entry) ? entry.Value : fallback;
    }

    /// <summary>
    /// An existing entry is flagged as modified only if the text differs ordinally, so setting
    /// "True" over "true" counts as a change, but writing the same value again does not. An unknown
    /// key is appended to both collections and already marked as modified.
    /// </summary>
    public void Set(string key, string value)
    {
        if (EntriesByKey.TryGetValue(key, out var entry))
        {
            if (!string.Equals(entry.Value, value, StringComparison.Ordinal))
            {
                entry.Value = value;
                entry.IsModified = true;
            }
            return;
        }

        var newEntry = new PalWorldSettingEntry
        {
            Key = key,
            Value = value,
            RawValue = value,
            IsModified = true
        };
        Entries.Add(newEntry);
        EntriesByKey[key] = newEntry;
    }
}

public sealed class PalworldRateSettings
{
    public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

    public string Get(string key, string fallback = "")
    {
        return Values.TryGetValue(key, out var value) ? value : fallback;
    }

    public void Set(string key, string value)
    {
        Values[key] = value;
    }
}
