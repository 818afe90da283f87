namespace VelriDor.DeviceWatch;

/// <summary>Direction of a device-watcher notification.</summary>
public enum DeviceChange { Inserted, Removed }
