/*
 * Builds a hashed machine identifier from registry values, the system volume serial and the
 * processor count, and caches it in a static field for the rest of the process. Requests are
 * signed with HMAC-SHA256 over the machine ID, a timestamp and a payload. ApplySecurityHeaders
 * computes that signature and writes all three values as request headers, so they always come from
 * the same inputs. Two helpers read and delete an older plain-text ID stored at
 * LocalApplicationData\alreTia\machine_id.txt.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace alreTia.Services;

public static class SecurityHelper
{
    /// <summary>
    /// HMAC key used by GenerateRequestSignature whenever its secretKey argument is null, empty or
    /// whitespace.
    /// </summary>
    public const string DefaultHmacSecret = "YOUR_HMAC_SECRET_HERE";

    /// <summary>
    /// Filled by the first GetMachineId call and returned unchanged afterwards; there is no
    /// locking, so racing first calls may each compute the hash and the last assignment wins.
    /// </summary>
    private static string? _cachedMachineId;

    /// <summary>
    /// Generates a deterministic Machine ID (hashed fingerprint) from local hardware and OS signals
    /// (machine GUID, hardware profile GUID, mainboard, BIOS, CPU, system volume serial, processor count).
    /// The result is cached for the lifetime of the process.
    /// </summary>
    public static string GetMachineId()
    {
        if (!string.IsNullOrEmpty(_cachedMachineId))
        {
            return _cachedMachineId;
        }

        try
        {
            // ReadRegistryValue returns an empty string for a missing key or value or on any
            // error, so an absent source leaves an empty field between the separators instead of
            // throwing.
            string guidA = ReadRegistryValue(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Cryptography", "MachineGuid");
            string guidB = ReadRegistryValue(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\IDConfigDB\Hardware Profiles\0001", "HwProfileGuid");
            string baseboardMfg = ReadRegistryValue(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer");
            string baseboardProduct = ReadRegistryValue(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct");
            string sysProduct = ReadRegistryValue(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName");
            string processor = ReadRegistryValue(RegistryHive.LocalMachine, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString");
            // Retrieve disk volume serial on the system drive
            string volSerial = GetSystemVolumeSerial();

            // Fields are joined with '|' in a fixed order after a constant prefix; changing the
            // prefix, the order or any field changes every machine ID produced.
            string combinedSignature = $"EBOSS-HWID-V2|{guidA}|{guidB}|{baseboardMfg}|{baseboardProduct}|{sysProduct}|{processor}|{volSerial}|{Environment.ProcessorCount}";
            
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(combinedSignature));
                // SHA-256 yields 32 bytes, each written as two lowercase hex digits, so the result
                // is "hw2_" plus 64 characters: 4 + 32 * 2 = 68, matching this capacity.
                var sb = new StringBuilder(4 + bytes.Length * 2);
                // The "hw2_" prefix lets GetLegacyMachineId tell new-format IDs from legacy ones.
                sb.Append("hw2_");
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                _cachedMachineId = sb.ToString();
                return _cachedMachineId;
            }
        }
        catch
        {
            // Uses a different prefix string and fewer inputs than the main path, so on the same
            // machine it yields a different hash, but still in the "hw2_" format.
            string fallback = $"EBOSS-HWID-V2-FB|{Environment.MachineName}|{Environment.ProcessorCount}|{GetSystemVolumeSerial()}";
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(fallback));
                var sb = new StringBuilder(4 + bytes.Length * 2);
                sb.Append("hw2_");
                foreach (var b in bytes)
                {
                    sb.Append(b.ToString("x2"));
                }
                _cachedMachineId = sb.ToString();
                return _cachedMachineId;
            }
        }
    }

    /// <summary>
    /// Reads legacy unhashed Machine ID from disk if present (used for migration).
    /// </summary>
    public static string? GetLegacyMachineId()
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia");
            string path = Path.Combine(dir, "machine_id.txt");
            if (File.Exists(path))
            {
                string saved = File.ReadAllText(path).Trim();
                // Accepts only trimmed content of at least 16 characters that does not start with
                // "hw2_" (case-insensitive), so a file already holding a new-format ID yields
                // null.
                if (!string.IsNullOrEmpty(saved) && saved.Length >= 16 && !saved.StartsWith("hw2_", StringComparison.OrdinalIgnoreCase))
                {
                    return saved;
                }
            }
        }
        catch { }
        // Reached for a missing file, any read error, or content rejected by the check above.
        return null;
    }

    /// <summary>
    /// Deletes the legacy disk cache file to finalize the migration to hardware signature.
    /// </summary>
    public static void DeleteLegacyMachineIdFile()
    {
        // A missing file is a no-op and any IO error is swallowed, so this never throws.
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "alreTia");
            string path = Path.Combine(dir, "machine_id.txt");
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch { }
    }

    private static string ReadRegistryValue(RegistryHive hive, string subKeyPath, string valueName)
    {
        try
        {
            // The 64-bit view keeps a 32-bit process on 64-bit Windows from being redirected to
            // the WOW6432Node copies of keys under SOFTWARE.
            using var baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
            using var subKey = baseKey.OpenSubKey(subKeyPath, false);
            var val = subKey?.GetValue(valueName);
            // A missing subkey or value gives an empty string; found values are trimmed.
            return val?.ToString()?.Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Unicode entry point of the Win32 call; only the serial number output is used, so both name
    /// buffers are passed as null with size 0.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        System.Text.StringBuilder volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        System.Text.StringBuilder fileSystemNameBuffer,
        int fileSystemNameSize);

    private static string GetSystemVolumeSerial()
    {
        try
        {
            // The root of the system directory, e.g. "C:\Windows\System32" gives "C:\"; "C:\\" is
            // used if GetPathRoot returns null.
            if (GetVolumeInformation(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\", null!, 0, out uint serial, out _, out _, null!, 0))
            {
                // Formats the serial as eight uppercase hex digits, e.g. 305419896 becomes
                // "12345678".
                return serial.ToString("X8");
            }
        }
        catch { }
        // Any failure gives this constant, so the machine signature still gets a fixed-width
        // field.
        return "00000000";
    }

    /// <summary>
    /// Returns the lowercase hex HMAC-SHA256 of "machineId:timestamp:payload", keyed with secretKey
    /// or DefaultHmacSecret when that is blank.
    /// </summary>
    public static string GenerateRequestSignature(string machineId, long timestamp, string payload, string? secretKey = null)
    {
        string secret = string.IsNullOrWhiteSpace(secretKey) ? DefaultHmacSecret : secretKey;
        // For example, machineId "hw2_ab", timestamp 42 and payload "{}" are signed as
        // "hw2_ab:42:{}".
        string stringToSign = $"{machineId}:{timestamp}:{payload}";
        
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        var hashBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
        var sb = new StringBuilder(hashBytes.Length * 2);
        foreach (var b in hashBytes)
        {
            sb.Append(b.ToString("x2"));
        }
        // Each byte is already written as lowercase hex, so the result is 64 lowercase characters.
        return sb.ToString().ToLowerInvariant();
    }

    public static void ApplySecurityHeaders(HttpRequestMessage request, string machineId, long timestamp, string payload, string? secretKey = null)
    {
        string signature = GenerateRequestSignature(machineId, timestamp, payload, secretKey);
        
        // HttpRequestHeaders.Add appends rather than replaces, so these headers are removed first;
        // otherwise re-signing the same request would leave two values per header.
        request.Headers.Remove("X-Machine-Id");
        request.Headers.Remove("X-Timestamp");
        request.Headers.Remove("X-Signature");

        request.Headers.Add("X-Machine-Id", machineId);
        request.Headers.Add("X-Timestamp", timestamp.ToString());
        request.Headers.Add("X-Signature", signature);
    }
}
