// Stands in for .NET's AesGcm, which net48 lacks and Mono only stubs (it throws
// PlatformNotSupportedException). The cipher work is BouncyCastle's GCM.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public sealed class AuthenticationTagMismatchException : CryptographicException
{
    public AuthenticationTagMismatchException() : base("The computed authentication tag did not match the input authentication tag.") { }
}

public sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    /// <summary>
    /// tagSizeInBytes is stored without a check here; .NET's AesGcm throws ArgumentException for a
    /// tag size outside 12 to 16 bytes, while this stub hands any size on to BouncyCastle.
    /// </summary>
    public AesGcm(ReadOnlySpan<byte> key, int tagSizeInBytes)
    {
        if (key.Length is not (16 or 24 or 32)) throw new CryptographicException("Specified key is not a valid size for this algorithm.");
        _key = key.ToArray();
        _tagSize = tagSizeInBytes;
    }

    /// <summary>
    /// The nonce length is not checked here; .NET's AesGcm requires a 12-byte nonce and throws
    /// ArgumentException otherwise, while BouncyCastle's GCM accepts other lengths.
    /// </summary>
    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag, ReadOnlySpan<byte> associatedData = default)
    {
        if (tag.Length != _tagSize || ciphertext.Length != plaintext.Length) throw new ArgumentException("Ciphertext and tag sizes must match the plaintext and the tag size.");
        var output = Run(true, nonce, plaintext.ToArray(), associatedData);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
        CryptographicOperations.ZeroMemory(output);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext, ReadOnlySpan<byte> associatedData = default)
    {
        if (tag.Length != _tagSize || plaintext.Length != ciphertext.Length) throw new ArgumentException("Plaintext and tag sizes must match the ciphertext and the tag size.");
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        byte[] output;
        // On a tag mismatch the plaintext buffer is left as it was, whereas .NET clears it before
        // throwing AuthenticationTagMismatchException.
        try { output = Run(false, nonce, input, associatedData); }
        catch (InvalidCipherTextException) { throw new AuthenticationTagMismatchException(); }
        output.CopyTo(plaintext);
        CryptographicOperations.ZeroMemory(output);
    }

    private byte[] Run(bool encrypt, ReadOnlySpan<byte> nonce, byte[] input, ReadOnlySpan<byte> associatedData)
    {
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        var n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
        gcm.DoFinal(output, n);
        return output;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);
}
