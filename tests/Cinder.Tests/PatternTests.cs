using Cinder.Core;

namespace Cinder.Tests;

public class PatternTests
{
    [Fact]
    public void Verification_rebuilds_the_last_pass_at_any_offset()
    {
        var passes = Pattern.For(Method.ThreePass);
        Assert.Equal([false, false, true], passes.Select(p => p.IsRandom));
        var written = new byte[100];
        passes[^1].Fill(written, 4096);
        var again = new byte[100];
        passes[^1].Fill(again, 4096);
        Assert.Equal(written, again);
        // The tail past the last whole block continues the same stream.
        var longer = new byte[112];
        passes[^1].Fill(longer, 4096);
        Assert.Equal(written, longer[..100]);
        Assert.NotEqual(written, new byte[100]);
    }

    [Fact]
    public void Unknown_methods_fall_back_to_random()
    {
        Assert.True(Assert.Single(Pattern.For((Method)7)).IsRandom);
        Assert.Equal(0, Assert.Single(Pattern.For(Method.Zeros)).IsRandom ? 1 : 0);
    }
}
