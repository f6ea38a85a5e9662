/*
 * Checks ClockedAudioPlayback.CopyBlock by copying a four-sample source of 1000s into a two-value
 * target, first inside gain ranges, then with no ranges and with balance.
 */
using Alvilix.ME.Common;
using Alvilix.ME.Rendering;

namespace Alvilix.Tests;

public class EngineAudioTests
{
    private static readonly TimeSpan Second = TimeSpan.FromSeconds(1);

    /// <summary>Gain comes from the range holding the sample, else silence; no ranges use the clip gain; balance cuts one side.</summary>
    [Theory]
    [InlineData(0, 0.0, 500, 500)]
    [InlineData(96000, 0.0, 0, 0)]
    [InlineData(-1, 0.0, 2000, 2000)]
    [InlineData(-1, 0.5, 1000, 2000)]
    [InlineData(-1, -0.5, 2000, 1000)]
    public void CopyBlock_AppliesRangeGainAndBalance(int cursorSample, double balance, short left, short right)
    {
        // A negative cursorSample selects the no-ranges rows, and start is clamped to 0 for them;
        // there each 1000 comes out as 2000, balance 0.5 halves the left side to 1000, and -0.5
        // halves the right side.
        AudioPlaybackRange[] ranges = cursorSample < 0 ? null : [new(TimeSpan.Zero, Second, 0.5), new(Second, 2 * Second, 3)];
        var start = Math.Max(0, cursorSample);
        short[] source = [1000, 1000, 1000, 1000];
        var target = new short[2];
        double cursor = start;
        var copied = ClockedAudioPlayback.CopyBlock(source, target, start, ref cursor, 1, ranges, 2, balance);
        Assert.Equal(2, copied);
        Assert.Equal([left, right], target);
    }
}
