/*
 * Starts the plug-in on a temporary cfg folder and checks the cfg it writes, the day length and
 * clock it sets, sleeping, syncing, the watcher and failure. The constructor and Dispose reset the
 * static state that would otherwise carry over between tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using DvergrAstrolabe;
using HarmonyLib;

// The plug-in's state is static, as is the console the tests read.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts the plug-in as the host does, on its own cfg, with the log read from the console.</summary>
public class PluginTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter _log = new StringWriter();
    /// <summary>
    /// The stub logger writes through Console.WriteLine, so swapping Console.Out for _log captures
    /// every log line.
    /// </summary>
    private readonly TextWriter _console = Console.Out;

    public PluginTests()
    {
        // With null singletons no world is loaded, and clearing Dirty stops a change left by an
        // earlier test from applying on the first frame.
        ZNet.instance = null!;
        EnvMan.instance = null!;
        AstrolabeConfig.ClearDirty();
        Console.SetOut(_log);
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        // Without unpatching, the next test's PatchAll would stack a second copy of each patch.
        new Harmony(AstrolabePlugin.Guid).UnpatchAll(AstrolabePlugin.Guid);
        // A failure lasts for the process; the next test starts a new one.
        typeof(Cycle).GetField("_failure", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
        Directory.Delete(_folder, true);
    }

    private string CfgPath => Path.Combine(_folder, AstrolabePlugin.Guid + ".cfg");

    private string Log => _log.ToString();

    private Host Start(string cfg = "")
    {
        if (cfg != "") File.WriteAllText(CfgPath, cfg);
        return new Host(_folder);
    }

    private Host StartWorld(string cfg = "", bool server = true)
    {
        Host host = Start(cfg);
        host.LoadWorld(server);
        return host;
    }

    private const string Verbose = "[1 - General]\nVerboseLogging = true\n";
    private const string Hour = "[2 - Cycle]\nCycleMinutes = 60\nDaytimeMinutes = 45\nNightMinutes = 15\n";

    [Fact]
    public void StartOnAFreshCfgWritesItsFiveSectionsAndLogsTheBreakdown()
    {
        Start();
        string cfg = File.ReadAllText(CfgPath);
        foreach (string section in new[] { "[1 - General]", "[2 - Cycle]", "[3 - Production]", "[4 - Clock]", "[5 - Compatibility]" })
        {
            Assert.Contains(section, cfg);
        }
        Assert.Contains("Message:DvergrAstrolabe] cycle (startup, no world loaded):", Log);
        // The default cycle gives scale 1 x 60 x 30 minutes = 1800.
        Assert.Contains("= round(1 x 60 x 30) = 1800 game-seconds", Log);
    }

    [Fact]
    public void StartOnA03CfgMigratesItsLengthsWithGameDays()
    {
        // The 0.3 lengths 40 + 20 become a 60-minute GameDays cycle, so the day stays 1800
        // game-seconds and the clock runs at 1800 / 3600 = 0.5.
        Start("[2 - Day And Night]\nDayMinutes = 40\nNightMinutes = 20\n[3 - Client Sync]\nX = 1\n");
        string cfg = File.ReadAllText(CfgPath);
        Assert.DoesNotContain("[2 - Day And Night]", cfg);
        Assert.DoesNotContain("[3 - Client Sync]", cfg);
        foreach (string value in new[] { "CycleMinutes = 60", "DaytimeMinutes = 40", "NightMinutes = 20", "ProductionBasis = GameDays" })
        {
            Assert.Contains(value, cfg);
        }
        Assert.Contains("migrated the 0.3 settings: DayMinutes 40 + NightMinutes 20 became CycleMinutes 60", Log);
        Assert.False(AstrolabeConfig.Dirty);
        Assert.Equal((1800, 0.5), (Cycle.Current.DayLengthSeconds, Cycle.Current.ClockRate));
    }

    [Fact]
    public void AWorldLoadGetsTheSolvedDayLengthAndPassesTheSelfCheck()
    {
        // The one-hour cycle gives 60 x 60 = 3600, with sunrise at raw 7.5 / 60 = 0.125.
        StartWorld(Verbose + Hour);
        Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
        Assert.Contains("EnvMan.m_dayLengthSec 1800 -> 3600 game-seconds.", Log);
        Assert.Contains("self-check: EnvMan.RescaleDayFraction answers with sunrise at raw 0.125 and sunset at 0.875, as set", Log);
        Assert.DoesNotContain("[Error", Log);
    }

    [Fact]
    public void TheClockAdvancesAtTheSolvedRate()
    {
        // Scale 2 doubles the 30-minute day to 3600; the expected numbers here treat Play's
        // argument as real minutes, so one minute at 2x gives 120.
        Host host = StartWorld("[3 - Production]\nProductionScale = 2\n");
        host.Play(1);
        Assert.Equal(120, ZNet.instance.GetTimeSeconds(), 1);
        Assert.Contains("clock live on the host: day 0, raw day-fraction 0.000 (night), EnvMan day length 3600 game-s, clock at 2x, 1 player(s).", Log);
    }

    [Fact]
    public void SunriseAndSunsetAreLoggedWithTheRealMinutesTheyRan()
    {
        // A one-minute cycle crosses sunrise at 0.15, sunset at 0.85 and sunrise again at 1.15,
        // all within 1.2; the first crossing has nothing to be timed against.
        Host host = StartWorld(Verbose + "[2 - Cycle]\nCycleMinutes = 1\nDaytimeMinutes = 0.7\nNightMinutes = 0.3\n");
        host.Play(1.2);
        Assert.Contains("sunrise, day 0 (host): daylight for the next 0.7 real min.", Log);
        Assert.Contains("sunset, day 0 (host): daylight ran 0.70 real min (0.7 scheduled); night for the next 0.3 real min.", Log);
        Assert.Contains("sunrise, day 1 (host): night ran 0.30 real min (0.3 scheduled); daylight for the next 0.7 real min.", Log);
    }

    [Theory]
    [InlineData(Hour, 3660, 1, 3600 + 450)]
    [InlineData("", 6, 0, 270)]
    public void SleepSkipsToTheSolvedSunriseInTwelveRealSeconds(string cycle, int start, int day, int morning)
    {
        // On the one-hour cycle, 3660 falls on day 1, whose sunrise is 3600 + 0.125 x 3600 = 4050;
        // on vanilla, day 0's sunrise is 0.15 x 1800 = 270.
        Host host = StartWorld(Verbose + cycle);
        ZNet.instance.SetNetTime(start);
        host.Step("sleep");
        Assert.InRange(UnityEngine.Time.realtimeSinceStartup, 11, 12);
        Assert.Equal(morning, ZNet.instance.GetTimeSeconds(), 6);
        Assert.Equal(morning, EnvMan.instance.GetMorningStartSec(day), 6);
        Assert.Contains($"sleep: skipping from {start} to the sunrise of day {day} at {morning} game-s ({morning - start} game-s in 12 real s).", Log);
    }

    [Theory]
    [InlineData(true, 20, 24)]
    [InlineData(false, 0, 0)]
    public void ASleepSkipPushesTheClockAtTheIntervalOnTheServerOnly(bool server, int least, int most)
    {
        // Only the server sends the clock during a skip, 20 to 24 times in 0.2 minutes.
        Host host = StartWorld("", server);
        EnvMan.instance.SkipToMorning();
        host.Play(0.2);
        Assert.InRange(ZNet.instance.m_netTimeSends, least, most);
    }

    [Theory]
    [InlineData("Vanilla", 60)]
    [InlineData("FollowClock", 120)]
    public void TheSeaKeepsRealTimeUnlessItFollowsTheClock(string waves, float seconds)
    {
        // With the clock at 2x, Vanilla waves keep 60 real seconds and FollowClock waves give 120.
        Host host = StartWorld($"[3 - Production]\nProductionScale = 2\n[4 - Clock]\nWaveSpeed = {waves}\n");
        host.Play(1);
        Assert.Equal(seconds, ZNet.instance.GetWrappedDayTimeSeconds(), 1);
    }

    [Fact]
    public void ASettingChangedInPlayIsAppliedOnTheNextUpdate()
    {
        Host host = StartWorld();
        host.Play(0.1);
        // The stub saves the cfg as soon as Value changes, but the day length only moves when the
        // next frame's Update applies the change.
        AstrolabeConfig.CycleMinutes.Value = 60;
        host.Frame();
        Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
        Assert.Contains("cycle (settings changed on this machine, host):", Log);
        Assert.Contains("day length changed on a running world, 1800 -> 3600 game-seconds", Log);
        Assert.Contains("CycleMinutes = 60", File.ReadAllText(CfgPath));
    }

    [Fact]
    public void TheServersLockedValuesAreAppliedAsTheServers()
    {
        Host host = StartWorld("", server: false);
        AstrolabeConfig.Sync.ReceiveServerValues(new Dictionary<(string, string), string>
        {
            [("1 - General", "LockConfiguration")] = "true",
            [("2 - Cycle", "CycleMinutes")] = "60",
        });
        host.Frame();
        Assert.Equal(3600, EnvMan.instance.m_dayLengthSec);
        Assert.Contains("cycle (settings from the server, client):", Log);
        Assert.EndsWith("settings from the server (locked)", Cycle.Report());
    }

    [Fact]
    public void TheWatcherPutsAForeignDayLengthBackAndWarnsOnce()
    {
        Host host = StartWorld();
        // The day length is overwritten twice; splitting the log on the warning gives one more
        // piece than there are warnings, so a single piece after the first means it was logged
        // once.
        for (int i = 0; i < 2; i++)
        {
            EnvMan.instance.m_dayLengthSec = 2000;
            host.Play(0.1);
            Assert.Equal(1800, EnvMan.instance.m_dayLengthSec);
        }
        Assert.Single(Log.Split("another mod set EnvMan.m_dayLengthSec to 2000; Astrolabe put its 1800 back.")[1..]);
    }

    [Fact]
    public void DisablingGivesTheSceneItsDayLengthBack()
    {
        Host host = StartWorld(Hour);
        AstrolabeConfig.Enabled.Value = false;
        host.Frame();
        Assert.Equal(1800, EnvMan.instance.m_dayLengthSec);
        Assert.Contains("disabled (settings changed on this machine, Enabled = false): vanilla on this machine", Log);
    }

    [Fact]
    public void AFailureLeavesTheGameVanilla()
    {
        Host host = StartWorld("[3 - Production]\nProductionScale = 2\n");
        // After the failure, 0.1 minutes runs at 1x, giving 6 game-seconds rather than 12.
        Cycle.Fail("ZNet.UpdateNetTime", new InvalidOperationException("boom"));
        host.Play(0.1);
        Assert.Equal(1800, EnvMan.instance.m_dayLengthSec);
        Assert.Equal(6, ZNet.instance.GetTimeSeconds(), 1);
        Assert.Contains("ZNet.UpdateNetTime threw; Astrolabe goes passive until restart", Log);
        Assert.Contains("disabled (ZNet.UpdateNetTime: InvalidOperationException: boom), vanilla cycle.", Cycle.Report());
    }

    [Fact]
    public void TheConsoleCommandPrintsTheReport()
    {
        Host host = StartWorld();
        host.Play(0.1);
        // Six game-seconds of an 1800-second day is raw 0.003; vanilla sunrise at raw 0.15 maps to
        // 0.25, so this shows as 0.006.
        host.Step("astrolabe");
        Assert.Contains("Dvergr Astrolabe 0.4.0 on this host:", Log);
        Assert.Contains("live       : world clock 6 game-s, day 0, raw day-fraction 0.003 (night), visual 0.006, EnvMan day length 1800 game-s, clock running", Log);
    }
}
