using VelriDor.Core;

namespace VelriDor.Ldfs.Mount;

/// <summary>
/// A record for the result of a vault creation - the fresh vault's id, a snapshot of the
/// 24 recovery words, and, when the host had no primary unlocker to register, the fresh
/// volume's VMK.
/// </summary>
public sealed record VaultCreateResult(string VaultId, string[] RecoveryWords,
    SecureBytes? Vmk = null);
