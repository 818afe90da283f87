/*
 * Tests VaultBinding, which enrolls a FIDO key for a vault, and the mock provider's derivation
 * across several candidate credentials. Enforced builds a fresh P-256 factory key and a policy
 * that trusts only its public point. A MockCydenixCard provisioned with that key passes the
 * policy, and each other card tried is refused. BindFails runs a bind that is expected to throw
 * and returns the error kind.
 */
using System.Security.Cryptography;
using VelriDor.Core;
using VelriDor.Fido;

namespace VelriDor.Tests;

public class FidoTests
{
    private static readonly byte[] Salt = Enumerable.Repeat((byte)9, 32).ToArray();

    private static (ECDsa Factory, VaultBinding.Policy Policy) Enforced()
    {
        var factory = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var q = factory.ExportParameters(false).Q;
        // The trusted key is stored as the raw point, X followed by Y, which is 64 bytes for
        // P-256.
        return (factory, new VaultBinding.Policy(true, new[] { q.X!.Concat(q.Y!).ToArray() }));
    }

    private static async Task<VelriDorErrorKind> BindFails(MockFidoProvider fido, VaultBinding.Policy policy, IEnumerable<byte[]>? existing = null) =>
        (await Assert.ThrowsAsync<VelriDorException>(() => VaultBinding.BindAsync(fido, Salt, false, "k", existing, policy: policy))).Kind;

    [Fact]
    public async Task BindingEnrollsAKeyWhenNotEnforced()
    {
        var fido = new MockFidoProvider();
        var touches = new List<int>();
        // With enforcement off, any key enrolls as a new, non-resident credential. onTouch reports
        // touch 1 then touch 2, and a later derivation with the same credential and salt returns
        // the same secret.
        using var bound = await VaultBinding.BindAsync(fido, Salt, false, "First key", onTouch: touches.Add,
            policy: new VaultBinding.Policy(false, Array.Empty<byte[]>()));
        Assert.False(bound.UsedResident);
        Assert.Equal(new[] { 1, 2 }, touches);
        using var again = await fido.DeriveSecretAsync(CydenixMarker.RpId, bound.CredentialId, Salt, false);
        Assert.Equal(bound.Secret.Span.ToArray(), again.Span.ToArray());
    }

    [Fact]
    public async Task EnforcedBindingAcceptsOnlyAProvisionedCard()
    {
        var (factory, policy) = Enforced();
        var card = MockCydenixCard.Provision(factory);
        using (var bound = await VaultBinding.BindAsync(new MockFidoProvider(card: card), Salt, false, "k", policy: policy))
        {
            Assert.True(bound.UsedResident);
            Assert.Equal(card.CredentialId, bound.CredentialId);
        }

        // These are refused under enforcement: a key with no card, an unmarked card, an unmarked
        // card carrying a marker copied from a genuine one, and a card marked by an untrusted
        // factory key. Binding the genuine card again when its credential id is already listed
        // gives DuplicateEnrollment instead.
        Assert.Equal(VelriDorErrorKind.KeyRoleForbidden, await BindFails(new MockFidoProvider(), policy));
        Assert.Equal(VelriDorErrorKind.KeyRoleForbidden, await BindFails(new MockFidoProvider(card: MockCydenixCard.Unmarked()), policy));
        var copied = MockCydenixCard.Unmarked().WithCopiedMarker(card);
        Assert.Equal(VelriDorErrorKind.KeyRoleForbidden, await BindFails(new MockFidoProvider(card: copied), policy));
        // Marked by a factory key this build doesn't trust.
        var (stranger, _) = Enforced();
        Assert.Equal(VelriDorErrorKind.KeyRoleForbidden, await BindFails(new MockFidoProvider(card: MockCydenixCard.Provision(stranger)), policy));
        Assert.Equal(VelriDorErrorKind.DuplicateEnrollment, await BindFails(new MockFidoProvider(card: card), policy, new[] { card.CredentialId }));
    }

    [Fact]
    public async Task DeriveFirstMatchingFindsTheCandidateOnThisKey()
    {
        byte[] a = { 1 }, b = { 2 };
        // Only credential b lives on this mock key, so "A" is skipped and "B" is chosen. The
        // second call shows that the secret is derived with B's own salt, not the first
        // candidate's.
        var fido = new MockFidoProvider(knownCredentials: new[] { b });
        var (serial, secret) = await fido.DeriveFirstMatchingAsync("rp", new[] { ("A", a, Salt), ("B", b, Salt) }, false);
        Assert.Equal("B", serial);
        secret.Dispose();

        var otherSalt = new byte[32];
        (serial, secret) = await fido.DeriveFirstMatchingAsync("rp", new[] { ("A", a, Salt), ("B", b, otherSalt) }, false);
        Assert.Equal("B", serial);
        using var expected = await fido.DeriveSecretAsync("rp", b, otherSalt, false);
        Assert.Equal(expected.Span.ToArray(), secret.Span.ToArray());

        var none = await Assert.ThrowsAsync<VelriDorException>(() => fido.DeriveFirstMatchingAsync("rp", new[] { ("A", a, Salt), ("C", new byte[] { 3 }, Salt) }, false));
        Assert.Equal(VelriDorErrorKind.CredentialNotOnThisKey, none.Kind);
    }
}
