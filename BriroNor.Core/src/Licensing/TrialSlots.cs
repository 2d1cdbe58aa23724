/*
 * Stores one trial record string in a file, a registry value or memory, where Read returns null
 * when nothing is stored and Write replaces the whole record. The file slot writes a temp file
 * beside the target and then moves it over, keeping the folder and file hidden when asked. Read
 * and Write catch nothing, so their exceptions reach the caller.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace BriroNor.Core.Licensing;

/// <summary>A record in a file.</summary>
public sealed class FileTrialSlot : ITrialSlot
{
    private readonly string _path;
    private readonly bool _hidden;

    /// <param name="hidden">For slots under an application data root: the folder and
    /// the file are marked hidden.</param>
    public FileTrialSlot(string path, bool hidden = false)
    {
        _path = path;
        _hidden = hidden;
    }

    public string? Read() => File.Exists(_path) ? File.ReadAllText(_path) : null;

    public void Write(string record)
    {
        var dir = Path.GetDirectoryName(_path)!;
        if (!Directory.Exists(dir))
        {
            var created = Directory.CreateDirectory(dir);
            // Hidden is applied only when the folder is newly created, so an existing folder keeps
            // its attributes.
            if (_hidden) created.Attributes |= FileAttributes.Hidden;
        }
        // The target is replaced by one move rather than rewritten in place.
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, record);
        if (File.Exists(_path))
            File.SetAttributes(_path, FileAttributes.Normal);  // hidden files refuse Replace
        File.Move(tmp, _path, overwrite: true);
        // Hidden is set again after the move because it was cleared to Normal beforehand.
        if (_hidden) File.SetAttributes(_path, FileAttributes.Hidden);
    }
}

/// <summary>A record under the user's own HKEY_CURRENT_USER hive (HKCU).</summary>
[SupportedOSPlatform("windows")]
public sealed class RegistryTrialSlot : ITrialSlot
{
    private readonly string _subKey;
    private readonly string _valueName;

    public RegistryTrialSlot(string subKey, string valueName)
    {
        _subKey = subKey;
        _valueName = valueName;
    }

    public string? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(_subKey);
        // A missing key, or a value that is not a string, reads as null.
        return key?.GetValue(_valueName) as string;
    }

    public void Write(string record)
    {
        // CreateSubKey opens the key when it exists and creates it otherwise, so the first write
        // needs no setup.
        using var key = Registry.CurrentUser.CreateSubKey(_subKey, writable: true);
        key.SetValue(_valueName, record, RegistryValueKind.String);
    }
}

/// <summary>In-memory slot, for tests.</summary>
public sealed class MemoryTrialSlot : ITrialSlot
{
    public string? Record { get; set; }
    public string? Read() => Record;
    public void Write(string record) => Record = record;
}
