using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Cinder.Core;

/// <summary>
/// Overwrite data. Random data comes from AES in counter mode with an in-memory key —
/// fast (AES-NI), and because the position of every byte is known it can be generated
/// again exactly for verification instead of being stored.
/// </summary>
public sealed class Pattern : IDisposable
{
    /// <summary>
    /// Fills the upper eight bytes of every counter block. The lower eight hold the block index.
    /// </summary>
    private const long Nonce = 73982124770642L;

    private readonly Aes? _aes;
    private readonly byte _fill;

    private Pattern(Aes? aes, byte fill) { _aes = aes; _fill = fill; }

    public static Pattern Random()
    {
        var aes = Aes.Create();
        // Each Random pattern draws its own key. Regenerating data for verification needs this
        // same instance before it is disposed.
        aes.Key = RandomNumberGenerator.GetBytes(32);
        return new Pattern(aes, 0);
    }

    public static Pattern Byte(byte value) => new(null, value);

    public bool IsRandom => _aes is not null;

    /// <summary>The passes a method performs, in order.</summary>
    public static Pattern[] For(Method m) => m switch
    {
        Method.Zeros      => [Byte(0)],
        Method.ThreePass  => [Byte(0), Byte(0xFF), Random()],
        _                 => [Random()],
    };

    public static string Name(Method m) => m switch
    {
        Method.Zeros     => "One pass of zeros",
        Method.ThreePass => "Three passes (zeros, ones, random data)",
        _                => "One pass of random data",
    };

    public void Fill(Span<byte> buffer, long position)
    {
        if (_aes is null) { buffer.Fill(_fill); return; }

        int whole = buffer.Length & ~15;
        var blocks = MemoryMarshal.Cast<byte, long>(buffer[..whole]);
        // Every 16 bytes of position is one block. For example, position 4096 gives counter 256.
        long counter = position >> 4;
        for (int i = 0; i < blocks.Length; i += 2)
        {
            blocks[i] = counter++;
            blocks[i + 1] = Nonce;
        }
        // ECB over the counter blocks gives counter-mode keystream, so any range can be rebuilt
        // from its position.
        if (whole > 0) _aes.EncryptEcb(buffer[..whole], buffer[..whole], PaddingMode.None);

        // A tail shorter than a block takes the start of the next block's keystream.
        if (whole < buffer.Length)
        {
            Span<byte> block = stackalloc byte[16];
            // Counter now points past the last whole block, so the tail uses the next block's
            // keystream.
            BitConverter.TryWriteBytes(block, counter);
            BitConverter.TryWriteBytes(block[8..], Nonce);
            _aes.EncryptEcb(block, block, PaddingMode.None);
            block[..(buffer.Length - whole)].CopyTo(buffer[whole..]);
        }
    }

    public void Dispose() => _aes?.Dispose();
}
