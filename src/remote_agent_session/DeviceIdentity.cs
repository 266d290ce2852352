/*
 * Resolves the device id and display name, each returning a non-blank configured value unchanged.
 * Otherwise the id hashes the registry MachineGuid, or the machine name when that can't be read,
 * into "pc-" plus 12 lowercase hex characters, and the name is the machine name.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace remote_agent_session;

/// <summary>Stable, human-readable device identity derived from the Windows MachineGuid.</summary>
public static class DeviceIdentity
{
    public static string ResolveId(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return configured!;
        var guid = TryReadMachineGuid() ?? Environment.MachineName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(guid));
        return "pc-" + Convert.ToHexString(hash)[..12].ToLowerInvariant();
    }

    public static string ResolveName(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return configured!;
        return Environment.MachineName;
    }

    private static string? TryReadMachineGuid()
    {
        try
        {
            // The 64-bit registry view finds the key even when the process itself runs as 32-bit.
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            return null;
        }
    }
}
