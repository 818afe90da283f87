namespace VelriDor.Core;

/// <summary>The top of the key hierarchy: one random volume master key (VMK) per vault.</summary>
public static class KeyHierarchy
{
    public const int VmkLength = 32;

    public static SecureBytes GenerateVmk() => SecureBytes.Random(VmkLength);
}
