using System.Security.Cryptography;
using System.Text;
using VelriDor.Core;

namespace VelriDor.Fido;

/// <summary>
/// Deterministic mock used by every unit/integration test and CI: no hardware involved.
/// The derived secret is HMAC-SHA256(key = sha256("VelriDor-mock" || credentialId), data = salt)
/// so different credentials / salts all produce different secrets.
/// </summary>
public sealed class MockFidoProvider : IFidoProvider
{
    /// <summary>
    /// When null, every credential id is accepted; otherwise ids are matched by their uppercase hex
    /// form.
    /// </summary>
    private readonly HashSet<string>? _known; // emulates CTAP_ERR_NO_CREDENTIALS
    private readonly string _name;
    private readonly MockCydenixCard? _card; // simulated stock CYDENIX key for resident sign-in

    public MockFidoProvider(
        IEnumerable<byte[]>? knownCredentials = null,
        string simulatedName = "Mock FIDO Key",
        MockCydenixCard? card = null)
    {
        // Hex strings are used because byte arrays in a HashSet compare by reference, so equal ids
        // would never match.
        _known = knownCredentials?.Select(Convert.ToHexString).ToHashSet();
        _name = simulatedName;
        _card = card;
    }

    public override Task<byte[]?> ReadMarkerAsync(CancellationToken ct = default) =>
        Task.FromResult(_card?.Marker);

    public override async Task<ResidentBinding?> BindResidentAsync(
        string rpId, byte[] salt, bool requirePin, CancellationToken ct = default)
    {
        // No card means no resident credential, which the binding path treats as a key that is not
        // CYDENIX.
        if (_card is null) return null;
        var credentialId = _card.CredentialId; // stable per simulated card
        // The resident path reuses the same derivation as the non-resident path, so both give the
        // same secret for the same card and salt.
        var secret = await DeriveSecretAsync(rpId, credentialId, salt, requirePin, ct);
        var rpIdHash = SHA256.HashData(Encoding.UTF8.GetBytes(rpId));
        // rpIdHash, flags (UP, plus UV when pinRequired), signCount = 1
        byte[] authData = [.. rpIdHash, (byte)(requirePin ? 0x05 : 0x01), 0, 0, 0, 1];
        // A fresh client data hash on each call, so two bindings never sign identical bytes.
        var clientDataHash = Randomness.Bytes(32);
        // The signed bytes are authData followed by the client data hash, the order a verifier
        // must rebuild.
        var signature = _card.SignAssertion([.. authData, .. clientDataHash]);
        return new ResidentBinding(credentialId, secret, authData, signature, clientDataHash);
    }

    public override Task<IReadOnlyList<AuthenticatorInfo>> ListAuthenticatorsAsync(CancellationToken ct = default) =>
        Task.FromResult<IReadOnlyList<AuthenticatorInfo>>(
            new[] { new AuthenticatorInfo(_name, HasHmacSecret: true) });

    /// <summary>
    /// The id is random, so with a known-credential list the new id is rejected by
    /// DeriveSecretAsync unless it was added to that list.
    /// </summary>
    public override Task<EnrolledCredential> EnrollAsync(
        string rpId, string userLabel, bool requirePin = true, CancellationToken ct = default) =>
        Task.FromResult(new EnrolledCredential(Randomness.Bytes(32), rpId));

    public override Task<SecureBytes> DeriveSecretAsync(
        string rpId, byte[] credentialId, byte[] salt, bool requirePin,
        CancellationToken ct = default)
    {
        // Emulates a key that does not hold this credential, before any secret is derived.
        if (_known is not null && !_known.Contains(Convert.ToHexString(credentialId)))
            throw VelriDorException.CredentialNotOnThisKey();

        // Example: the 14-byte prefix plus a 32-byte id gives 46 bytes, hashed to a 32-byte HMAC
        // key.
        var material = new byte[Encoding.UTF8.GetByteCount("VelriDor-mock") + credentialId.Length];
        var n = Encoding.UTF8.GetBytes("VelriDor-mock".AsSpan(), material);
        credentialId.CopyTo(material.AsSpan(n));

        var key = SHA256.HashData(material);
        // The output is always 32 bytes whatever the salt length; an empty salt still yields a
        // secret.
        return Task.FromResult(new SecureBytes(HMACSHA256.HashData(key, salt)));
    }
}

/// <summary>
/// A simulated stock CYDENIX card for the discoverable / resident-key path. Each card holds its own
/// ECDSA P-256 key; burning the marker means signing the card's public key with a factory key,
/// and assertions are signed with the card's key.
/// </summary>
public sealed class MockCydenixCard
{
    /// <summary>
    /// Each instance gets a new key pair, so two cards never share an identity, even with a copied
    /// marker.
    /// </summary>
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>The resident credential the card surfaces on assertion.</summary>
    public byte[] CredentialId { get; } = Randomness.Bytes(32);

    /// <summary>The P1363 marker the card advertises, or null if never burned.</summary>
    public byte[]? Marker { get; private set; }

    /// <summary>The card's public key (X||Y), as carried in the credential-key attestation.</summary>
    public byte[] PublicKeyXy
    {
        get
        {
            // Exporting the public parameters only; for P-256 X and Y are 32 bytes each, so the
            // result is 64 bytes.
            var q = _key.ExportParameters(false).Q;
            var xy = new byte[q.X!.Length + q.Y!.Length];
            q.X.CopyTo(xy, 0);
            q.Y!.CopyTo(xy, q.X.Length);
            return xy;
        }
    }

    /// <summary>Burn a valid marker with the factory key.</summary>
    public static MockCydenixCard Provision(ECDsa factoryKey)
    {
        var card = new MockCydenixCard();
        var xy = card.PublicKeyXy;
        // The marker signs the card's own public key, so it is bound to this card and does not
        // verify for another card's assertions.
        card.Marker = factoryKey.SignData(
            CydenixMarker.Message(xy, CydenixMarker.RpId),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return card;
    }

    /// <summary>A card that was never given a marker.</summary>
    public static MockCydenixCard Unmarked() => new();

    /// <summary>One card's identity with another card's marker — the phished-attestation attack.</summary>
    public MockCydenixCard WithCopiedMarker(MockCydenixCard other)
    {
        // Keeps this card's key and credential but takes the other card's marker, or null if that
        // one was never burned.
        Marker = other.Marker;
        return this;
    }

    /// <summary>Sign an assertion the way the card would — WebAuthn assertions use DER ECDSA.</summary>
    internal byte[] SignAssertion(byte[] authDataAndCdh) =>
        _key.SignData(authDataAndCdh, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
}
