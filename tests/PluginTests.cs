/*
 * Checks the plug-in by running the host's Session in the same process. Each test points
 * Paths.ConfigPath at a fresh temporary folder, may write a [General] settings file there first,
 * and sends the plug-in's console log to a StringWriter. Commands are split at ';' and passed to
 * Session.Execute. Results are read back as respawn timers, the saved settings file, the log, or
 * one GUI frame's labels.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using RespawnPaceControl.Host;
using UnityEngine;
using Xunit;

// Harmony patches and the stand-ins' statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RespawnPaceControl.Tests;

/// <summary>
/// Each test plays a level through the host program: the plug-in loaded with AddComponent, its
/// patches applied, the stand-in game driven by host commands (";" between lines).
/// </summary>
public sealed class PluginTests : IDisposable
{
    /// <summary>
    /// Without this line no label is drawn, as Job8_NothingWhenOffAndNoFooterOrHintForFourRows
    /// checks with no settings.
    /// </summary>
    private const string TimerOn = "리젠 타이머 표시 = true";
    /// <summary>
    /// xUnit makes a new instance for each test, so every test has its own folder and log.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter log = new();
    private readonly TextWriter console = Console.Out;
    private Session? session;

    /// <summary>
    /// The plug-in's GUID plus .cfg, the name BaseUnityPlugin gives its settings file; Job1 checks
    /// the same GUID as the Harmony ID.
    /// </summary>
    private string SettingsFile => Path.Combine(folder, "com.respawnpacecontrol.mod.cfg");

    /// <summary>Loads the plug-in with these settings lines (none: no file) and plays the commands.</summary>
    private Session Play(string settings, string commands)
    {
        // A second Play in one test first closes the earlier session, so only one plug-in is
        // loaded at a time.
        session?.Close();
        // An empty string writes no file, and the plug-in starts from its defaults. Otherwise each
        // ';' becomes a line break under one header, so 'a = 1;b = 2' gives two lines.
        if (settings != "")
        {
            File.WriteAllText(SettingsFile, "[General]\n" + settings.Replace(";", "\n"));
        }
        Paths.ConfigPath = folder;
        // The console is redirected before the Session exists because the log source writes to
        // Console.Out on every call. The host's own output goes to TextWriter.Null, so its error
        // lines are not kept.
        Console.SetOut(log);
        session = new Session(TextWriter.Null);
        Execute(commands);
        return session;
    }

    private void Execute(string commands)
    {
        foreach (string line in commands.Split(';'))
        {
            session!.Execute(line);
        }
    }

    /// <summary>Each enemy's respawn timer to one decimal, as the host shows it.</summary>
    private float[] Timers(string settings, string commands) =>
        Play(settings, commands).Enemies.Select(enemy => MathF.Round(enemy.DespawnedTimer, 1)).ToArray();

    private string[] Labels()
    {
        // show plays one frame, and its labels stay in GUI.labelsDrawn until the next frame clears
        // them.
        Execute("show");
        return GUI.labelsDrawn.ToArray();
    }

    private static string Enemies(int count) =>
        string.Join(";", Enumerable.Range(1, count).Select(number => $"enemy Enemy {number}"));

    public void Dispose()
    {
        session?.Close();
        Console.SetOut(console);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Job1_LoadBindsSettingsAndPatchesUnloadRemovesPatches()
    {
        Play("", "");

        // Counts the value lines of the saved file, leaving out # comments: there are six
        // settings.
        Assert.Equal(6, File.ReadAllLines(SettingsFile).Count(line => !line.StartsWith("#") && line.Contains(" = ")));
        Assert.Contains("Respawn Pace Control v0.7.9 loaded", log.ToString());
        Assert.DoesNotContain("expected instruction not found", log.ToString());
        Assert.True(Harmony.HasAnyPatches("com.respawnpacecontrol.mod"));
        session!.Close();
        session = null;
        Assert.False(Harmony.HasAnyPatches("com.respawnpacecontrol.mod"));
    }

    [Fact]
    public void Job2_OlderKeysBecomeClampedDefaults()
    {
        // Older keys are read into the current ones and clamped, so 5000 is stored as 1800.
        Play("ReductionScale = 0.3;MinimumRespawnSeconds = 5000;소음 리젠 단축 비율 (0: 단축 없음 / 1: 기본 단축) = 0.25", "");

        string[] stored = File.ReadAllLines(SettingsFile);
        Assert.Contains("리젠 가속 비율 = 0.3", stored);
        Assert.Contains("최소 리젠 대기시간 = 1800", stored);
        Assert.Contains("소음 리젠 단축 비율 = 0.25", stored);
    }

    [Theory]
    [InlineData("ReductionScale = 0.3;리젠 가속 비율 = 0.8", "0.8")]
    [InlineData("ReductionScale = 0.3;리젠 가속 비율 (0: 가속 없음 / 1: 기본 가속) = 0.2", "0.2")]
    [InlineData("리젠 가속 비율 (0: 가속 없음 / 1: 기본 가속) = fast;ReductionScale = 0.3", "0.3")]
    [InlineData("ReductionScale = 0.3;Mode = KeepInitial", "0")]
    [InlineData("ReductionScale = 0.3;Mode = Vanilla", "1")]
    public void Job2_NewKeyWinsLongKeyBeatsEnglishModeOverridesUnreadableIsPassedOver(string settings, string scale)
    {
        Play(settings, "");

        Assert.Contains("리젠 가속 비율 = " + scale, File.ReadAllLines(SettingsFile));
    }

    [Theory]
    [InlineData("hit 1 weapon 100", 600f)]
    [InlineData("hit 1 pit 100", 300f)]
    [InlineData("hit 1 monster 100", 300f)]
    [InlineData("hit 1 thrown 100", 600f)]
    [InlineData("hit 1 loose 100", 300f)]
    [InlineData("hit 1 cart 100", 600f)]
    [InlineData("hit 1 pit 50;slam 1 heavy", 600f)]
    [InlineData("hit 1 weapon 50;slam 1 heavy free", 300f)]
    [InlineData("hit 1 weapon 100;spawn 1;hit 1 pit 100", 300f)]
    public void Job3_PlayerKillsAreRecognisedBySource(string commands, float timer)
    {
        // With a 600 s minimum, a weapon, thrown item or driven cart gives 600, while a pit,
        // monster collider or loose item gives 300. A held heavy slam after a pit hit gives 600, a
        // free one 300.
        Assert.Equal(timer, Timers("최소 리젠 대기시간 = 600", "enemy A;" + commands)[0]);
    }

    [Fact]
    public void Job4_PlayerKillSpeedUpIsScaled()
    {
        // With default settings, after 120 s the weapon kill's timer is 270 and the pit kill's is
        // 240.
        Assert.Equal(new[] { 270f, 240f }, Timers("", "enemy A;enemy B;wait 120;hit 1 weapon 100;hit 2 pit 100"));
    }

    [Theory]
    [InlineData("리젠 가속 비율 = 0", "wait 120;hit 1 weapon 100", 300f)]
    [InlineData("리젠 가속 비율 = 1", "wait 120;hit 1 weapon 100", 240f)]
    [InlineData("리젠 가속 비율 = 0.9", "wait 720;hit 1 weapon 100", 0f)]
    [InlineData("리젠 가속 비율 = 0.5", "wait 120;level;enemy B;wait 60;hit 1 weapon 100", 285f)]
    public void Job4_ScaleEndsClampAndNewDirector(string settings, string commands, float timer)
    {
        Assert.Equal(timer, Timers(settings, "enemy A;" + commands)[0]);
    }

    [Theory]
    [InlineData("최소 리젠 대기시간 = 280", 280f)]
    [InlineData("최소 리젠 대기시간 = 200", 270f)]
    [InlineData("최소 리젠 대기시간 = 600;최소 리젠 대기시간 사용 = false", 270f)]
    public void Job5_MinimumWaitLengthensPlayerKills(string settings, float timer)
    {
        Assert.Equal(timer, Timers(settings, "enemy A;wait 120;hit 1 weapon 100")[0]);
    }

    [Theory]
    [InlineData("0.5", 285f)]
    [InlineData("0", 300f)]
    public void Job6_NoiseShorteningIsScaledForPlayerKills(string scale, float playerKill)
    {
        // Enemy 2's pit kill stays at 270 for either scale, while enemy 1's weapon kill gives 285
        // at 0.5 and 300 at 0.
        Assert.Equal(new[] { playerKill, 270f },
            Timers("소음 리젠 단축 비율 = " + scale, "enemy A;enemy B;hit 1 weapon 100;hit 2 pit 100;noise"));
    }

    [Theory]
    [InlineData("client;wait 60;hit 1 weapon 100", 270f)]
    [InlineData("wait 60;extract;hit 1 weapon 100", 270f)]
    [InlineData("hit 1 weapon 100;extract;noise", 570f)]
    [InlineData("hit 1 weapon 100;client;noise", 570f)]
    public void Job7_ClientsAndExtractionKeepTheGamesValues(string commands, float timer)
    {
        // A 600 s minimum is set, yet on a client or after extraction the timers are 270 and 570,
        // so it is not applied.
        Assert.Equal(timer, Timers("리젠 가속 비율 = 0;최소 리젠 대기시간 = 600;소음 리젠 단축 비율 = 0", "enemy A;" + commands)[0]);
    }

    [Fact]
    public void Job8_ListShowsNamesAndStatusesSortedCollapsed()
    {
        // Enemy 4 is killed, then enemy 1 after 300 s, enemy 2 leaves and enemy 5 falls in a pit;
        // five rows show collapsed to four with a footer.
        Play(TimerOn, "enemy Enemy - Ceiling Eye(Clone);enemy Duck(Clone);enemy Enemy - Mystery Thing(Clone);" +
            "enemy Gnome(Clone);enemy Bang(Clone);hit 4 weapon 100;wait 300;hit 1 weapon 100;leave 2;hit 5 pit 100");

        Assert.Equal(new[]
        {
            "리젠 타이머", "] 펼치기", "Mystery Thing", "리젠 완료", "노움", "리젠 대기 중", "오리", "디스폰 중",
            "해골 폭탄", "02:30", "+ 1개"
        }, Labels());
    }

    [Theory]
    [InlineData("Enemy - Slow Walker(Clone)", "대장장이")]
    [InlineData("head_grabber", "도깨비")]
    [InlineData("Enemy - Ghost Lady (Clone)", "Ghost Lady")]
    public void Job8_NamesAreNormalisedOrTrimmed(string objectName, string shown)
    {
        Play(TimerOn, "enemy " + objectName);

        Assert.Equal(new[] { "리젠 타이머", shown, "리젠 완료" }, Labels());
    }

    [Fact]
    public void Job8_NothingWhenOffAndNoFooterOrHintForFourRows()
    {
        Play("", Enemies(5));
        Assert.Empty(Labels());

        Play(TimerOn, Enemies(4));
        // Gives 9 labels: the title plus a name and a status for each of four rows, with no hint
        // or footer.
        Assert.Equal(9, Labels().Length);
    }

    [Fact]
    public void Job9_ShortcutExpandsAndANewLevelCollapses()
    {
        Play(TimerOn, Enemies(5) + ";key");
        string[] expanded = Labels();
        Assert.Equal("] 접기", expanded[1]);
        // Expanded, all five rows show: the title, the hint and five pairs make 12 labels.
        Assert.Equal(12, expanded.Length);

        Execute("level;" + Enemies(5));
        Assert.Equal("+ 1개", Labels().Last());
    }

    [Theory]
    [InlineData(5, "typing on;key", "+ 1개")]
    [InlineData(4, "key;enemy Late;wait 1", "+ 1개")]
    [InlineData(26, "key", "+ 2개")]
    public void Job9_ToggleNeedsMoreThanFourRowsAndNoTextFocusAndStopsAt24(int enemies, string commands, string footer)
    {
        Play(TimerOn, Enemies(enemies) + ";" + commands);

        // The list stays collapsed under text focus, and when the fifth row arrives after the key.
        // With 26 enemies it expands to only 24 rows.
        Assert.Equal(footer, Labels().Last());
    }

    [Fact]
    public void Job10_ClientShowsACountdownOnlyOnceSeenFalling()
    {
        Play(TimerOn, "client;enemy Duck(Clone);enemy Gnome(Clone);hit 1 weapon 100");
        // On a client the killed Duck shows '--:--' until its timer is seen falling; a second
        // later it reads 04:59.
        Assert.Equal(new[] { "리젠 타이머", "노움", "리젠 완료", "오리", "--:--" }, Labels());

        Execute("wait 1");
        Assert.Equal("04:59", Labels().Last());
    }

    [Fact]
    public void Job10_ClientCountdownLastsTwoAndAHalfSecondsAndDeadSpawnedIsUnknown()
    {
        var duck = Play(TimerOn, "client;enemy Duck(Clone);hit 1 weapon 100;wait 2").Enemies[0];
        float frozen = duck.DespawnedTimer;
        // Resets the timer before every frame and after the last, so the client sees it stop
        // falling.
        void Freeze(float seconds)
        {
            for (float elapsed = 0f; elapsed < seconds; elapsed += PlayerLoop.FrameSeconds)
            {
                duck.DespawnedTimer = frozen;
                PlayerLoop.Frame();
            }
            duck.DespawnedTimer = frozen;
        }

        // After 2 s frozen the countdown still reads 04:58, and after 0.5 s more it becomes
        // '--:--'.
        Freeze(2f);
        Assert.Equal("04:58", Labels().Last());
        Freeze(0.5f);
        Assert.Equal("--:--", Labels().Last());

        // A spawned enemy whose health is dead also shows '--:--'.
        Play(TimerOn, "client;enemy Gnome(Clone)").Enemies[0].Enemy.Health.dead = true;
        Assert.Equal("--:--", Labels().Last());
    }
}
