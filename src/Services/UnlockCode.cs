using System;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace RaldaVik.Services;

/// <summary>
/// The direct-download activation code: a 4-digit code derived from the buyer's
/// 4-digit reference with a secret HMAC key. Works offline, without the Microsoft Store.
/// </summary>
public static class UnlockCode
{
    // Production HMAC key (64 hex digits) goes here.
    private static readonly byte[] Key = Convert.FromHexString("0000000000000000000000000000000000000000000000000000000000000000");

    // "F35L1" prefixes the reference hashed to produce the unlock code.
    private const string Version = "F35L1";

    /// <summary>
    /// The buyer's 4-digit reference, derived from the machine GUID in the registry.
    /// When that key can't be read, a per-install id persisted in settings is used instead.
    /// </summary>
    public static string GetRef(AppSettingsService settings)
    {
        // Uses the 64-bit registry view so a 32-bit process reads the same MachineGuid as a 64-bit
        // one.
        var guid = ReadMachineGuid();
        if (string.IsNullOrEmpty(guid))
        {
            if (string.IsNullOrEmpty(settings.Data.UnlockMachineId))
            {
                // Generated once and saved, so the reference stays the same across runs of this
                // install.
                settings.Data.UnlockMachineId = Guid.NewGuid().ToString("N");
                settings.Save();
            }
            guid = settings.Data.UnlockMachineId!;
        }
        // Domain-separated from the code hash, and folded to four digits (see FourDigits).
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("F35L-REF|" + guid.Trim().ToLowerInvariant()));
        return FourDigits(bytes);
    }

    public static string Expected(string reference)
    {
        // Hashes the reference exactly as given, so it must be the four-digit string from GetRef,
        // leading zeros included.
        var bytes = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes(Version + "|" + reference));
        return FourDigits(bytes);
    }

    /// <summary>
    /// Compare the customer's typed code against the expected one in constant time.
    /// </summary>
    public static bool IsValid(string reference, string code)
    {
        var normalized = Normalize(code);
        // Exactly four digits are required after normalizing. FixedTimeEquals takes the same time
        // wherever the bytes differ.
        return normalized.Length == 4 &&
               CryptographicOperations.FixedTimeEquals(
                   Encoding.ASCII.GetBytes(normalized),
                   Encoding.ASCII.GetBytes(Expected(reference)));
    }

    /// <summary>
    /// Keep only the digits of an entered code; Thai digits are folded to ASCII.
    /// </summary>
    public static string Normalize(string code)
    {
        if (string.IsNullOrEmpty(code)) return "";
        var sb = new StringBuilder(4);
        foreach (var c in code)
        {
            // All other characters, such as spaces and dashes, are dropped, so "๑๒-34" becomes
            // "1234".
            if (c >= '0' && c <= '9') sb.Append(c);
            else if (c >= 0x0E50 && c <= 0x0E59) sb.Append((char)('0' + (c - 0x0E50)));
        }
        return sb.ToString();
    }

    private static string FourDigits(byte[] bytes)
    {
        // Reads the first four bytes as a big-endian uint, takes it mod 10000 and zero-pads:
        // 123456789 gives "6789" and 42 gives "0042".
        return (BinaryPrimitives.ReadUInt32BigEndian(bytes) % 10000u).ToString("D4");
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch
        {
            // Any registry failure returns null, and GetRef then falls back to the saved
            // per-install id.
            return null;
        }
    }
}
