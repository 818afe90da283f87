/*
 * Encrypts and decrypts with AES-256-GCM and derives keys with HKDF-SHA256, using
 * System.Security.Cryptography. GcmSeal picks a nonce and packs the ciphertext, followed by the
 * 16-byte tag, into one GcmBox buffer. GcmOpen splits that buffer at length minus 16 and decrypts
 * it into a SecureBytes. WrappedKey turns a box into base64url strings for JSON and back, so a key
 * goes FromBox, ToBox, then GcmOpen with the same key and aad.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace VelriDor.Core;

public sealed class GcmBox
{
    public byte[] Nonce { get; }
    public byte[] CiphertextAndTag { get; }

    public GcmBox(byte[] nonce, byte[] ciphertextAndTag) { Nonce = nonce; CiphertextAndTag = ciphertextAndTag; }
}

public static class Crypto
{
    public const int NonceLength = 12;
    public const int TagLength = 16;

    /// <summary>
    /// The key is written straight into a new SecureBytes of outputLength bytes, and info is UTF-8
    /// encoded to form the context bytes.
    /// </summary>
    public static SecureBytes HkdfSha256(SecureBytes ikm, ReadOnlySpan<byte> salt, string info, int outputLength = 32)
    {
        var infoBytes = System.Text.Encoding.UTF8.GetBytes(info);
        var output = new SecureBytes(outputLength);
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm.Span, output.Span, salt, infoBytes);
        return output;
    }

    public static GcmBox GcmSeal(SecureBytes key, SecureBytes plaintext, ReadOnlySpan<byte> aad)
    {
        // The nonce is NonceLength bytes from Randomness.Bytes and travels inside the box, so the
        // caller stores nothing separately.
        return GcmSealWithNonce(key, plaintext.Span, Randomness.Bytes(NonceLength), aad);
    }

    /// <summary>
    /// GCM requires that a nonce is never used twice with the same key.
    /// </summary>
    public static GcmBox GcmSealWithNonce(SecureBytes key, ReadOnlySpan<byte> plaintext, byte[] nonce, ReadOnlySpan<byte> aad)
    {
        if (key.Length != 32) throw new ArgumentException("AES-256 key must be 32 bytes");
        var ciphertext = new byte[plaintext.Length];
        var tag = new byte[TagLength];
        using (var useAesGcm = new AesGcm(key.Span, TagLength))
        {
            useAesGcm.Encrypt(nonce, plaintext, ciphertext, tag, aad);
        }

        // A 5-byte plaintext gives a 21-byte buffer, with the ciphertext at 0..4 and the tag at
        // 5..20.
        var combined = new byte[ciphertext.Length + TagLength];
        ciphertext.CopyTo(combined.AsSpan(0));
        tag.CopyTo(combined.AsSpan(ciphertext.Length));
        return new GcmBox(nonce, combined);
    }

    public static SecureBytes GcmOpen(SecureBytes key, GcmBox box, ReadOnlySpan<byte> aad)
    {
        if (key.Length != 32) throw new ArgumentException("AES-256 key must be 32 bytes");
        // With a 21-byte buffer this is 5, so the tag is read from offsets 5..20. Buffers of 16
        // bytes or fewer are rejected before any slicing.
        var ciphertextLength = box.CiphertextAndTag.Length - TagLength;
        if (ciphertextLength <= 0) throw VelriDorException.UnwrapFailed();
        var ciphertext = box.CiphertextAndTag.AsSpan(0, ciphertextLength);
        var tag = box.CiphertextAndTag.AsSpan(ciphertextLength, TagLength);
        var plaintext = new SecureBytes(ciphertextLength);
        try
        {
            using var useAesGcm = new AesGcm(key.Span, TagLength);
            useAesGcm.Decrypt(box.Nonce, ciphertext, tag, plaintext.Span, aad);
            return plaintext;
        }
        catch (Exception)
        {
            // Any failure, such as a wrong key, altered bytes, mismatched aad or a nonce length
            // AesGcm refuses, frees the buffer and becomes the same UnwrapFailed error.
            plaintext.Dispose();
            throw VelriDorException.UnwrapFailed();
        }
    }
}

public sealed class WrappedKey
{
    [JsonPropertyName("nonce")] public string Nonce { get; set; } = "";
    [JsonPropertyName("ciphertext_and_tag")] public string CiphertextAndTag { get; set; } = "";

    public static WrappedKey FromBox(GcmBox box) => new()
    {
        Nonce = Base64Url.Encode(box.Nonce),
        CiphertextAndTag = Base64Url.Encode(box.CiphertextAndTag)
    };

    public GcmBox ToBox()
    {
        var nonce = Base64Url.Decode(Nonce);
        var ct = Base64Url.Decode(CiphertextAndTag);
        // Text that Base64Url.Decode cannot read comes back as null and is reported as a corrupt
        // header.
        if (nonce is null || ct is null) throw VelriDorException.HeaderCorrupt(false);
        return new GcmBox(nonce, ct);
    }
}
