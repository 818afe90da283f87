using System.Diagnostics;
using VelriDor.Core;
using VelriDor.DeviceWatch;
using VelriDor.Fido;

namespace VelriDor.Tests;

/// <summary>
/// The project's device watcher, device policy and WebAuthn provider on the stand-in key bus
/// (stubs/win32). One shared bus, so these run one at a time.
/// </summary>
[Collection("key bus")]
public class HostStandInTests : IDisposable
{
    private static readonly byte[] Salt = Enumerable.Repeat((byte)5, 32).ToArray();

    public HostStandInTests() => KeyBus.Clear();

    public void Dispose() => KeyBus.Clear();

    private static void Plug(params string[] args) => KeyBus.Plug(args);

    [Fact]
    public void WatcherSeesAUsbKeyPluggedInAndPulledOut()
    {
        using var watcher = new FidoDeviceWatcher(TimeSpan.Zero);
        var events = new System.Collections.Concurrent.BlockingCollection<DeviceChange>();
        // Changes are handed over through a BlockingCollection so the test can wait for each one,
        // for up to five seconds.
        watcher.Start((change, _) => events.Add(change));
        Assert.False(watcher.AnyPresent());

        // A USB key raises Inserted and then shows up as the single listed device. Pulling it
        // raises Removed and leaves no device present.
        Plug("add", "blue", "usb");
        Assert.True(events.TryTake(out var first, 5000));
        Assert.Equal(DeviceChange.Inserted, first);
        Assert.Single(watcher.List());
        Assert.Contains(watcher.Diagnose(), l => l.Contains("← FIDO"));

        Plug("remove", "blue");
        Assert.True(events.TryTake(out var second, 5000));
        Assert.Equal(DeviceChange.Removed, second);
        Assert.False(watcher.AnyPresent());

        // An NFC key is not a HID device.
        Plug("add", "card", "nfc");
        // Adding the NFC card must raise no change within half a second.
        Assert.False(events.TryTake(out _, 500));
    }

    [Fact]
    public void DevicePolicyBlocksAKeyThatIsNotAllowlisted()
    {
        // With nothing present, or with only an NFC card, the policy stays unblocked. A USB key
        // not on the allowlist blocks it, is reported by its device name, and makes
        // EnsureAllowedDevicePresent fail with KeyNotGenuine.
        Assert.False(TelletiaKeyDevicePolicy.IsBlocked());
        Plug("add", "card", "nfc");
        Assert.False(TelletiaKeyDevicePolicy.IsBlocked());
        Plug("add", "blue", "usb");
        Assert.True(TelletiaKeyDevicePolicy.IsBlocked());
        Assert.Equal(new[] { "Stand-in FIDO Key blue" }, TelletiaKeyDevicePolicy.DescribePresentDeviceNames());
        Assert.Equal(VelriDorErrorKind.KeyNotGenuine, Assert.Throws<VelriDorException>(TelletiaKeyDevicePolicy.EnsureAllowedDevicePresent).Kind);
    }

    [Fact]
    public async Task WebAuthnKeyEnrollsAndDerivesPerCredentialAndSalt()
    {
        var fido = new WebAuthnFidoProvider();
        // The WebAuthn provider works here through the plugged-in card. Deriving twice with one
        // credential and salt must agree, and a 32-byte zero salt must give a different secret.
        Plug("add", "card", "nfc");
        var cred = await fido.EnrollAsync(CydenixMarker.RpId, "First key", requirePin: false);
        using var s1 = await fido.DeriveSecretAsync(CydenixMarker.RpId, cred.CredentialId, Salt, false);
        using var s2 = await fido.DeriveSecretAsync(CydenixMarker.RpId, cred.CredentialId, Salt, false);
        using var s3 = await fido.DeriveSecretAsync(CydenixMarker.RpId, cred.CredentialId, new byte[32], false);
        Assert.Equal(s1.Span.ToArray(), s2.Span.ToArray());
        Assert.NotEqual(s1.Span.ToArray(), s3.Span.ToArray());

        // One assertion over several credentials finds the one on this key.
        var other = Randomness.Bytes(32);
        var (serial, secret) = await fido.DeriveFirstMatchingAsync(CydenixMarker.RpId, new[] { ("u-01", other, Salt), ("u-02", cred.CredentialId, Salt) }, false);
        Assert.Equal("u-02", serial);
        Assert.Equal(s1.Span.ToArray(), secret.Span.ToArray());

        // A random credential id that is not enrolled on this key, and the enrolled one under
        // another relying party id, both give CredentialNotOnThisKey.
        var unknown = await Assert.ThrowsAsync<VelriDorException>(() => fido.DeriveSecretAsync(CydenixMarker.RpId, other, Salt, false));
        Assert.Equal(VelriDorErrorKind.CredentialNotOnThisKey, unknown.Kind);
        // A credential is bound to its relying party.
        Assert.Equal(VelriDorErrorKind.CredentialNotOnThisKey, (await Assert.ThrowsAsync<VelriDorException>(() => fido.DeriveSecretAsync("other.example", cred.CredentialId, Salt, false))).Kind);

        // With the card pulled, no key answers, so derive and enroll both end in Timeout rather
        // than a not-found error.
        Plug("remove", "card");
        Assert.Equal(VelriDorErrorKind.Timeout, (await Assert.ThrowsAsync<VelriDorException>(() => fido.DeriveSecretAsync(CydenixMarker.RpId, cred.CredentialId, Salt, false))).Kind);
        Assert.Equal(VelriDorErrorKind.Timeout, (await Assert.ThrowsAsync<VelriDorException>(() => fido.EnrollAsync(CydenixMarker.RpId, "k", false))).Kind);
    }
}
