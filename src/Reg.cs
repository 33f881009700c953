using Microsoft.Win32;

/// <summary>Reads values of the registry (under Mono, its own registry store), such as the installed client's version.</summary>
public static class Reg
{
    public static readonly RegistryKey HKEY_LOCAL_MACHINE = Registry.LocalMachine;

    /// <summary>The value name under root\path as text; "" when the key or value is missing.</summary>
    public static string GetRegKeyValue(RegistryKey root, string path, string name)
    {
        using (RegistryKey k = root.OpenSubKey(path)) return k?.GetValue(name)?.ToString() ?? "";
    }
}
