namespace VelriDor.DeviceWatch;

/// <summary>A present FIDO security-key HID interface. Value-equatable.</summary>
public sealed record FidoDeviceInfo(string Name, string SymbolicLink);
