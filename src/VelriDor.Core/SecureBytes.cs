using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace VelriDor.Core;

/// <summary>
/// A key buffer pinned in memory and wiped on dispose; reading it after dispose throws.
/// </summary>
public sealed class SecureBytes : IDisposable
{
    private byte[]? _bytes;
    private GCHandle _pin;

    public SecureBytes(int length)
    {
        _bytes = new byte[length];
        // Pinned so the collector never leaves a stray copy behind when it compacts.
        _pin = GCHandle.Alloc(_bytes, GCHandleType.Pinned);
    }

    public SecureBytes(ReadOnlySpan<byte> source) : this(source.Length) => source.CopyTo(_bytes);

    public static SecureBytes Random(int length)
    {
        var s = new SecureBytes(length);
        RandomNumberGenerator.Fill(s.Span);
        return s;
    }

    public Span<byte> Span => _bytes ?? throw new ObjectDisposedException(nameof(SecureBytes));

    public int Length => Span.Length;

    public void Dispose()
    {
        if (_bytes is null) return;
        CryptographicOperations.ZeroMemory(_bytes);
        _pin.Free();
        _bytes = null;
    }
}
