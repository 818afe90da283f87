// Stands in for the .NET 5-8 cryptography members that net48 and Mono lack: HKDF,
// HMACSHA256.HashData, Rfc2898DeriveBytes.Pbkdf2, Aes.EncryptEcb and DSASignatureFormat.
// The work is BouncyCastle's.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

public enum DSASignatureFormat
{
    IeeeP1363FixedFieldConcatenation,
    Rfc3279DerSequence,
}

public static class HKDF
{
    public static void DeriveKey(HashAlgorithmName hashAlgorithmName, ReadOnlySpan<byte> ikm, Span<byte> output, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info)
    {
        var generator = new HkdfBytesGenerator(CryptoCompat.Digest(hashAlgorithmName));
        generator.Init(new HkdfParameters(ikm.ToArray(), salt.ToArray(), info.ToArray()));
        var bytes = new byte[output.Length];
        // An output longer than 255 times the hash length makes BouncyCastle's generator throw
        // DataLengthException, where .NET's HKDF throws ArgumentException.
        generator.GenerateBytes(bytes, 0, bytes.Length);
        bytes.CopyTo(output);
        CryptographicOperations.ZeroMemory(bytes);
    }
}

public static class CryptoCompat
{
    /// <summary>
    /// HKDF.DeriveKey and Pbkdf2 both get their digest here, so they accept only SHA-256 and
    /// SHA-512; SHA-1 and SHA-384, which .NET supports for both, throw CryptographicException
    /// instead.
    /// </summary>
    internal static IDigest Digest(HashAlgorithmName name) =>
        name == HashAlgorithmName.SHA256 ? new Sha256Digest()
        : name == HashAlgorithmName.SHA512 ? new Sha512Digest()
        : throw new CryptographicException($"Unsupported hash algorithm {name}");

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var hmac = new HMACSHA256(key);
            return hmac.ComputeHash(source);
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static void Pbkdf2(ReadOnlySpan<byte> password, ReadOnlySpan<byte> salt, Span<byte> destination, int iterations, HashAlgorithmName hashAlgorithm)
        {
            var generator = new Pkcs5S2ParametersGenerator(Digest(hashAlgorithm));
            // iterations is passed on unchecked; .NET's Pbkdf2 throws ArgumentOutOfRangeException
            // when it is zero or less.
            generator.Init(password.ToArray(), salt.ToArray(), iterations);
            var key = ((KeyParameter)generator.GenerateDerivedMacParameters(destination.Length * 8)).GetKey();
            key.CopyTo(destination);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    extension(SymmetricAlgorithm aes)
    {
        public int EncryptEcb(ReadOnlySpan<byte> plaintext, Span<byte> destination, PaddingMode paddingMode)
        {
            // Only PaddingMode.None on whole 16-byte blocks is handled; .NET's EncryptEcb also
            // pads with PKCS7, ANSI X9.23, ISO 10126 or zeros.
            if (paddingMode != PaddingMode.None || plaintext.Length % 16 != 0) throw new CryptographicException("Only whole blocks without padding are supported.");
            // The block cipher is always AES keyed with aes.Key, whatever SymmetricAlgorithm the
            // call is made on; .NET runs the instance's own algorithm.
            var engine = new AesEngine();
            engine.Init(true, new KeyParameter(aes.Key));
            var input = plaintext.ToArray();
            var output = new byte[input.Length];
            for (var i = 0; i < input.Length; i += 16) engine.ProcessBlock(input, i, output, i);
            output.CopyTo(destination);
            return output.Length;
        }
    }
}
