using System.Text.Json.Serialization;

namespace VelriDor.Core;

/// <summary>The encrypted volume a header describes.</summary>
public sealed class VolumeSpec
{
    [JsonPropertyName("type")] public string Type { get; set; } = "ldfs-v1";
    [JsonPropertyName("fs")] public string Fs { get; set; } = "ldfs";
    [JsonPropertyName("size_mb")] public long SizeMb { get; set; }
    /// <summary>Base64url of the root folder id; must match the data folder's marker.</summary>
    [JsonPropertyName("root_dir_id")] public string? RootDirId { get; set; }
}
