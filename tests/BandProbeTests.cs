/*
 * Checks that BandProbe.Find refuses three curves the game could not use and names the reason for
 * each.
 */
using System;
using DvergrAstrolabe;

public class BandProbeTests
{
    [Theory]
    [InlineData("non-finite", "returned NaN")]
    [InlineData("decreasing", "is not monotonic")]
    [InlineData("dark", "never reaches 0.25")]
    public void FindFailsOnACurveTheGameCouldNotUse(string curve, string failure)
    {
        // The curves return NaN above raw 0.5, rise to 0.5 and then fall as 1 - raw, or stay under
        // 0.2 so they never reach 0.25.
        Func<float, float> rescale = curve switch
        {
            "non-finite" => raw => raw > 0.5f ? float.NaN : raw,
            "decreasing" => raw => raw < 0.5f ? raw : 1 - raw,
            _ => raw => raw * 0.2f,
        };
        Assert.False(BandProbe.Find(rescale, 1000, out _, out _, out string why));
        Assert.Contains(failure, why);
    }

}
