/*
 * Writes small cfg texts to a temp file and compares the day and night lengths that PeekLegacy
 * reads from them.
 */
using System.IO;
using DvergrAstrolabe;

public class LegacyTests
{
    /// <summary>
    /// Only uncommented keys under [2 - Day And Night] count, and both keys must be there; a file
    /// that already has [2 - Cycle] also gives null.
    /// </summary>
    [Theory]
    [InlineData("[2 - Day And Night]\nDayMinutes = 40\n# NightMinutes = 3\nNightMinutes = 20.5\n", 40f, 20.5f)]
    [InlineData("DayMinutes = 40\n[2 - Day And Night]\nNightMinutes = 20\n", null, null)]
    [InlineData("[2 - Day And Night]\nDayMinutes = 40\n# NightMinutes = 3\n", null, null)]
    [InlineData("[2 - Day And Night]\nDayMinutes = 40\nNightMinutes = 20\n[2 - Cycle]\nCycleMinutes = 30\n", null, null)]
    public void PeekLegacyReadsOnlyTheOldSectionsLiveValues(string cfg, float? day, float? night)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, cfg);
        AstrolabeConfig.LegacySettings? legacy = AstrolabeConfig.PeekLegacy(path);
        File.Delete(path);
        Assert.Equal((day, night), (legacy?.DayMinutes, legacy?.NightMinutes));
    }
}
