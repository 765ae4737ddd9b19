using Cinder.Core;

namespace Cinder.Tests;

public class PatternTests
{
    [Fact]
    public void Verification_rebuilds_the_last_pass_at_any_offset()
    {
        var passes = Pattern.For(Method.ThreePass);
        Assert.Equal([false, false, true], passes.Select(p => p.IsRandom));
        var ones = new byte[10];
        passes[1].Fill(ones, 0);
        Assert.All(ones, b => Assert.Equal(0xFF, b));

        // The random pass is written in one go and read back a chunk at a time from its offset;
        // a chunk that ends inside a block takes the start of that block.
        var written = new byte[8192];
        passes[^1].Fill(written, 0);
        var chunk = new byte[100];
        passes[^1].Fill(chunk, 4096);
        Assert.Equal(written[4096..4196], chunk);
        Assert.NotEqual(written[..4096], written[4096..]);
    }

    [Fact]
    public void Unknown_methods_fall_back_to_random()
    {
        Assert.True(Assert.Single(Pattern.For((Method)7)).IsRandom);
        Assert.False(Assert.Single(Pattern.For(Method.Zeros)).IsRandom);
    }
}
