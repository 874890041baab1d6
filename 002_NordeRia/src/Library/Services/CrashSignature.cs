/*
 * Builds a crash signature by joining exception type, failing method and app version with pipes.
 * It hashes that string as UTF-8 with SHA-256 into 64 uppercase hex characters, then prefixes the
 * hash to form a tag.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace NordeRia.Library.Services;

public static class CrashSignature
{
    /// <summary>
    /// Trim affects only the ends of the whole joined string, not each part.
    /// </summary>
    public static string BuildKey(string exceptionType, string failingMethod, string appVersion)
        => $"{exceptionType}|{failingMethod}|{appVersion}".Trim();

    public static string BuildHash(string key)
    {
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(bytes);
    }

    public static string BuildTag(string hash) => $"CrashSig:{hash}";
}
