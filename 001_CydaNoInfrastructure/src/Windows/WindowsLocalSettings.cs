/*
 * Chooses where local settings live, once per process. With package identity it uses the package's
 * ApplicationData container; without it, a JSON file under the user's local application data
 * folder. Both stores offer the same string and boolean reads and writes, returning null or false
 * for a missing key or a value of the wrong type. The file store rereads and rewrites the whole
 * file on every call and guards each call with a lock.
 */
using System.Text.Json;
using Windows.Storage;

namespace CydaNo.Infrastructure.Windows;

public static class WindowsLocalSettings
{
    /// <summary>
    /// Lazy defers the package check and store creation to first use, and every caller shares the
    /// same instance and therefore the same lock.
    /// </summary>
    private static readonly Lazy<IWindowsLocalSettings> Current = new(() =>
        HasPackageIdentity()
            ? new ApplicationDataLocalSettings(ApplicationData.Current.LocalSettings)
            : new FileLocalSettings(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CydaNo",
                "settings.json")));

    internal static IWindowsLocalSettings Create() => Current.Value;

    [System.Runtime.InteropServices.DllImport(
        "kernel32.dll",
        CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(
        ref uint packageFullNameLength,
        char[]? packageFullName);

    public static bool HasPackageIdentity()
    {
        uint length = 0;
        var result = GetCurrentPackageFullName(ref length, null);
        // With a zero-length buffer, a packaged process gets success or ERROR_INSUFFICIENT_BUFFER
        // (122) because the name does not fit; any other result means no package identity.
        return result == 0 || result == 122;
    }
}

internal sealed class ApplicationDataLocalSettings : IWindowsLocalSettings
{
    private readonly ApplicationDataContainer _settings;
    public ApplicationDataLocalSettings(ApplicationDataContainer settings) => _settings = settings;

    /// <summary>
    /// A value stored with another type reads as null, not as its text.
    /// </summary>
    public string? ReadString(string key) => _settings.Values.TryGetValue(key, out var v)
        ? v as string
        : null;

    public bool ReadBoolean(string key) => _settings.Values.TryGetValue(key, out var value)
        && value is bool state
        && state;

    public void WriteString(string key, string value) => _settings.Values[key] = value;
    public void WriteBoolean(string key, bool value) => _settings.Values[key] = value;
    public void Remove(string key) => _settings.Values.Remove(key);
}

internal sealed class FileLocalSettings : IWindowsLocalSettings
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
    };

    private readonly string _path;
    private readonly object _sync = new();
    public FileLocalSettings(string path) => _path = path;

    public string? ReadString(string key)
    {
        // The lock orders calls within this process only; it does not coordinate with other
        // processes using the same file.
        lock (_sync)
        {
            return Read().TryGetValue(key, out var value)
                    && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
    }

    public bool ReadBoolean(string key)
    {
        lock (_sync)
        {
            return Read().TryGetValue(key, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False
                && value.GetBoolean();
        }
    }

    public void WriteString(string key, string value)
        => Write(key, JsonSerializer.SerializeToElement(value));

    public void WriteBoolean(string key, bool value)
        => Write(key, JsonSerializer.SerializeToElement(value));

    public void Remove(string key)
    {
        lock (_sync)
        {
            var values = Read();
            // The file is rewritten only when the key was present.
            if (values.Remove(key))
            {
                Save(values);
            }
        }
    }

    private void Write(string key, JsonElement value)
    {
        lock (_sync)
        {
            // Read, change and save happen under one lock, so concurrent writes in this process do
            // not drop each other's keys.
            var values = Read();
            values[key] = value;
            Save(values);
        }
    }

    private Dictionary<string, JsonElement> Read()
    {
        // A missing file reads as an empty set of keys.
        if (!File.Exists(_path))
        {
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }

        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllBytes(_path))
                ?? new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
        catch (JsonException)
        {
            return new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        }
    }

    private void Save(Dictionary<string, JsonElement> values)
    {
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory))
        {
            throw new InvalidOperationException("The local settings path is invalid.");
        }

        Directory.CreateDirectory(directory);
        // The new content goes to a temp file that is then moved over the target, so the settings
        // file is replaced whole rather than half-written.
        var tempPath = _path + ".tmp";
        File.WriteAllBytes(tempPath, JsonSerializer.SerializeToUtf8Bytes(values, SerializerOptions));
        File.Move(tempPath, _path, overwrite: true);
    }
}
