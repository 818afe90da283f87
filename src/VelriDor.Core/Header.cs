/*
 * Models the vault header as JSON, using System.Text.Json with snake_case property names. Header
 * records the format, the version, cipher and KDF names, a volume spec, a Policy and the list of
 * unlockers. FidoUnlockers and RecoveryUnlocker are filters computed over Unlockers and are left
 * out of the JSON.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelriDor.Core;

public sealed class Policy
{
    /// <summary>
    /// Deserialization leaves missing keys at these initial values: PIN required, lock on sleep on,
    /// and a grace period of 0.
    /// </summary>
    [JsonPropertyName("require_pin")] public bool RequirePin { get; set; } = true;
    [JsonPropertyName("grace_period_sec")] public int GracePeriodSec { get; set; }
    [JsonPropertyName("lock_on_sleep")] public bool LockOnSleep { get; set; } = true;
}

public sealed class Header
{
    public const int CurrentVersion = 1;
    public const string RpId = "CYDENIX.vault.example";

    [JsonPropertyName("format")] public string Format { get; set; } = "cydenix-header";
    [JsonPropertyName("version")] public int Version { get; set; } = CurrentVersion;
    [JsonPropertyName("vault_id")] public string VaultId { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("cipher")] public string Cipher { get; set; } = "aes-256-gcm";
    [JsonPropertyName("kdf")] public string Kdf { get; set; } = "hkdf-sha256";
    [JsonPropertyName("volume")] public VolumeSpec Volume { get; set; } = new();
    [JsonPropertyName("policy")] public Policy Policy { get; set; } = new();
    [JsonPropertyName("unlockers")] public List<Unlocker> Unlockers { get; set; } = new();
    /// <summary>
    /// JSON properties that match no member are collected here and written out again on
    /// serialization, so they survive a load and save.
    /// </summary>
    [JsonExtensionData] public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// This accepts two type strings and is re-evaluated on each access, so edits to Unlockers show
    /// at once.
    /// </summary>
    [JsonIgnore] public IEnumerable<Unlocker> FidoUnlockers => Unlockers.Where(u => u.Type is "fido2-hmac-secret" or "fido2-prf");
    /// <summary>
    /// Only the first match is returned, and the result is null when no unlocker has the recovery
    /// type.
    /// </summary>
    [JsonIgnore] public Unlocker? RecoveryUnlocker => Unlockers.FirstOrDefault(u => u.Type == VaultCrypto.RecoveryType);
}
