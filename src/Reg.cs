using System;
using Microsoft.Win32;

/// <summary>Reads of the registry (under Mono, its registry emulation).</summary>
public static class Reg
{
    public static readonly RegistryKey HKEY_LOCAL_MACHINE = Registry.LocalMachine;

    /// <summary>The value name of key path under root, as text; "" when the key or value is missing or cannot be read.</summary>
    public static string GetRegKeyValue(RegistryKey root, string path, string name)
    {
        try
        {
            using (RegistryKey key = root.OpenSubKey(path))
                return key?.GetValue(name)?.ToString() ?? "";
        }
        catch (Exception e) when (e is System.Security.SecurityException || e is UnauthorizedAccessException || e is System.IO.IOException)
        {
            return "";
        }
    }
}
