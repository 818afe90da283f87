using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using VelriDor.Core;

namespace VelriDor.Fido;

/// <summary>
/// The CYDENIX key marker: at the factory, a CYDENIX Key's own P-256 public key (X||Y) is signed
/// with a factory key (P1363) and stored on the key. A key is genuine when its marker verifies under
/// a trusted factory key <em>and</em> names the very key that signed the assertion.
/// </summary>
public static class CydenixMarker
{
    public const string RpId = Header.RpId;

    /// <summary>Factory public keys (X||Y, 64 bytes each) this build trusts. This build carries none.</summary>
    public static IReadOnlyList<byte[]> TrustedKeys { get; } = Array.Empty<byte[]>();

    /// <summary>The marker check is always in force; with no trusted factory key every key is refused.</summary>
    public static bool IsEnforced => true;

    /// <summary>The bytes a factory key signs for the card key <paramref name="publicKeyXy"/>.</summary>
    public static byte[] Message(byte[] publicKeyXy, string rpId) =>
        [.. Encoding.UTF8.GetBytes("CYDENIX-marker-v1\0" + rpId + "\0"), .. publicKeyXy];

    /// <summary>
    /// The card key is recovered from the DER assertion signature over authData||clientDataHash;
    /// the marker must be a trusted factory signature over that recovered key, so a marker copied
    /// from another card fails.
    /// </summary>
    public static bool Verify(byte[] marker, byte[] signature, byte[] authData, byte[] clientDataHash,
        IReadOnlyList<byte[]> trustedKeys, string rpId)
    {
        try
        {
            if (marker.Length != 64 || authData.Length < 37) return false;
            // authData starts with SHA-256 of the relying party id, then the flags; UP must be set.
            if (!authData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(rpId))) || (authData[32] & 0x01) == 0)
                return false;
            var seq = Asn1Sequence.GetInstance(signature);
            var r = DerInteger.GetInstance(seq[0]).PositiveValue;
            var s = DerInteger.GetInstance(seq[1]).PositiveValue;
            var e = new BigInteger(1, SHA256.HashData([.. authData, .. clientDataHash]));
            var mr = new BigInteger(1, marker, 0, 32);
            var ms = new BigInteger(1, marker, 32, 32);
            foreach (var cardXy in RecoverSigners(r, s, e))
            {
                var markerHash = SHA256.HashData(Message(cardXy, rpId));
                if (trustedKeys.Any(k => k.Length == 64 && VerifyHash(k, markerHash, mr, ms))) return true;
            }
            return false;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidCastException or IOException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>The public keys (X||Y) under which (r, s) is a valid signature of the hash e.</summary>
    private static IEnumerable<byte[]> RecoverSigners(BigInteger r, BigInteger s, BigInteger e)
    {
        var domain = EcdsaP256.Domain;
        var n = domain.N;
        if (r.SignValue <= 0 || s.SignValue <= 0 || r.CompareTo(n) >= 0 || s.CompareTo(n) >= 0) yield break;
        var rInv = r.ModInverse(n);
        foreach (byte prefix in new byte[] { 0x02, 0x03 })
        {
            Org.BouncyCastle.Math.EC.ECPoint R;
            try { R = domain.Curve.DecodePoint([prefix, .. r.ToByteArrayUnsigned().PadLeft(32)]); }
            catch (ArgumentException) { continue; }
            // Q = r⁻¹(sR − eG)
            var q = ECAlgorithms.SumOfTwoMultiplies(R, s.Multiply(rInv).Mod(n), domain.G, n.Subtract(e).Multiply(rInv).Mod(n)).Normalize();
            if (q.IsInfinity) continue;
            yield return [.. q.AffineXCoord.GetEncoded(), .. q.AffineYCoord.GetEncoded()];
        }
    }

    private static bool VerifyHash(byte[] publicKeyXy, byte[] hash, BigInteger r, BigInteger s)
    {
        var domain = EcdsaP256.Domain;
        var point = domain.Curve.CreatePoint(new BigInteger(1, publicKeyXy, 0, 32), new BigInteger(1, publicKeyXy, 32, 32));
        if (!point.IsValid()) return false;
        var verifier = new ECDsaSigner();
        verifier.Init(false, new ECPublicKeyParameters(point, domain));
        return verifier.VerifySignature(hash, r, s);
    }

    private static byte[] PadLeft(this byte[] b, int length) =>
        b.Length >= length ? b : [.. new byte[length - b.Length], .. b];
}
