/*
 * Derives a machine identifier from Windows registry values, the system volume serial and the CPU
 * name, each hashed with SHA-256. Compute folds them into one 16-symbol code grouped as
 * XXXX-XXXX-XXXX-XXXX, and IsWellFormed checks only that shape. Components instead returns one
 * 16-hex-digit hash per part in a fixed order. MatchingComponents counts equal positions against a
 * stored list, so a caller can compare the count with RequiredComponents. Outside Windows, both
 * Compute and Components fall back to the machine name.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BellaNo.Licensing;

/// <summary>
/// Empreinte stable de la machine, basée sur des éléments matériels et système
/// (GUID Windows, volume système, CPU).
/// </summary>
public static class MachineFingerprint
{
    /// <summary>
    /// The 32 symbols divide 256 evenly, so in Format every byte value maps to a symbol with equal
    /// weight.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // sans I, O, 0, 1 ambigus

    /// <summary>Calcule l'empreinte de la machine courante (`XXXX-XXXX-XXXX-XXXX`).</summary>
    public static string Compute()
    {
        if (!OperatingSystem.IsWindows())
        {
            // Hors Windows : repli déterministe.
            return Format(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName)));
        }

        // A missing key yields null and a non-string value fails the cast; both end up as empty
        // text rather than null.
        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            string.Empty) as string ?? string.Empty;

        var cpu = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString",
            string.Empty) as string ?? string.Empty;

        var volumeSerial = SystemVolumeSerial();

        // The prefix, the separators and the field order are all hashed, so changing any of them
        // changes the code on every machine.
        var raw = $"BellaNo|{machineGuid}|{volumeSerial}|{cpu.Trim()}";
        return Format(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>Nombre de composantes qui correspondent entre deux listes de hachages.</summary>
    public static int MatchingComponents(IReadOnlyList<string>? licensed, IReadOnlyList<string> current)
    {
        // Zip stops at the shorter list, and empty stored entries never count, so on non-Windows
        // at most the first slot can match.
        return licensed is null ? 0 : licensed.Zip(current).Count(p => p.First.Length > 0 && p.First == p.Second);
    }

    /// <summary>
    /// Hachages des composantes matérielles actuelles, dans l'ordre fixe
    /// <c>os · disque · cpu · board</c>.
    /// </summary>
    public static IReadOnlyList<string> Components()
    {
        if (!OperatingSystem.IsWindows())
        {
            // The empty strings keep four slots, so positions line up with the Windows order used
            // by MatchingComponents.
            return new[] { Hash("host", Environment.MachineName), string.Empty, string.Empty, string.Empty };
        }

        var machineGuid = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
            "MachineGuid",
            string.Empty) as string ?? string.Empty;

        var cpu = Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString",
            string.Empty) as string ?? string.Empty;

        // String concatenation turns absent or non-string values into empty text, so with neither
        // value found the hashed part is just "|".
        var baseboard = (Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
            "BaseBoardManufacturer",
            string.Empty) as string) + "|" + (Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS",
            "BaseBoardProduct",
            string.Empty) as string);

        return new[]
        {
            Hash("os", machineGuid),
            Hash("disk", SystemVolumeSerial().ToString()),
            Hash("cpu", cpu.Trim()),
            Hash("board", baseboard),
        };
    }

    /// <summary>Nombre de composantes requis.</summary>
    public const int RequiredComponents = 3;

    private static string Hash(string kind, string value)
    {
        // The 64 hex digits are cut to the first 16, which come from the first 8 hash bytes.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"BellaNo|{kind}|{value}")))[..16];
    }

    public static string Format(byte[] hash)
    {
        var sb = new StringBuilder();
        // Only hash bytes 0 to 15 are read, and a dash goes before 4, 8 and 12, giving 16 symbols
        // plus 3 dashes, or 19 characters.
        for (var i = 0; i < 16; i++)
        {
            if (i > 0 && i % 4 == 0)
            {
                sb.Append('-');
            }

            sb.Append(Alphabet[hash[i] % Alphabet.Length]);
        }

        return sb.ToString();
    }

    /// <summary>Validation minimale d'un format `XXXX-XXXX-XXXX-XXXX`.</summary>
    public static bool IsWellFormed(string code) =>
        code.Length == 19 &&
        code.Split('-').All(part => part.Length == 4 && part.All(Alphabet.Contains));

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        System.Text.StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        System.Text.StringBuilder? fileSystemNameBuffer,
        int nFileSystemNameSize);

    private static uint SystemVolumeSerial()
    {
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        // A failed call returns 0, which Components then hashes like any real serial.
        return GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0) ? serial : 0;
    }
}
