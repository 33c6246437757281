/*
 * Returns a random token: 32 bytes from the system cryptographic generator, written as 64
 * lowercase hex characters.
 */
using System;
using System.Security.Cryptography;

namespace ShutterVaultHub.Services;

public static class TokenGenerator
{
    public static string GenerateToken()
    {
        var bytes = RandomNumberGenerator.GetBytes(32);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
