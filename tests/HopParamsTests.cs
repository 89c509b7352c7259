/*
 * Checks the jump time and the label HopParams derives from its settings.
 */
using AutoBhop;
using Xunit;

public class HopParamsTests
{
    [Fact]
    public void JumpAtMs_AddsTheCrouchOrClampsTheOffset()
    {
        // With the crouch: 50 + 100 - 20 = 130 ms.
        Assert.Equal(130f, new HopParams { Crouch = true, DelayMs = 50, DurationMs = 100, OffsetMs = -20 }.JumpAtMs);
        // Without it, delay and duration drop out and the -20 offset clamps to 0.
        Assert.Equal(0f, new HopParams { DelayMs = 50, DurationMs = 100, OffsetMs = -20 }.JumpAtMs);
    }

    [Fact]
    public void Label_NamesTheCrouchAndSignsTheOffset()
    {
        var hop = new HopParams { Crouch = true, DelayMs = 50, DurationMs = 100, OffsetMs = 20 };
        Assert.Equal("accroupi après 50 ms, pendant 100 ms, saut +20 ms", hop.Label);
        hop.OffsetMs = -20;
        Assert.Equal("accroupi après 50 ms, pendant 100 ms, saut -20 ms", hop.Label);
        // Without the crouch, the label leaves out the offset.
        Assert.Equal("sans accroupi", new HopParams { OffsetMs = 20 }.Label);
    }
}
