/*
 * Reads, writes and removes string and Boolean settings by key; ReadString can return null.
 */
namespace CydaNo.Infrastructure.Windows;

internal interface IWindowsLocalSettings
{
    string? ReadString(string key);

    bool ReadBoolean(string key);

    void WriteString(string key, string value);

    void WriteBoolean(string key, bool value);

    void Remove(string key);
}
