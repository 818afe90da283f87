using System.Text.Json.Serialization;

namespace VelriDor.Core;

/// <summary>One way to unlock a vault: the VMK wrapped under a key-derived or phrase-derived KEK.</summary>
public sealed class Unlocker
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    /// <summary>"fido2-hmac-secret", "fido2-prf" or "recovery-phrase".</summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("label")] public string Label { get; set; } = "";
    [JsonPropertyName("created_at")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("credential_id")] public string? CredentialId { get; set; }
    [JsonPropertyName("salt")] public string? Salt { get; set; }
    [JsonPropertyName("wrapped_vmk")] public WrappedKey WrappedVmk { get; set; } = new();
}
