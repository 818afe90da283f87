/*
 * Bundles one registered vault's layout, header and coordinator with its mutable lock state and
 * unlock flags.
 */
using VelriDor.Core;
using VelriDor.Ldfs.Mount;
using VelriDor.Vault;

namespace VelriDor.App;

// One registered .vault file.
public sealed class VaultEntry
{
    public required VaultLayout Layout { get; init; }
    public required VelriDor.Core.Header Header { get; init; }
    public required VaultCoordinator Coordinator { get; init; }
    public string DisplayName => Header.Label;
    /// <summary>
    /// Recounted from the header's FIDO unlockers on every read; nothing is cached.
    /// </summary>
    public int FidoKeyCount => Header.FidoUnlockers.Count();

    public VaultState State { get; set; } = VaultState.Locked;
    public bool ManualUnlockPending { get; set; }
    public bool OpenOnUnlock { get; set; }
}
