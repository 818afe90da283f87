/*
 * Exercises the core primitives and the vault header: BIP39 recovery words, AES-GCM sealing,
 * HKDF-SHA256, base64url, header storage with its backup copy, and wrapping the vault master key
 * (VMK) under FIDO and recovery unlockers. NewHeader builds a header whose two unlockers wrap one
 * VMK for vault id "vault-1", and the header and unwrap tests build on it. Header files go in a
 * per-instance temporary folder that Dispose removes, and xUnit creates a new instance for each
 * test, so tests never see each other's files.
 */
using System.Text;
using VelriDor.Core;

namespace VelriDor.Tests;

public class CoreTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "velridor-core-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    [Fact]
    public void RecoveryWordsRoundTripToTheSameEntropy()
    {
        var (entropy, words) = Bip39.GenerateRecovery();
        using (entropy)
        {
            // Twenty-four words is the BIP39 length for 256 bits of entropy, the same size as the
            // 32-byte vector in the next test, and Entropy must turn them back into exactly the
            // generated bytes.
            Assert.Equal(24, words.Length);
            using var back = Bip39.Entropy(words);
            Assert.Equal(entropy.Span.ToArray(), back.Span.ToArray());
        }
    }

    [Fact]
    public void Bip39MatchesTheStandardVectorAndRefusesBadPhrases()
    {
        // BIP39 test vector: 32 bytes of 0x7f.
        using var entropy = new SecureBytes(Enumerable.Repeat((byte)0x7f, 32).ToArray());
        var words = Bip39.Mnemonic(entropy);
        Assert.Equal("legal winner thank year wave sausage worth useful legal winner thank year wave sausage worth useful legal winner thank year wave sausage worth title", string.Join(" ", words));

        // Each broken phrase differs from the valid one in a single way: a last word that exists
        // but breaks the checksum it carries, a word outside the list, and a phrase one word
        // short. All three must give BadMnemonic rather than some other entropy.
        var badChecksum = (string[])words.Clone();
        badChecksum[23] = "zoo";
        Assert.Equal(VelriDorErrorKind.BadMnemonic, Assert.Throws<VelriDorException>(() => Bip39.Entropy(badChecksum)).Kind);
        var unknown = (string[])words.Clone();
        unknown[0] = "notaword";
        Assert.Equal(VelriDorErrorKind.BadMnemonic, Assert.Throws<VelriDorException>(() => Bip39.Entropy(unknown)).Kind);
        Assert.Equal(VelriDorErrorKind.BadMnemonic, Assert.Throws<VelriDorException>(() => Bip39.Entropy(words.Take(23).ToArray())).Kind);
    }

    [Fact]
    public void ParsePhraseSplitsOnAnythingButLettersAndLowersCase()
    {
        // Digits, dots, parentheses, commas, spaces and newlines all act as separators and leave
        // no empty entries, and "Abandon" comes back lower-case.
        Assert.Equal(new[] { "abandon", "ability", "zoo" }, Bip39.ParsePhrase(" 1. Abandon\n2) ability,zoo "));
    }

    [Fact]
    public void GcmOpensWhatItSealedAndRefusesTampering()
    {
        using var key = SecureBytes.Random(32);
        using var msg = new SecureBytes(Encoding.UTF8.GetBytes("hello"));
        var box = Crypto.GcmSeal(key, msg, "aad"u8);
        // The box holds the ciphertext plus a 16-byte tag: "hello" is 5 bytes, so the total is 21.
        Assert.Equal(5 + 16, box.CiphertextAndTag.Length);
        using (var opened = Crypto.GcmOpen(key, box, "aad"u8))
            Assert.Equal("hello", Encoding.UTF8.GetString(opened.Span.ToArray()));

        // Opening must fail when the associated data differs and after one ciphertext bit is
        // flipped. The flip changes the box in place, so it has to come after the good open. A
        // 16-byte key is refused outright with ArgumentException.
        Assert.Equal(VelriDorErrorKind.UnwrapFailed, Assert.Throws<VelriDorException>(() => Crypto.GcmOpen(key, box, "other"u8)).Kind);
        box.CiphertextAndTag[0] ^= 1;
        Assert.Equal(VelriDorErrorKind.UnwrapFailed, Assert.Throws<VelriDorException>(() => Crypto.GcmOpen(key, box, "aad"u8)).Kind);
        Assert.Throws<ArgumentException>(() => Crypto.GcmSeal(new SecureBytes(16), msg, default));
    }

    [Fact]
    public void HkdfGivesTheAskedLengthAndSeparatesByInfoAndSalt()
    {
        // RFC 5869 test case 3 (no salt, no info).
        using var ikm = new SecureBytes(Enumerable.Repeat((byte)0x0b, 22).ToArray());
        // Asking for 42 bytes, more than one 32-byte SHA-256 output, checks that the expand step
        // chains blocks as standard HKDF does.
        using var okm = Crypto.HkdfSha256(ikm, default, "", 42);
        Assert.Equal("8DA4E775A563C18F715F802A063C5A31B8A11F5C5EE1879EC3454E5F3C738D2D9D201395FAA4B61A96C8", Convert.ToHexString(okm.Span.ToArray()));
        var salt = new byte[] { 9 };

        // Without a length the output is 32 bytes. Changing only the info ("a" to "b") or only the
        // salt (9 to 1) must change the result.
        using var a = Crypto.HkdfSha256(ikm, salt, "a");
        using var b = Crypto.HkdfSha256(ikm, salt, "b");
        using var c = Crypto.HkdfSha256(ikm, new byte[] { 1 }, "a");
        Assert.Equal(32, a.Length);
        Assert.NotEqual(a.Span.ToArray(), b.Span.ToArray());
        Assert.NotEqual(a.Span.ToArray(), c.Span.ToArray());
    }

    [Fact]
    public void Base64UrlRoundTripsAndRejectsBadText()
    {
        var bytes = new byte[] { 0xfb, 0xff, 0x00, 0x10 };
        // The bytes fb ff 00 10 would need "+" and "/" in standard base64; here they become "-"
        // and "_", with no trailing padding.
        Assert.Equal("-_8AEA", Base64Url.Encode(bytes));
        Assert.Equal(bytes, Base64Url.Decode("-_8AEA"));
        // Decode returns null instead of throwing. "ab+c" uses a character outside the URL
        // alphabet, and five characters is a length that no byte count can produce.
        Assert.Null(Base64Url.Decode("ab+c"));
        Assert.Null(Base64Url.Decode("abcde"));
    }

    /// <summary>
    /// Returns a header with a FIDO unlocker "u-01" and a recovery unlocker "u-recovery" that both
    /// wrap one fresh VMK, bound to "vault-1" and the header's creation time. The out values let
    /// callers unwrap and compare against the original VMK.
    /// </summary>
    private static Header NewHeader(out SecureBytes vmk, out SecureBytes fidoSecret, out SecureBytes recovery)
    {
        vmk = KeyHierarchy.GenerateVmk();
        fidoSecret = SecureBytes.Random(32);
        recovery = SecureBytes.Random(32);
        var header = new Header { VaultId = "vault-1", CreatedAt = "2026-01-01T00:00:00Z" };
        header.Unlockers.Add(VaultCrypto.MakeFidoUnlocker("u-01", "First key", new byte[] { 1, 2 }, new byte[32], fidoSecret, vmk, "vault-1", header.CreatedAt));
        header.Unlockers.Add(VaultCrypto.MakeRecoveryUnlocker(recovery, vmk, "vault-1", header.CreatedAt, "u-recovery"));
        return header;
    }

    [Fact]
    public void HeaderWritesLoadsAndFallsBackToItsBackup()
    {
        var layout = new VaultLayout(_dir);
        var header = NewHeader(out var vmk, out var secret, out var recovery);
        // Write alone must produce both the primary and the backup file, since the fallback below
        // reads the backup without a second write.
        HeaderStore.Write(header, layout);
        var loaded = HeaderStore.Load(layout);
        Assert.False(loaded.FromBackup);
        Assert.Equal(2, loaded.Header.Unlockers.Count);
        using (var unwrapped = VaultCrypto.UnwrapVmk(loaded.Header.FidoUnlockers.Single(), secret, "vault-1"))
            Assert.Equal(vmk.Span.ToArray(), unwrapped.Span.ToArray());

        // Breaking the primary makes Load use the backup and report this through FromBackup. Once
        // the backup is empty as well, Load gives MetaCorrupt.
        File.WriteAllText(layout.HeaderPath, "{ not json");
        var fallback = HeaderStore.Load(layout);
        Assert.True(fallback.FromBackup);
        Assert.Equal("vault-1", fallback.Header.VaultId);

        File.WriteAllText(layout.BackupPath, "");
        Assert.Equal(VelriDorErrorKind.MetaCorrupt, Assert.Throws<VelriDorException>(() => HeaderStore.Load(layout)).Kind);
    }

    [Fact]
    public void HeaderOfANewerFormatIsRefused()
    {
        var layout = new VaultLayout(_dir);
        // A version one above CurrentVersion is refused as UnsupportedVersion, and the exception
        // reports the version that was found.
        HeaderStore.Write(new Header { VaultId = "v", Version = Header.CurrentVersion + 1 }, layout);
        var e = Assert.Throws<VelriDorException>(() => HeaderStore.Load(layout));
        Assert.Equal(VelriDorErrorKind.UnsupportedVersion, e.Kind);
        Assert.Equal(Header.CurrentVersion + 1, e.Version);
    }

    [Fact]
    public void VmkUnwrapsWithEachUnlockerAndNotWithAWrongSecret()
    {
        var header = NewHeader(out var vmk, out var secret, out var recovery);
        using (var viaRecovery = VaultCrypto.UnwrapVmkWithRecovery(header.RecoveryUnlocker!, recovery, header.VaultId))
            Assert.Equal(vmk.Span.ToArray(), viaRecovery.Span.ToArray());

        using var wrong = SecureBytes.Random(32);
        // A wrong secret gives UnwrapFailed on the FIDO path but BadMnemonic on the recovery path,
        // so the two paths report different error kinds.
        Assert.Equal(VelriDorErrorKind.UnwrapFailed, Assert.Throws<VelriDorException>(() => VaultCrypto.UnwrapVmk(header.FidoUnlockers.Single(), wrong, header.VaultId)).Kind);
        Assert.Equal(VelriDorErrorKind.BadMnemonic, Assert.Throws<VelriDorException>(() => VaultCrypto.UnwrapVmkWithRecovery(header.RecoveryUnlocker!, wrong, header.VaultId)).Kind);
        // The wrap is bound to the vault id.
        Assert.Throws<VelriDorException>(() => VaultCrypto.UnwrapVmk(header.FidoUnlockers.Single(), secret, "vault-2"));
    }

    [Fact]
    public void RevokingKeepsTwoWaysToUnlockAndIdsCountUp()
    {
        // With one FIDO unlocker plus recovery, "u-01" can't be revoked. After a second FIDO key
        // is added it can, and the next id moves from "u-02" to "u-03".
        var header = NewHeader(out var vmk, out var secret, out _);
        Assert.False(VaultCrypto.CanRevoke(header, "u-01"));
        Assert.Equal("u-02", VaultCrypto.NextFidoUnlockerId(header));
        header.Unlockers.Add(VaultCrypto.MakeFidoUnlocker(VaultCrypto.NextFidoUnlockerId(header), "Backup key", new byte[] { 3 }, new byte[32], secret, vmk, header.VaultId, header.CreatedAt));
        Assert.True(VaultCrypto.CanRevoke(header, "u-01"));
        Assert.Equal("u-03", VaultCrypto.NextFidoUnlockerId(header));
    }
}
