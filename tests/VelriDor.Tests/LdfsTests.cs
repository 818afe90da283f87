/*
 * Tests the encrypted volume: files and folders under encrypted names, block-wise content
 * encryption, ranged reads and writes, truncation, rename and delete, long-name sidecars, AES-SIV
 * and a password-protected decoy container. NewVolume derives keys from a fresh VMK and "vault-1"
 * and returns the VMK, so a test can derive the same keys again and reopen the volume. Each
 * instance works in its own temporary folder, which Dispose removes.
 */
using System.Text;
using VelriDor.Core;
using VelriDor.Ldfs;

namespace VelriDor.Tests;

public class LdfsTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "velridor-ldfs-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Byte values vary with position and, through i / 251, with how far into the data they are, so
    /// data landing at the wrong offset shows up. For i = 251 the byte is (1757 + 1) mod 256 = 222.
    /// </summary>
    private static byte[] Pattern(int n) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + i / 251)).ToArray();

    private (LdfsVolume Volume, SecureBytes Vmk) NewVolume()
    {
        var vmk = KeyHierarchy.GenerateVmk();
        return (LdfsVolume.Create(_dir, LdfsKeys.Derive(vmk, "vault-1")), vmk);
    }

    [Fact]
    public void VolumeStoresFilesAndFoldersUnderEncryptedNames()
    {
        var (volume, vmk) = NewVolume();
        volume.CreateDirectory("docs");
        volume.WriteAllBytes("docs/a.txt", Encoding.UTF8.GetBytes("secret text"));

        // Reopening needs the same derived keys and the root directory id the volume was created
        // with. List reports the folder with size 0 and "secret text" as 11 bytes.
        var reopened = LdfsVolume.Open(_dir, LdfsKeys.Derive(vmk, "vault-1"), volume.RootDirId);
        Assert.Equal("secret text", Encoding.UTF8.GetString(reopened.ReadAllBytes("docs/a.txt")));
        Assert.Equal(new[] { new LdfsEntry("docs", true, 0) }, reopened.List(""));
        Assert.Equal(new[] { new LdfsEntry("a.txt", false, 11) }, reopened.List("docs"));
        // Neither names nor content appear on disk in plain text.
        foreach (var f in Directory.EnumerateFileSystemEntries(_dir, "*", SearchOption.AllDirectories))
        {
            Assert.DoesNotContain("docs", Path.GetFileName(f));
            Assert.DoesNotContain("a.txt", Path.GetFileName(f));
            if (File.Exists(f)) Assert.DoesNotContain("secret", Encoding.UTF8.GetString(File.ReadAllBytes(f)));
        }
        // Another vault id derives other keys, which can't open the volume's names.
        var other = LdfsVolume.Open(_dir, LdfsKeys.Derive(vmk, "vault-2"), volume.RootDirId);
        // With keys from another vault id no names decrypt, and List shows an empty root instead
        // of failing. An unknown root id with the right keys gives MetaCorrupt.
        Assert.Empty(other.List(""));
        Assert.Equal(VelriDorErrorKind.MetaCorrupt, Assert.Throws<VelriDorException>(() => LdfsVolume.Open(_dir, LdfsKeys.Derive(vmk, "vault-1"), new byte[16])).Kind);
    }

    [Fact]
    public void RangedWritesAndReadsCrossBlockEdges()
    {
        var (volume, _) = NewVolume();
        volume.CreateEmptyFile("f");
        var data = Pattern(10000);
        // WriteRange returns the number of bytes written, all 10000 here.
        Assert.Equal(10000, volume.WriteRange("f", 0, data));
        Assert.Equal(data.Skip(4000).Take(200).ToArray(), volume.ReadRange("f", 4000, 200));

        // A write across the 4096 edge, then one past the end that leaves a zero gap.
        volume.WriteRange("f", 4090, Enumerable.Repeat((byte)0xAA, 20).ToArray());
        volume.WriteRange("f", 12000, new byte[] { 1, 2, 3 });
        // Traced: the 0xAA bytes cover offsets 4090 to 4109, the end of one 4096 block and the
        // start of the next. The write at 12000 makes the file 12003 bytes long, and offsets 10000
        // to 11999 read back as zeros. A read that starts past the end returns an empty array.
        var all = volume.ReadAllBytes("f");
        Assert.Equal(12003, all.Length);
        Assert.Equal(data.Take(4090), all.Take(4090));
        Assert.All(all.Skip(4090).Take(20), b => Assert.Equal(0xAA, b));
        Assert.Equal(data.Skip(4110).Take(10000 - 4110), all.Skip(4110).Take(10000 - 4110));
        Assert.All(all.Skip(10000).Take(2000), b => Assert.Equal(0, b));
        Assert.Equal(new byte[] { 1, 2, 3 }, all.Skip(12000));
        Assert.Empty(volume.ReadRange("f", 20000, 10));
    }

    [Fact]
    public void TruncateShrinksAndGrowsWithZeros()
    {
        var (volume, _) = NewVolume();
        var data = Pattern(9000);
        volume.WriteAllBytes("f", data);
        // Shrinking to 5000 keeps the first 5000 bytes, and GetSize agrees. Growing to 6000 adds
        // 1000 zero bytes after them, and 0 leaves an empty file.
        volume.Truncate("f", 5000);
        Assert.Equal(data.Take(5000), volume.ReadAllBytes("f"));
        Assert.Equal(5000, volume.GetSize("f"));
        volume.Truncate("f", 6000);
        Assert.Equal(data.Take(5000).Concat(new byte[1000]), volume.ReadAllBytes("f"));
        volume.Truncate("f", 0);
        Assert.Empty(volume.ReadAllBytes("f"));
    }

    [Fact]
    public void RenameMovesAcrossFoldersAndDeleteRemoves()
    {
        var (volume, _) = NewVolume();
        volume.CreateDirectory("a");
        volume.CreateDirectory("b");
        volume.WriteAllBytes("a/x", new byte[] { 42 });
        volume.Rename("a/x", "b/y");
        Assert.False(volume.Exists("a/x"));
        Assert.Equal(new byte[] { 42 }, volume.ReadAllBytes("b/y"));
        volume.WriteAllBytes("a/z", new byte[] { 1 });
        // Rename won't overwrite an existing target. Delete refuses a non-empty folder with
        // IOException and a missing path with FileNotFoundException, and a path holding ".." is
        // rejected with ArgumentException rather than resolved.
        Assert.Throws<IOException>(() => volume.Rename("a/z", "b/y"));

        Assert.Throws<IOException>(() => volume.Delete("b"));
        volume.Delete("b/y");
        volume.Delete("b");
        Assert.False(volume.DirectoryExists("b"));
        Assert.Throws<FileNotFoundException>(() => volume.Delete("b"));
        Assert.Throws<ArgumentException>(() => volume.ReadAllBytes("a/../a/z"));
    }

    [Fact]
    public void LongNamesAreKeptInTheSidecar()
    {
        var (volume, _) = NewVolume();
        // The 224-character name still lists in full. Renaming it to "short" at the root leaves
        // "d" empty.
        var longName = new string('n', 220) + ".txt";
        volume.CreateDirectory("d");
        volume.WriteAllBytes("d/" + longName, new byte[] { 7 });
        Assert.Equal(longName, volume.List("d").Single().Name);
        volume.Rename("d/" + longName, "short");
        Assert.Empty(volume.List("d"));
        Assert.Equal(new byte[] { 7 }, volume.ReadAllBytes("short"));
    }

    [Fact]
    public void EncryptedSizesFollowTheBlockLayout()
    {
        // Worked sizes: an empty file is 20 bytes. A 4096-byte file fills one block that adds 28
        // bytes, giving 20 + 4124. A 5000-byte file takes two blocks, 4096 and 904 bytes, which
        // add 2 × 28 = 56. PlaintextSize must invert every one of these, including sizes on both
        // sides of a block edge.
        Assert.Equal(20, FileContentCrypto.EncryptedSize(0));
        Assert.Equal(20 + 56 + 5000, FileContentCrypto.EncryptedSize(5000));
        Assert.Equal(20 + 4124, FileContentCrypto.EncryptedSize(4096));
        foreach (var n in new long[] { 0, 1, 4095, 4096, 4097, 5000, 8192 })
            Assert.Equal(n, FileContentCrypto.PlaintextSize(FileContentCrypto.EncryptedSize(n)));
        // A tail that holds only nonce and tag can't come from EncryptedSize.
        Assert.Throws<VelriDorException>(() => FileContentCrypto.PlaintextSize(20 + 28));
    }

    [Fact]
    public void BlocksAreBoundToTheirIndex()
    {
        using var key = SecureBytes.Random(32);
        var fileId = FileContentCrypto.NewFileId();
        var block = FileContentCrypto.EncryptBlock(key, fileId, 3, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, FileContentCrypto.DecryptBlock(key, fileId, 3, block));
        // Decrypting under index 4 a block that was sealed as index 3 fails with BlockIntegrity,
        // and the exception carries the index that was asked for.
        var e = Assert.Throws<VelriDorException>(() => FileContentCrypto.DecryptBlock(key, fileId, 4, block, "p"));
        Assert.Equal(VelriDorErrorKind.BlockIntegrity, e.Kind);
        Assert.Equal(4u, e.BlockIndex);
    }

    [Fact]
    public void AesSivMatchesRfc5297()
    {
        using var key = new SecureBytes(Convert.FromHexString("fffefdfcfbfaf9f8f7f6f5f4f3f2f1f0f0f1f2f3f4f5f6f7f8f9fafbfcfdfeff"));
        var ad = Convert.FromHexString("101112131415161718191a1b1c1d1e1f2021222324252627");
        var plaintext = Convert.FromHexString("112233445566778899aabbccddee");
        // The 14-byte plaintext comes out as 30 bytes: a 16-byte synthetic IV followed by 14 bytes
        // of ciphertext. Flipping a bit of byte 20, inside the ciphertext, makes Decrypt return
        // null.
        var output = AesSiv.Encrypt(key, new[] { ad }, plaintext);
        Assert.Equal("85632D07C6E8F37F950ACD320A2ECC9340C02B9690C4DC04DAEF7F6AFE5C", Convert.ToHexString(output));
        Assert.Equal(plaintext, AesSiv.Decrypt(key, new[] { ad }, output));
        output[20] ^= 1;
        Assert.Null(AesSiv.Decrypt(key, new[] { ad }, output));
    }

    [Fact]
    public void DecoyOpensOnlyWithItsPassword()
    {
        Directory.CreateDirectory(_dir);
        // The two keys differ only in their password. A decoy created under one key is found and
        // opened only with that key, and a second CreateDecoy in the same folder throws
        // IOException.
        using var key = DecoyVault.ContainerKey("decoy-pass", "vault-1", 1000);
        using var wrong = DecoyVault.ContainerKey("other-pass", "vault-1", 1000);
        Assert.False(DecoyVaultStore.HasDecoy(_dir, key, "vault-1"));
        var decoy = DecoyVaultStore.CreateDecoy(_dir, key, "vault-1", 100);
        decoy.WriteAllBytes("decoy.txt", new byte[] { 5 });
        Assert.Throws<IOException>(() => DecoyVaultStore.CreateDecoy(_dir, key, "vault-1", 100));

        Assert.True(DecoyVaultStore.HasDecoy(_dir, key, "vault-1"));
        Assert.False(DecoyVaultStore.HasDecoy(_dir, wrong, "vault-1"));
        Assert.Null(DecoyVaultStore.TryOpenDecoy(_dir, wrong, "vault-1"));
        Assert.Equal(new byte[] { 5 }, DecoyVaultStore.TryOpenDecoy(_dir, key, "vault-1")!.ReadAllBytes("decoy.txt"));
        // The control block is bound to its vault id.
        Assert.False(DecoyVaultStore.HasDecoy(_dir, key, "vault-2"));
    }
}
