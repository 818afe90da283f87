/*
 * Implements deterministic authenticated encryption for short byte strings in the SIV style:
 * Encrypt derives a 16-byte synthetic IV from the associated data and plaintext through S2V, then
 * uses that IV as the CTR counter to encrypt. Decrypt runs the same steps in reverse and
 * recomputes S2V over the recovered plaintext to check it. The caller's key is split into a CMAC
 * half and a CTR half on every call, and both copies are zeroed in finally blocks. The same key,
 * associated data and plaintext always give the same output, because no randomness is involved.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using VelriDor.Core;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Macs;
using Org.BouncyCastle.Crypto.Parameters;

namespace VelriDor.Ldfs;

/// <summary>
/// AES-SIV (RFC 5297): CMAC-S2V + AES-CTR.
/// </summary>
public static class AesSiv
{
    /// <summary>
    /// AES block size; also the length of V, of every CMAC output and of the CTR counter.
    /// </summary>
    private const int Block = 16;

    /// <summary>Returns V (16) + C, where C has the same length as the plaintext.</summary>
    public static byte[] Encrypt(SecureBytes key, IReadOnlyList<byte[]> ad, ReadOnlySpan<byte> plaintext)
    {
        SplitKey(key, out byte[] macKey, out byte[] ctrKey);
        try
        {
            // V is computed from the plaintext before any encryption, so identical inputs give
            // identical ciphertexts.
            byte[] v = S2V(macKey, ad, plaintext);
            byte[] c = new byte[plaintext.Length];
            // CtrIv clears two bits in a copy of V; V itself goes into the output unchanged.
            CtrXor(ctrKey, CtrIv(v), plaintext, c);
            var output = new byte[Block + c.Length];
            v.CopyTo(output, 0);
            c.CopyTo(output, Block);
            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(macKey);
            CryptographicOperations.ZeroMemory(ctrKey);
        }
    }

    /// <summary>Authenticates and decrypts. Returns null on mismatch.</summary>
    public static byte[]? Decrypt(SecureBytes key, IReadOnlyList<byte[]> ad, ReadOnlySpan<byte> input)
    {
        // Anything shorter than V cannot be valid. Exactly 16 bytes is accepted and decrypts to an
        // empty plaintext.
        if (input.Length < Block) return null;
        SplitKey(key, out byte[] macKey, out byte[] ctrKey);
        try
        {
            byte[] v = input[..Block].ToArray();
            ReadOnlySpan<byte> c = input[Block..];
            var plaintext = new byte[c.Length];
            // Decryption comes first because S2V needs the plaintext to rebuild V.
            CtrXor(ctrKey, CtrIv(v), c, plaintext);
            byte[] expected = S2V(macKey, ad, plaintext);
            // Compares in constant time. On a mismatch the decrypted bytes are wiped before null
            // is returned, so unauthenticated plaintext never leaves this method.
            if (!CryptographicOperations.FixedTimeEquals(v, expected))
            {
                CryptographicOperations.ZeroMemory(plaintext);
                return null;
            }
            return plaintext;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(macKey);
            CryptographicOperations.ZeroMemory(ctrKey);
        }
    }

    private static byte[] S2V(byte[] macKey, IReadOnlyList<byte[]> ad, ReadOnlySpan<byte> plaintext)
    {
        // Starts S2V from the CMAC of an all-zero block. Each associated-data entry is then folded
        // in, in list order, by doubling D and XORing in that entry's CMAC. Reordering the list
        // therefore changes V.
        byte[] d = Cmac(macKey, new byte[Block]);
        foreach (byte[] h in ad) d = Xor(Dbl(d), Cmac(macKey, h));

        // For inputs of 16 bytes or more, D is XORed into the final 16 bytes only. The 20-byte
        // example: bytes 4..19 are changed.
        if (plaintext.Length >= Block)
        {
            // xorend: the last 16 bytes are XORed with D.
            byte[] tail = plaintext.ToArray();
            int offset = tail.Length - Block;
            for (int i = 0; i < Block; i++) tail[offset + i] ^= d[i];
            return Cmac(macKey, tail);
        }
        // Shorter plaintext is padded to one block with 0x80 and then zeros, and D is doubled once
        // more before mixing. Empty plaintext becomes 0x80 followed by 15 zero bytes.
        var padded = new byte[Block];
        plaintext.CopyTo(padded);
        padded[plaintext.Length] = 0x80;
        return Cmac(macKey, Xor(Dbl(d), padded));
    }

    private static void SplitKey(SecureBytes key, out byte[] macKey, out byte[] ctrKey)
    {
        // Any even length of 32 or more passes this check. The first half becomes the CMAC key and
        // the second half the CTR key, so a 32-byte key gives two 16-byte AES-128 keys.
        if (key.Length % 2 != 0 || key.Length < 32)
            throw new ArgumentException("AES-SIV key must be 32, 48 or 64 bytes");
        int half = key.Length / 2;
        macKey = key.Span[..half].ToArray();
        ctrKey = key.Span[half..].ToArray();
    }

    private static byte[] Cmac(byte[] key, byte[] data)
    {
        // A new CMAC instance is built per call, so no state is shared between calls.
        var mac = new CMac(new AesEngine());
        mac.Init(new KeyParameter(key));
        mac.BlockUpdate(data, 0, data.Length);
        var output = new byte[Block];
        mac.DoFinal(output, 0);
        return output;
    }

    private static byte[] CtrIv(byte[] v)
    {
        // The last 64 bits are ANDed with 0x7fffffff7fffffff.
        var iv = (byte[])v.Clone();
        iv[8] &= 0x7f;
        iv[12] &= 0x7f;
        return iv;
    }

    private static void CtrXor(byte[] key, byte[] iv, ReadOnlySpan<byte> input, Span<byte> output)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        Span<byte> counter = stackalloc byte[Block];
        iv.CopyTo(counter);
        Span<byte> stream = stackalloc byte[Block];

        // One ECB encryption of the counter gives 16 keystream bytes per step. A 20-byte input
        // takes two steps, and the second uses only 4 bytes. Empty input does no AES work.
        for (int offset = 0; offset < input.Length; offset += Block)
        {
            aes.EncryptEcb(counter, stream, PaddingMode.None);
            int n = Math.Min(Block, input.Length - offset);
            for (int i = 0; i < n; i++)
                output[offset + i] = (byte)(input[offset + i] ^ stream[i]);
            IncrementBE(counter);
        }
    }

    private static void IncrementBE(Span<byte> counter)
    {
        for (int i = counter.Length - 1; i >= 0; i--)
        {
            // Big-endian increment with carry: ...00 FF becomes ...01 00. All bytes FF wrap to
            // zero.
            if (++counter[i] != 0) break;
        }
    }

    private static byte[] Dbl(byte[] s)
    {
        var output = new byte[Block];
        int carry = 0;
        for (int i = Block - 1; i >= 0; i--)
        {
            // Shifts the whole 128-bit value left by one bit, carrying from each byte into the one
            // before it.
            int value = (s[i] << 1) | carry;
            output[i] = (byte)(value & 0xff);
            carry = (value >> 8) & 1;
        }
        // If the bit shifted out of byte 0 was set, the result is reduced by XORing 0x87 into the
        // last byte, as in GF(2^128) doubling.
        if ((s[0] & 0x80) != 0) output[15] ^= 0x87;
        return output;
    }

    private static byte[] Xor(byte[] a, byte[] b)
    {
        var c = new byte[Block];
        for (int i = 0; i < Block; i++) c[i] = (byte)(a[i] ^ b[i]);
        return c;
    }
}
