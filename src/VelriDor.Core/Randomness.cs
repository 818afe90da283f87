/*
 * Fills a new array of the requested length from the operating system's cryptographic generator.
 */
using System.Security.Cryptography;

namespace VelriDor.Core;

/// <summary>Cryptographically secure random bytes.</summary>
public static class Randomness
{
    public static byte[] Bytes(int count)
    {
        var b = new byte[count];
        RandomNumberGenerator.Fill(b);
        return b;
    }
}
