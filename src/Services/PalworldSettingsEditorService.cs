/*
 * Loads the server's option settings file, takes the text between the parentheses of the
 * OptionSettings line, and splits it into key/value entries that keep their raw text. Saving
 * re-reads the file and copies only the entries marked as modified onto that fresh copy. It then
 * validates them, writes a timestamped backup, and splices the re-formatted entry list back
 * between the original parentheses, so every other byte of the file stays as it was. Every public
 * read, save and backup takes a per-path semaphore shared by all instances, so work on one file
 * inside this process runs one operation at a time. New content goes to a temporary file that then
 * replaces the original with a move, keeping the file's byte-order-mark choice.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DralaTra.Models;

namespace DralaTra.Services;

public sealed class PalworldSettingsEditorService
{
    /// <summary>
    /// One semaphore per full path, compared case-insensitively and shared by all instances; an
    /// entry is created on first use and kept for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> FileLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matches OptionSettings, an equals sign and the opening parenthesis, with any whitespace
    /// between them; the match ends right after the parenthesis, which is where the entry list
    /// begins.
    /// </summary>
    private static readonly Regex OptionSettingsStartRegex = new(
        "OptionSettings\\s*=\\s*\\(",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Keys of the recommended definitions, in the order the provider lists them.
    /// </summary>
    public static readonly string[] SupportedKeys = PalWorldSettingsDefinitionProvider.RecommendedDefinitions
        .Select(definition => definition.Key)
        .ToArray();

    /// <summary>
    /// Reads and parses under the file's lock, so it waits for any save of the same path in this
    /// process to finish first.
    /// </summary>
    public async Task<PalWorldSettingsDocument> LoadAsync(
        string settingsPath,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked before waiting, so a call that is already cancelled never takes
        // the lock.
        cancellationToken.ThrowIfCancellationRequested();

        var fileLock = GetFileLock(settingsPath);
        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var content = await ReadAllTextAsync(settingsPath, cancellationToken).ConfigureAwait(false);
            return ParseDocument(settingsPath, content);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Re-reads the file under the lock and applies only the caller's modified entries to it,
    /// instead of writing the caller's document. Values changed on disk since the caller loaded are
    /// kept for every key the caller did not edit.
    /// </summary>
    public async Task SaveAsync(
        string settingsPath,
        PalWorldSettingsDocument document,
        CancellationToken cancellationToken = default)
    {
        var fileLock = GetFileLock(settingsPath);
        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var latest = LoadDocumentCore(settingsPath);
            // Nothing differs from what is on disk, so there is no validation, no backup and no
            // write.
            if (!MergeModifiedEntries(latest, document))
            {
                return;
            }

            // Validation runs before the backup, so rejected input throws and leaves neither a
            // backup nor a changed file.
            Validate(latest);
            CreateBackupFile(settingsPath);
            var optionText = string.Join(",", latest.Entries.Select(FormatEntry));
            // OptionStart is just after the opening parenthesis and OptionEnd is the closing one,
            // so both parentheses and all text outside them are copied from the file as read.
            var updatedContent = latest.OriginalContent[..latest.OptionStart] + optionText + latest.OriginalContent[latest.OptionEnd..];
            await WriteAllTextAtomicallyAsync(settingsPath, updatedContent, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            fileLock.Release();
        }
    }

    public Task<string> BackupAsync(
        string settingsPath,
        CancellationToken cancellationToken = default)
    {
        return BackupCoreAsync(settingsPath, cancellationToken);
    }

    /// <summary>
    /// Copies every entry's decoded value, so quoted strings arrive without their quotes and
    /// escapes.
    /// </summary>
    public PalworldRateSettings Load(string settingsPath)
    {
        PalWorldSettingsDocument document = LoadDocument(settingsPath);
        var settings = new PalworldRateSettings();
        foreach (PalWorldSettingEntry entry in document.Entries)
        {
            settings.Set(entry.Key, entry.Value);
        }

        return settings;
    }

    /// <summary>
    /// Only keys whose value differs by ordinal comparison are set, so SaveDocument's merge sees
    /// just the real edits; a key missing from the file is compared against an empty string.
    /// </summary>
    public void Save(string settingsPath, PalworldRateSettings settings)
    {
        PalWorldSettingsDocument document = LoadDocument(settingsPath);
        foreach (KeyValuePair<string, string> value in settings.Values)
        {
            if (!string.Equals(document.Get(value.Key, ""), value.Value, StringComparison.Ordinal))
            {
                document.Set(value.Key, value.Value);
            }
        }

        SaveDocument(settingsPath, document);
    }

    /// <summary>
    /// Synchronous twin of BackupAsync; it blocks the calling thread until the path's lock is free.
    /// </summary>
    public string CreateBackup(string settingsPath)
    {
        SemaphoreSlim fileLock = GetFileLock(settingsPath);
        fileLock.Wait();
        try
        {
            return CreateBackupFile(settingsPath);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// bool.TryParse accepts True or False in any letter case, with surrounding white space;
    /// anything else, including an empty value, gives the fallback.
    /// </summary>
    public static bool GetBool(PalworldRateSettings settings, string key, bool fallback = false)
    {
        return bool.TryParse(settings.Get(key, ""), out bool value) ? value : fallback;
    }

    public static string GetAdminPassword(PalworldRateSettings settings)
    {
        return settings.Get("AdminPassword", "");
    }

    /// <summary>
    /// Thresholds are a spawn rate above 3, more than 32 players, or an autosave span below 10. A
    /// value that does not parse with the invariant culture falls to the default arm and is not
    /// risky: PalSpawnNumRate "3.5" is risky, "3,5" is not.
    /// </summary>
    public static bool IsRiskyValue(string key, string value)
    {
        return key switch
        {
            "PalSpawnNumRate" when TryGetDouble(value, out double number) => number > 3,
            "ServerPlayerMaxNum" when TryGetDouble(value, out double number) => number > 32,
            "AutoSaveSpan" when TryGetDouble(value, out double number) => number < 10,
            _ => false
        };
    }

    /// <summary>
    /// True when an OptionSettings opening exists; it does not check that the list is ever closed.
    /// </summary>
    public static bool ContainsOptionSettings(string content) =>
        OptionSettingsStartRegex.IsMatch(content);

    /// <summary>
    /// Synchronous load under the same per-path lock the async methods use.
    /// </summary>
    public PalWorldSettingsDocument LoadDocument(string settingsPath)
    {
        SemaphoreSlim fileLock = GetFileLock(settingsPath);
        fileLock.Wait();
        try
        {
            return LoadDocumentCore(settingsPath);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Same steps as SaveAsync but fully synchronous, holding the lock across the re-read, merge,
    /// validation, backup and write.
    /// </summary>
    public void SaveDocument(string settingsPath, PalWorldSettingsDocument document)
    {
        SemaphoreSlim fileLock = GetFileLock(settingsPath);
        fileLock.Wait();
        try
        {
            PalWorldSettingsDocument latest = LoadDocumentCore(settingsPath);
            if (!MergeModifiedEntries(latest, document))
            {
                return;
            }

            Validate(latest);
            CreateBackupFile(settingsPath);
            var optionText = string.Join(",", latest.Entries.Select(FormatEntry));
            var updatedContent = latest.OriginalContent[..latest.OptionStart] + optionText +
                                 latest.OriginalContent[latest.OptionEnd..];
            WriteAllTextAtomically(settingsPath, updatedContent);
        }
        finally
        {
            fileLock.Release();
        }
    }

    /// <summary>
    /// Throws FileNotFoundException for a missing file and InvalidOperationException when no
    /// balanced OptionSettings list exists.
    /// </summary>
    private static PalWorldSettingsDocument LoadDocumentCore(string settingsPath)
    {
        if (!File.Exists(settingsPath))
        {
            throw new FileNotFoundException("PalWorldSettings.ini 파일을 찾을 수 없습니다.", settingsPath);
        }

        var content = File.ReadAllText(settingsPath);
        return ParseDocument(settingsPath, content);
    }

    private static PalWorldSettingsDocument ParseDocument(string settingsPath, string content)
    {
        if (!File.Exists(settingsPath))
        {
            throw new FileNotFoundException("PalWorldSettings.ini 파일을 찾을 수 없습니다.", settingsPath);
        }

        (int optionStart, int optionEnd) = FindOptionSettingsRange(content);
        // Also covers an OptionSettings opening whose parenthesis is never closed, since the range
        // search then returns -1 for both ends.
        if (optionStart < 0)
        {
            throw new InvalidOperationException("PalWorldSettings.ini에서 OptionSettings 항목을 찾을 수 없습니다.");
        }

        var document = new PalWorldSettingsDocument
        {
            OriginalContent = content,
            OptionStart = optionStart,
            OptionEnd = optionEnd
        };

        // EntriesByKey is assigned by indexer, so for a duplicated key the lookup holds the last
        // occurrence while Entries keeps every one in file order.
        foreach (PalWorldSettingEntry entry in ParseEntries(content[optionStart..optionEnd]))
        {
            document.Entries.Add(entry);
            document.EntriesByKey[entry.Key] = entry;
        }

        return document;
    }

    /// <summary>
    /// Copies the current file next to itself as name.bak.yyyyMMdd_HHmmss_fff in local time; if
    /// that name is taken, it tries suffixes _1 through _999 in turn.
    /// </summary>
    private static string CreateBackupFile(string settingsPath)
    {
        if (!File.Exists(settingsPath))
        {
            throw new FileNotFoundException("PalWorldSettings.ini 파일을 찾을 수 없습니다.", settingsPath);
        }

        var backupPath = $"{settingsPath}.bak.{DateTime.Now:yyyyMMdd_HHmmss_fff}";
        for (var index = 0; index < 1000; index++)
        {
            var candidate = index == 0 ? backupPath : $"{backupPath}_{index}";
            try
            {
                // With overwrite false, the copy fails on an existing name instead of replacing an
                // older backup. The catch swallows the error only when the candidate now exists;
                // any other IO failure propagates.
                File.Copy(settingsPath, candidate, overwrite: false);
                return candidate;
            }
            catch (IOException) when (File.Exists(candidate))
            {
            }
        }

        throw new IOException("PalWorldSettings.ini 백업 파일 이름을 생성하지 못했습니다.");
    }

    private static SemaphoreSlim GetFileLock(string settingsPath)
    {
        // Normalising to the full path lets relative and absolute spellings of one file share a
        // lock.
        var key = Path.GetFullPath(settingsPath);
        return FileLocks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Copies each modified source entry into destination and returns true if any of them ends up
    /// with a different value.
    /// </summary>
    private static bool MergeModifiedEntries(
        PalWorldSettingsDocument destination,
        PalWorldSettingsDocument source)
    {
        bool changed = false;
        foreach (PalWorldSettingEntry entry in source.Entries.Where(entry => entry.IsModified))
        {
            // The NUL fallback does not equal an ordinary value, so a key absent from the latest
            // file counts as a change.
            var previousValue = destination.Get(entry.Key, "\0");
            destination.Set(entry.Key, entry.Value);
            changed = changed || !string.Equals(previousValue, entry.Value, StringComparison.Ordinal);
        }

        return changed;
    }

    private static async Task<string> BackupCoreAsync(
        string settingsPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var fileLock = GetFileLock(settingsPath);
        await fileLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return CreateBackupFile(settingsPath);
        }
        finally
        {
            fileLock.Release();
        }
    }

    private static async Task<string> ReadAllTextAsync(
        string settingsPath,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(settingsPath))
        {
            throw new FileNotFoundException("PalWorldSettings.ini 파일을 찾을 수 없습니다.", settingsPath);
        }

        return await File.ReadAllTextAsync(settingsPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The temporary file sits in the same folder, and the move then swaps it in for the original
    /// in one step rather than leaving a partly written settings file. The finally block removes
    /// the temporary file when writing or moving fails.
    /// </summary>
    private static void WriteAllTextAtomically(string settingsPath, string content)
    {
        var tempPath = CreateTempPath(settingsPath);
        try
        {
            // The encoding is read from the current file before it is replaced, so a file with a
            // byte-order mark keeps it and one without stays without.
            File.WriteAllText(tempPath, content, GetUtf8Encoding(settingsPath));
            File.Move(tempPath, settingsPath, overwrite: true);
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    /// <summary>
    /// Same temp-then-move approach as WriteAllTextAtomically, but with an awaitable, cancellable
    /// write.
    /// </summary>
    private static async Task WriteAllTextAtomicallyAsync(
        string settingsPath,
        string content,
        CancellationToken cancellationToken)
    {
        var tempPath = CreateTempPath(settingsPath);
        try
        {
            await File.WriteAllTextAsync(tempPath, content, GetUtf8Encoding(settingsPath), cancellationToken)
                .ConfigureAwait(false);
            File.Move(tempPath, settingsPath, overwrite: true);
        }
        finally
        {
            TryDeleteTempFile(tempPath);
        }
    }

    private static string CreateTempPath(string settingsPath)
    {
        var directory = Path.GetDirectoryName(settingsPath)
                        ?? throw new InvalidOperationException("설정 파일 폴더를 확인할 수 없습니다.");
        var fileName = Path.GetFileName(settingsPath);
        // The leading dot and a random GUID in compact 32-digit form keep concurrent writers from
        // choosing the same temporary name.
        return Path.Combine(directory, $".{fileName}.{Guid.NewGuid():N}.tmp");
    }

    private static Encoding GetUtf8Encoding(string settingsPath)
    {
        using var stream = File.OpenRead(settingsPath);
        // Only the three-byte UTF-8 mark EF BB BF is recognised; a shorter file or any other start
        // gives an encoding that writes no mark.
        Span<byte> bom = stackalloc byte[3];
        var bomLength = stream.Read(bom);
        var hasBom = bomLength == 3 && bom[0] == 0xEF && bom[1] == 0xBB && bom[2] == 0xBF;
        return new UTF8Encoding(hasBom);
    }

    private static void TryDeleteTempFile(string tempPath)
    {
        try
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
        catch
        {
            // 임시 파일 정리는 실패해도 원본 설정 파일 저장 결과에는 영향을 주지 않습니다.
        }
    }

    /// <summary>
    /// Entries are produced lazily. A part with no top-level equals sign, or one that starts with
    /// it, is skipped, so empty parts such as those from ",," add nothing.
    /// </summary>
    private static IEnumerable<PalWorldSettingEntry> ParseEntries(string optionText)
    {
        foreach (var part in SplitTopLevel(optionText))
        {
            var separator = FindTopLevelEquals(part);
            if (separator <= 0)
            {
                continue;
            }

            var key = part[..separator].Trim();
            // RawValue keeps the original text, quotes included, so unchanged entries are written
            // back exactly as read.
            var rawValue = part[(separator + 1)..].Trim();
            yield return new PalWorldSettingEntry
            {
                Key = key,
                RawValue = rawValue,
                Value = DecodeValue(rawValue)
            };
        }
    }

    /// <summary>
    /// Untouched entries reuse their raw text. Modified entries without a definition are written as
    /// given, and those with a definition are normalised by type.
    /// </summary>
    private static string FormatEntry(PalWorldSettingEntry entry)
    {
        if (!entry.IsModified)
        {
            return entry.Key + "=" + entry.RawValue;
        }

        if (!PalWorldSettingsDefinitionProvider.RecommendedDefinitionsByKey.TryGetValue(entry.Key, out PalWorldSettingDefinition? definition))
        {
            return entry.Key + "=" + entry.Value;
        }

        return entry.Key + "=" + FormatValue(definition, entry.Value);
    }

    /// <summary>
    /// Float "1.5" becomes 1.500000, Integer "007" becomes 7, Boolean "true" becomes True, and any
    /// unparseable Boolean becomes False. Integer or Float text that fails to parse is written
    /// unchanged, and String values are re-quoted and escaped.
    /// </summary>
    private static string FormatValue(PalWorldSettingDefinition definition, string value)
    {
        return definition.Type switch
        {
            PalWorldSettingType.String => Quote(value),
            PalWorldSettingType.Boolean => bool.TryParse(value, out bool boolValue) && boolValue ? "True" : "False",
            PalWorldSettingType.Integer => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int intValue)
                ? intValue.ToString(CultureInfo.InvariantCulture)
                : value,
            PalWorldSettingType.Float => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double floatValue)
                ? floatValue.ToString("0.000000", CultureInfo.InvariantCulture)
                : value,
            PalWorldSettingType.Enum => value,
            PalWorldSettingType.List => value,
            _ => value
        };
    }

    /// <summary>
    /// Only keys from the provider's definitions are checked, and only entries marked modified, so
    /// a value already stored in the file never blocks a save.
    /// </summary>
    private static void Validate(PalWorldSettingsDocument document)
    {
        foreach (PalWorldSettingDefinition definition in PalWorldSettingsDefinitionProvider.RecommendedDefinitions)
        {
            if (!document.EntriesByKey.TryGetValue(definition.Key, out PalWorldSettingEntry? entry)
                || string.IsNullOrWhiteSpace(entry.Value))
            {
                // A missing or blank ServerName is filled with the definition's default, or with a
                // fixed name when that default is blank; other missing or blank keys are left
                // alone.
                if (definition.Key == "ServerName")
                {
                    document.Set(
                        definition.Key,
                        string.IsNullOrWhiteSpace(definition.DefaultValue)
                            ? "Default Palworld Server"
                            : definition.DefaultValue);
                }

                continue;
            }

            if (!entry.IsModified)
            {
                continue;
            }

            if (definition.Type == PalWorldSettingType.Integer)
            {
                if (!int.TryParse(entry.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
                {
                    throw new InvalidOperationException($"{definition.DisplayName} 값은 정수여야 합니다.");
                }

                ValidateRange(definition, value);
            }
            else if (definition.Type == PalWorldSettingType.Float)
            {
                if (!double.TryParse(entry.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                {
                    throw new InvalidOperationException($"{definition.DisplayName} 값은 숫자여야 합니다.");
                }

                // Negative numbers are rejected before the definition's own range applies, even
                // when the definition has no minimum.
                if (value < 0)
                {
                    throw new InvalidOperationException($"{definition.DisplayName} 값은 0 이상이어야 합니다.");
                }

                ValidateRange(definition, value);
            }
            else if (definition.Type == PalWorldSettingType.Boolean && !bool.TryParse(entry.Value, out _))
            {
                throw new InvalidOperationException($"{definition.DisplayName} 값은 True 또는 False여야 합니다.");
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive: a value equal to Min or Max passes. Integer values arrive here widened
    /// to double.
    /// </summary>
    private static void ValidateRange(PalWorldSettingDefinition definition, double value)
    {
        if (definition.Min.HasValue && value < definition.Min.Value)
        {
            throw new InvalidOperationException($"{definition.DisplayName} 값은 {definition.Min.Value} 이상이어야 합니다.");
        }

        if (definition.Max.HasValue && value > definition.Max.Value)
        {
            throw new InvalidOperationException($"{definition.DisplayName} 값은 {definition.Max.Value} 이하를 권장합니다.");
        }
    }

    /// <summary>
    /// Scans from just after the matched parenthesis at depth 1, skipping characters inside
    /// unescaped quotes, and returns the index of the matching closing parenthesis. For
    /// OptionSettings=(A=1,B=(X=2)), the inner pair raises depth to 2 and back, and the last
    /// parenthesis brings it to 0.
    /// </summary>
    private static (int Start, int End) FindOptionSettingsRange(string content)
    {
        Match match = OptionSettingsStartRegex.Match(content);
        if (!match.Success)
        {
            return (-1, -1);
        }

        var depth = 1;
        var inQuotes = false;
        var start = match.Index + match.Length;

        for (var index = start; index < content.Length; index++)
        {
            var character = content[index];
            // The quote toggles the state before the check below, so parentheses inside a quoted
            // value are ignored.
            if (character == '"' && !IsEscaped(content, index))
            {
                inQuotes = !inQuotes;
            }

            if (inQuotes)
            {
                continue;
            }

            if (character == '(')
            {
                depth++;
            }
            else if (character == ')')
            {
                depth--;
                if (depth == 0)
                {
                    return (start, index);
                }
            }
        }

        return (-1, -1);
    }

    /// <summary>
    /// Splits on commas that are outside quotes and at depth 0, so nested lists and quoted commas
    /// stay in one part. Empty text yields nothing, and a trailing comma adds no empty part.
    /// </summary>
    private static IEnumerable<string> SplitTopLevel(string text)
    {
        var start = 0;
        var depth = 0;
        var inQuotes = false;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '"' && !IsEscaped(text, index))
            {
                inQuotes = !inQuotes;
            }

            if (!inQuotes)
            {
                if (character == '(')
                {
                    depth++;
                }
                else if (character == ')')
                {
                    depth--;
                }
                else if (character == ',' && depth == 0)
                {
                    yield return text[start..index];
                    start = index + 1;
                }
            }
        }

        if (start < text.Length)
        {
            yield return text[start..];
        }
    }

    /// <summary>
    /// Returns the first top-level equals sign, so an equals sign inside quotes or inside a nested
    /// (K=V) does not move the key boundary; returns -1 when there is none.
    /// </summary>
    private static int FindTopLevelEquals(string text)
    {
        var depth = 0;
        var inQuotes = false;

        for (var index = 0; index < text.Length; index++)
        {
            var character = text[index];
            if (character == '"' && !IsEscaped(text, index))
            {
                inQuotes = !inQuotes;
            }

            if (inQuotes)
            {
                continue;
            }

            if (character == '(')
            {
                depth++;
            }
            else if (character == ')')
            {
                depth--;
            }
            else if (character == '=' && depth == 0)
            {
                return index;
            }
        }

        return -1;
    }

    /// <summary>
    /// Strips one pair of surrounding quotes and undoes Quote's escaping, turning \" into " and \\
    /// into \; unquoted values are returned untouched.
    /// </summary>
    private static string DecodeValue(string value)
    {
        if (value.Length >= 2 && value[0] == '"' && value[^1] == '"')
        {
            return value[1..^1]
                .Replace("\\\"", "\"", StringComparison.Ordinal)
                .Replace("\\\\", "\\", StringComparison.Ordinal);
        }

        return value;
    }

    /// <summary>
    /// Escapes backslashes first and then quotes, so the backslashes added for quotes are not
    /// doubled; a"b becomes "a\"b".
    /// </summary>
    private static string Quote(string value)
    {
        return "\"" + value.Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"";
    }

    /// <summary>
    /// Counts the backslashes directly before the index; an odd count means the character is
    /// escaped. In \\" the two backslashes escape each other and the quote still counts.
    /// </summary>
    private static bool IsEscaped(string text, int index)
    {
        var backslashCount = 0;
        for (var cursor = index - 1; cursor >= 0 && text[cursor] == '\\'; cursor--)
        {
            backslashCount++;
        }

        return backslashCount % 2 == 1;
    }

    /// <summary>
    /// With the invariant culture and NumberStyles.Float, a dot is the only decimal separator and
    /// thousands separators make parsing fail.
    /// </summary>
    private static bool TryGetDouble(string value, out double result)
    {
        return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result);
    }
}
