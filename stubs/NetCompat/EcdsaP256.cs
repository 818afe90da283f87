// Stands in for ECDsa on P-256, whose ECDsa.Create(ECCurve) throws NotImplementedException under
// Mono and whose SignData(…, DSASignatureFormat) overload net48 lacks. Projects alias it as ECDsa.
// The work is BouncyCastle's.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

public sealed class EcdsaP256 : IDisposable
{
    public static readonly ECDomainParameters Domain = new(ECNamedCurveTable.GetByName("P-256"));
    private readonly ECPrivateKeyParameters _private;
    private readonly ECPublicKeyParameters _public;

    private EcdsaP256(ECPrivateKeyParameters privateKey, ECPublicKeyParameters publicKey)
    {
        _private = privateKey;
        _public = publicKey;
    }

    public static EcdsaP256 Create(ECCurve curve)
    {
        // Any curve but P-256 throws PlatformNotSupportedException here, where .NET's ECDsa.Create
        // also makes keys on the other named curves.
        if (curve.Oid?.Value != ECCurve.NamedCurves.nistP256.Oid.Value) throw new PlatformNotSupportedException("Only P-256 is available.");
        var generator = new ECKeyPairGenerator();
        generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
        var pair = generator.GenerateKeyPair();
        return new EcdsaP256((ECPrivateKeyParameters)pair.Private, (ECPublicKeyParameters)pair.Public);
    }

    public ECParameters ExportParameters(bool includePrivateParameters)
    {
        var q = _public.Q.Normalize();
        // D comes from ToByteArrayUnsigned, so it is shorter than 32 bytes when its top byte is
        // zero; .NET pads D to the length of Q.X.
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = q.AffineXCoord.GetEncoded(), Y = q.AffineYCoord.GetEncoded() },
            D = includePrivateParameters ? _private.D.ToByteArrayUnsigned() : null,
        };
    }

    public byte[] SignData(byte[] data, HashAlgorithmName hashAlgorithm, DSASignatureFormat signatureFormat)
    {
        if (hashAlgorithm != HashAlgorithmName.SHA256) throw new CryptographicException("Only SHA-256 is available.");
        // The nonce k is derived deterministically from the key and the hash, so the same key and
        // data always give the same signature, unlike .NET, whose ECDsa signatures differ from
        // call to call.
        var signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
        signer.Init(true, _private);
        var rs = signer.GenerateSignature(SHA256.HashData(data));
        if (signatureFormat == DSASignatureFormat.Rfc3279DerSequence)
            return new DerSequence(new DerInteger(rs[0]), new DerInteger(rs[1])).GetEncoded();
        var p1363 = new byte[64];
        rs[0].ToByteArrayUnsigned().CopyTo(p1363, 32 - rs[0].ToByteArrayUnsigned().Length);
        rs[1].ToByteArrayUnsigned().CopyTo(p1363, 64 - rs[1].ToByteArrayUnsigned().Length);
        return p1363;
    }

    public void Dispose() { }
}
