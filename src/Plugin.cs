/*
 * Adjusts the respawn timing of enemies killed by players and can show an on-screen list of
 * respawn timers. Harmony transpilers send enemy damage calls through ApplyDamage, which marks the
 * hurt EnemyHealth in a thread-static field so the Death prefix can tag its EnemyParent as a
 * player kill; OnSpawn clears the tag. On the host, and only before all extraction points are
 * completed, tagged enemies get a scaled respawn multiplier built from the director's summed
 * decrease, an optional minimum timer and a scaled noise reduction. Update rescans enemies every
 * second and rebuilds sorted HUD rows every tenth of a second, and OnGUI draws them. On clients a
 * countdown shows only while the timer is seen falling.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RespawnPaceControl;

/// <summary>
/// Plugin entry point; Awake binds the config and applies the patches, then Update and OnGUI drive
/// the timer HUD each frame.
/// </summary>
[BepInPlugin("com.respawnpacecontrol.mod", "Respawn Pace Control", "0.7.9")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Static so the static Harmony patch classes below can read them; Awake assigns every one
    /// before PatchAll, so no patch sees the null placeholder.
    /// </summary>
    internal static ConfigEntry<float> ReductionScale = null!;
    internal static ConfigEntry<float> MinimumRespawnSeconds = null!;
    internal static ConfigEntry<bool> EnableMinimumRespawn = null!;
    internal static ConfigEntry<float> NoiseReductionScale = null!;
    internal static ConfigEntry<bool> ShowRespawnTimer = null!;
    /// <summary>
    /// Expand/collapse key; Update reads it to toggle and DrawHudList reads it to print the hint.
    /// </summary>
    private ConfigEntry<KeyboardShortcut> toggleTimerList = null!;
    private Harmony? harmony;
    /// <summary>
    /// Enemies found by the last once-per-second scan; client sampling and HUD row building both
    /// iterate this array and skip destroyed entries.
    /// </summary>
    private EnemyParent[] cachedEnemies = Array.Empty<EnemyParent>();
    /// <summary>
    /// Four rows when collapsed, at most 24 when expanded; the sizes below are unscaled HUD pixels
    /// that OnGUI's matrix scales.
    /// </summary>
    private const int CollapsedRows = 4;
    private const int MaxDisplayedEnemies = 24;
    private const float HudWidth = 246f;
    private const float HudHeaderHeight = 28f;
    private const float HudRowHeight = 22f;
    private const float HudFooterHeight = 22f;
    /// <summary>
    /// Declaration order is the HUD sort order: CompareHudRows compares these values directly, so
    /// reordering members reorders the list.
    /// </summary>
    private enum EnemyHudPhase
    {
        Spawned,
        WaitingForSpawn,
        DespawnedAlive,
        Countdown,
        Unknown
    }
    /// <summary>
    /// Host-side phase per enemy, written only by the Spawn and Despawn postfixes.
    /// </summary>
    private sealed class EnemyHudState
    {
        internal EnemyHudPhase Phase = EnemyHudPhase.Countdown;
    }
    /// <summary>
    /// Keys are names after NormalizeEnemyName, matched case-insensitively; several keys may share
    /// one label.
    /// </summary>
    private static readonly Dictionary<string, string> KoreanEnemyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["CeilingEye"] = "천장 눈알",
        ["ThinMan"] = "그림자 아이",
        ["Gnome"] = "노움",
        ["Duck"] = "오리",
        ["SlowMouth"] = "역류성 식도염",
        ["ValuableThrower"] = "갓난 아기",
        ["Animal"] = "우당탕 거미",
        ["Upscream"] = "넉백 거미",
        ["Hidden"] = "투명인간",
        ["Tumbler"] = "개구리",
        ["Bowtie"] = "눈사람",
        ["Floater"] = "띄우는 외계인",
        ["Bang"] = "해골 폭탄",
        ["BangDirector"] = "해골 폭탄",
        ["Head"] = "헤드맨",
        ["Robe"] = "가오나시",
        ["Hunter"] = "장님",
        ["Runner"] = "리퍼",
        ["Beamer"] = "광대",
        ["SlowWalker"] = "대장장이",
        ["Tricycle"] = "벨라",
        ["BirthdayBoy"] = "파티 보이",
        ["BombThrower"] = "폭탄마",
        ["Elsa"] = "엘사",
        ["Spinny"] = "룰렛 외계인",
        ["HeadGrabber"] = "도깨비",
        ["HeartHugger"] = "하트 허거",
        ["Shadow"] = "수녀",
        ["Oogly"] = "그린 랜턴",
        ["Tick"] = "진드기",
        ["Pony"] = "말",
        ["Snatcher"] = "말",
    };

    /// <summary>
    /// Example: "Enemy - Ceiling Eye(Clone)" loses the 8-character prefix and 7-character suffix to
    /// become "Ceiling Eye", then "CeilingEye" once spaces, underscores and hyphens are removed.
    /// Null or empty input yields an empty string.
    /// </summary>
    private static string NormalizeEnemyName(string rawName)
    {
        if (string.IsNullOrEmpty(rawName))
        {
            return string.Empty;
        }

        string name = rawName.Trim();
        if (name.StartsWith("Enemy - ", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(8);
        }
        if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - 7);
        }

        name = name.Trim();
        return name.Replace(" ", "").Replace("_", "").Replace("-", "");
    }

    /// <summary>
    /// Falls back to the raw name with the same prefix and suffix trimmed but inner spaces kept, so
    /// "Enemy - Foo Bar(Clone)" shows as "Foo Bar"; a null or empty name gets a fixed placeholder
    /// label.
    /// </summary>
    private static string GetDisplayEnemyName(string rawName)
    {
        string normalized = NormalizeEnemyName(rawName);
        if (KoreanEnemyNames.TryGetValue(normalized, out string? translated))
        {
            return translated;
        }
        if (string.IsNullOrEmpty(rawName))
        {
            return "알 수 없는 몬스터";
        }
        string name = rawName.Trim();
        if (name.StartsWith("Enemy - ", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(8);
        }
        if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
        {
            name = name.Substring(0, name.Length - 7);
        }
        return name.Trim();
    }

    /// <summary>
    /// Weak table, so an entry goes away with its enemy and never keeps a destroyed object alive.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyParent, EnemyHudState> EnemyHudStates = new();

    /// <summary>
    /// Fields are resolved by name once; a missing one leaves the accessor null, and the checks
    /// using it fall back to false or Unknown rather than throwing.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? SpawnedField = AccessTools.Field(typeof(EnemyParent), "Spawned");

    /// <summary>
    /// Returns false when the field cannot be found.
    /// </summary>
    private static bool IsSpawned(EnemyParent enemy) =>
        SpawnedField != null && (bool)SpawnedField.GetValue(enemy);

    private static readonly System.Reflection.FieldInfo? ParentEnemyField = AccessTools.Field(typeof(EnemyParent), "Enemy");
    private static readonly System.Reflection.FieldInfo? EnemyHealthField = AccessTools.Field(typeof(Enemy), "Health");
    private static readonly System.Reflection.FieldInfo? HealthCurrentField = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
    private static readonly System.Reflection.FieldInfo? HealthDeadField = AccessTools.Field(typeof(EnemyHealth), "dead");
    private static readonly System.Reflection.FieldInfo? HealthDyingField = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");

    /// <summary>
    /// Dead or dying flags count on every peer; the health-at-or-below-zero check runs only when
    /// isClient is false. Any missing reference or field gives false.
    /// </summary>
    private static bool IsDyingOrDead(EnemyParent parent, bool isClient)
    {
        var enemy = ParentEnemyField?.GetValue(parent) as Enemy;
        var health = enemy != null ? EnemyHealthField?.GetValue(enemy) as EnemyHealth : null;
        if (health != null)
        {
            // The "is true" pattern treats a null value from a missing field as not set.
            if (HealthDeadField?.GetValue(health) is true || HealthDyingField?.GetValue(health) is true)
            {
                return true;
            }
            if (!isClient && HealthCurrentField?.GetValue(health) is int current)
            {
                return current <= 0;
            }
        }
        return false;
    }
    /// <summary>
    /// Once this flag is true on the RoundDirector, CanAdjustRespawn refuses every adjustment.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? ExtractionField = AccessTools.Field(typeof(RoundDirector), "allExtractionPointsCompleted");
    /// <summary>
    /// Used as a set: an enemy's presence means its last death came from player damage; the value
    /// is always the shared marker.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyParent, object> PlayerKills = new();
    private static readonly object PlayerKillMarker = new();
    /// <summary>
    /// The health currently being hurt by player damage; thread-static, so each thread sees only
    /// its own value.
    /// </summary>
    [ThreadStatic]
    private static EnemyHealth? playerDamageTarget;

    /// <summary>
    /// Reflection path for telling who caused damage: health to enemy and parent, enemy to
    /// rigidbody and grab object, and grab objects or hurt colliders to the player involved.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? HealthEnemyField = AccessTools.Field(typeof(EnemyHealth), "enemy");
    private static readonly System.Reflection.FieldInfo? EnemyParentField = AccessTools.Field(typeof(Enemy), "EnemyParent");
    private static readonly System.Reflection.FieldInfo? EnemyBodyField = AccessTools.Field(typeof(Enemy), "Rigidbody");
    private static readonly System.Reflection.FieldInfo? EnemyBodyObjectField = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
    private static readonly System.Reflection.FieldInfo? ImpactObjectField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "physGrabObject");
    private static readonly System.Reflection.FieldInfo? LastGrabberField = AccessTools.Field(typeof(PhysGrabObject), "lastPlayerGrabbing");
    private static readonly System.Reflection.FieldInfo? HurtPlayerField = AccessTools.Field(typeof(HurtCollider), "playerCausingHurt");
    /// <summary>
    /// The call every damage transpiler looks for and replaces.
    /// </summary>
    private static readonly System.Reflection.MethodInfo? HurtMethod = AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.Hurt));

    /// <summary>
    /// Returns null when the health has no enemy or a field lookup fails.
    /// </summary>
    private static EnemyParent? GetEnemyParent(EnemyHealth health)
    {
        var enemy = HealthEnemyField?.GetValue(health) as Enemy;
        if (!enemy)
        {
            return null;
        }
        return EnemyParentField?.GetValue(enemy) as EnemyParent;
    }

    /// <summary>
    /// For the duration of Hurt, playerDamageTarget names this health only for a player hit; a
    /// non-player hit sets it to null, so a Death it triggers is not counted. The previous value is
    /// restored in finally, so nested Hurt calls and exceptions leave the outer hit's state intact.
    /// </summary>
    private static void ApplyDamage(EnemyHealth health, int damage, Vector3 direction, bool fromPlayer)
    {
        var previous = playerDamageTarget;
        playerDamageTarget = fromPlayer ? health : null;
        try
        {
            health.Hurt(damage, direction);
        }
        finally
        {
            playerDamageTarget = previous;
        }
    }

    /// <summary>
    /// Per-director running total, so a new director starts again from zero.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyDirector, RespawnAcceleration> RespawnAccelerationByDirector = new();
    private static readonly System.Reflection.FieldInfo? DecreaseMultiplierField = AccessTools.Field(typeof(EnemyDirector), "despawnedDecreaseMultiplier");

    /// <summary>
    /// Client-side record of one enemy's DespawnedTimer between scans: the last value read, whether
    /// its last move was a drop, and the unscaled time of that drop.
    /// </summary>
    private sealed class TimerSample
    {
        internal float Previous;
        internal bool ObservedChange;
        internal float LastObservedAt;
    }

    private sealed class RespawnAcceleration
    {
        /// <summary>
        /// Sum of every despawnedDecreasePercent read passed through RecordDecrease.
        /// </summary>
        internal double CumulativeReduction;
    }

    /// <summary>
    /// Rewrites every instruction that reads the given field (ldfld) or calls the given method
    /// (call or callvirt) into a static call to replacement. With passInstance, ldarg_0 is inserted
    /// first, so the patched method's own instance becomes the replacement's last argument after
    /// the operands already on the stack. When nothing matches, or either member failed to resolve,
    /// the method stays as it was and a warning is logged.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceInstruction(IEnumerable<CodeInstruction> instructions, System.Reflection.MemberInfo? original, System.Reflection.MethodInfo? replacement, bool passInstance, string target)
    {
        bool matched = false;
        foreach (var instruction in instructions)
        {
            bool loadsTarget = original is System.Reflection.FieldInfo
                ? instruction.opcode == OpCodes.Ldfld
                : instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt;
            if (original != null && replacement != null && loadsTarget && Equals(instruction.operand, original))
            {
                // Labels move to the inserted load so jumps that targeted the call also run it;
                // only non-end exception markers move, so a region that began at the call begins
                // at the load while one ending with the call still ends there.
                if (passInstance)
                {
                    var self = new CodeInstruction(OpCodes.Ldarg_0);
                    instruction.MoveLabelsTo(self);
                    self.blocks.AddRange(instruction.blocks.FindAll(block => block.blockType != ExceptionBlockType.EndExceptionBlock));
                    instruction.blocks.RemoveAll(block => block.blockType != ExceptionBlockType.EndExceptionBlock);
                    yield return self;
                }
                // Replacements are static, so the opcode becomes call even where the original was
                // callvirt.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                matched = true;
            }
            yield return instruction;
        }
        if (!matched)
        {
            BepInEx.Logging.Logger.CreateLogSource("Respawn Pace Control").LogWarning($"{target}: expected instruction not found in this game version.");
        }
    }

    /// <summary>
    /// True only on the host, with a RoundDirector present, and before all extraction points are
    /// completed; a missing field also gives false.
    /// </summary>
    private static bool CanAdjustRespawn()
    {
        return !IsClient() && RoundDirector.instance != null &&
            ExtractionField != null && !(bool)ExtractionField.GetValue(RoundDirector.instance);
    }

    /// <summary>
    /// Reads the raw config file for keys from older layouts. Only lines inside the [General]
    /// section count, comment lines are skipped, and the first "key = value" whose trimmed key
    /// matches exactly wins; no file or no match returns null.
    /// </summary>
    private string? ReadLegacy(string key)
    {
        if (!System.IO.File.Exists(Config.ConfigFilePath))
        {
            return null;
        }
        bool general = false;
        foreach (string raw in System.IO.File.ReadAllLines(Config.ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.StartsWith("["))
            {
                general = line == "[General]";
                continue;
            }
            if (!general || line.StartsWith("#"))
            {
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals >= 0 && line.Substring(0, equals).Trim() == key)
            {
                return line.Substring(equals + 1).Trim();
            }
        }
        return null;
    }

    /// <summary>
    /// Parses with the invariant culture, so "0.5" reads the same in any locale, then clamps to
    /// [min, max]; a missing or unparsable value returns fallback as given.
    /// </summary>
    private float LegacyFloat(string key, float fallback, float min, float max)
    {
        return float.TryParse(ReadLegacy(key), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out float value)
            ? Mathf.Clamp(value, min, max)
            : fallback;
    }

    /// <summary>
    /// Legacy keys are read before binding because the migrated numbers become the defaults of the
    /// new entries; Config.Bind uses a default only when the new key is absent, so a value already
    /// saved under the new key wins.
    /// </summary>
    private void Awake()
    {
        // Lookup order is the older localized key, then "ReductionScale", then 0.5. A legacy Mode
        // then overrides: "KeepInitial" forces 0 and "Vanilla" forces 1.
        float scale = LegacyFloat("리젠 가속 비율 (0: 가속 없음 / 1: 기본 가속)",
            LegacyFloat("ReductionScale", 0.5f, 0f, 1f), 0f, 1f);
        string? mode = ReadLegacy("Mode");
        if (mode == "KeepInitial")
        {
            scale = 0f;
        }
        else if (mode == "Vanilla")
        {
            scale = 1f;
        }

        ReductionScale = Config.Bind(
            "General",
            "리젠 가속 비율",
            scale,
            new ConfigDescription(
                "플레이어가 처치한 몬스터의 시간 경과 리젠 가속 비율입니다. 0이면 시간에 따른 가속이 없고, 0.5이면 원래 가속량의 절반, 1이면 원래 게임과 같습니다.",
                new AcceptableValueRange<float>(0f, 1f)));
        EnableMinimumRespawn = Config.Bind(
            "General",
            "최소 리젠 대기시간 사용",
            true,
            "켜짐: 플레이어가 처치한 몬스터에 최소 리젠 대기시간을 적용합니다. 꺼짐: 최소시간을 적용하지 않습니다. 기본값은 켜짐입니다.");
        // Same two-key migration as the scale, defaulting to 0 seconds and clamped to 0–1800.
        MinimumRespawnSeconds = Config.Bind(
            "General",
            "최소 리젠 대기시간",
            LegacyFloat("최소 리젠 대기시간 (0: 기본값 / 초 단위)",
                LegacyFloat("MinimumRespawnSeconds", 0f, 0f, 1800f), 0f, 1800f),
            new ConfigDescription(
                "플레이어가 처치한 몬스터에 처음 지정하는 최소 리젠 대기시간(초)입니다. 0이면 제한하지 않습니다. 이후 소음이나 게임 이벤트로 더 짧아질 수 있습니다.",
                new AcceptableValueRange<float>(0f, 1800f)));
        // Only one legacy key is checked; the default of 1 makes ApplyScaledDecrease pass the full
        // seconds.
        NoiseReductionScale = Config.Bind(
            "General",
            "소음 리젠 단축 비율",
            LegacyFloat("소음 리젠 단축 비율 (0: 단축 없음 / 1: 기본 단축)", 1f, 0f, 1f),
            new ConfigDescription(
                "플레이어가 처치한 몬스터의 남은 리젠 대기시간을 소음 조사로 줄이는 비율입니다. 0이면 해당 단축을 막고, 0.5이면 절반만 줄고, 1이면 원래 게임과 같습니다.",
                new AcceptableValueRange<float>(0f, 1f)));
        ShowRespawnTimer = Config.Bind(
            "General",
            "리젠 타이머 표시",
            false,
            "화면 왼쪽 위에 몬스터의 리젠 상태와 대기시간을 표시합니다. 비방장에서는 로컬에서 확인할 수 있는 상태와 시간만 표시합니다.");
        toggleTimerList = Config.Bind(
            "General",
            "리젠 타이머 펼치기 키",
            new KeyboardShortcut(KeyCode.RightBracket),
            "리젠 타이머가 켜져 있을 때 목록을 펼치거나 접는 단축키입니다.");
        // PatchAll applies every [HarmonyPatch] class in this assembly under the id that OnDestroy
        // later unpatches.
        harmony = new("com.respawnpacecontrol.mod");
        harmony.PatchAll();
        Logger.LogInfo($"Respawn Pace Control v{Info.Metadata.Version} loaded (player kills only).");
    }

    /// <summary>
    /// Client-only samples keyed by instance id; cleared on the host and whenever the director
    /// changes.
    /// </summary>
    private readonly Dictionary<int, TimerSample> timerSamples = new();
    /// <summary>
    /// Per-enemy snapshot for drawing, so OnGUI reads only this list and not live enemies.
    /// </summary>
    private readonly struct EnemyHudRow
    {
        internal readonly int Id;
        internal readonly string Name;
        internal readonly EnemyHudPhase Phase;
        internal readonly float Seconds;
        internal EnemyHudRow(int id, string name, EnemyHudPhase phase, float seconds)
        {
            Id = id;
            Name = name;
            Phase = phase;
            Seconds = seconds;
        }
    }
    private readonly List<EnemyHudRow> hudRows = new();
    /// <summary>
    /// The director the cached rows belong to; OnGUI draws nothing when it differs from the current
    /// one.
    /// </summary>
    private EnemyDirector? hudDirector;
    private bool hudExpanded;
    /// <summary>
    /// Unscaled time, so refreshes keep running when the game's time scale changes or is zero.
    /// </summary>
    private float nextTimerRefresh;
    private float nextHudRefresh;
    private GUIStyle? timerTitleStyle;
    private GUIStyle? timerLineStyle;
    private GUIStyle? timerStatusStyle;
    private GUIStyle? timerHintStyle;

    /// <summary>
    /// Hiding the timer, or having no director or game manager, drops all HUD state. A new director
    /// resets the expanded flag and samples and forces both refreshes this frame. The scene search
    /// runs once a second and rows rebuild every 0.1 s from that cached array, so a new enemy can
    /// take up to a second to appear.
    /// </summary>
    private void Update()
    {
        var director = EnemyDirector.instance;
        if (!ShowRespawnTimer.Value || director == null || GameManager.instance == null)
        {
            hudDirector = null;
            hudExpanded = false;
            hudRows.Clear();
            return;
        }

        float now = Time.unscaledTime;
        if (hudDirector != director)
        {
            hudDirector = director;
            hudExpanded = false;
            nextTimerRefresh = now;
            nextHudRefresh = now;
            timerSamples.Clear();
        }

        bool isClient = IsClient();
        if (now >= nextTimerRefresh)
        {
            nextTimerRefresh = now + 1f;
            cachedEnemies = FindObjectsByType<EnemyParent>(FindObjectsSortMode.None);
            ObserveClientTimers(isClient, now);
        }
        if (now >= nextHudRefresh)
        {
            nextHudRefresh = now + 0.1f;
            RefreshHudRows(isClient, now);
        }
        // The toggle acts only when there are rows to hide and only while
        // SemiFunc.NoTextInputsActive reports true.
        if (hudRows.Count > CollapsedRows && toggleTimerList.Value.IsDown() && SemiFunc.NoTextInputsActive())
        {
            hudExpanded = !hudExpanded;
        }
    }

    /// <summary>
    /// Single player counts as host; only a non-master peer in multiplayer is a client.
    /// </summary>
    private static bool IsClient() => GameManager.Multiplayer() && !Photon.Pun.PhotonNetwork.IsMasterClient;

    /// <summary>
    /// Lets a client tell a running timer from a frozen value: a scan that sees a drop of more than
    /// 0.01 since the last scan marks it moving, and a rise clears the mark. Example: 30 at t=10
    /// then 29 at t=11 sets ObservedChange with LastObservedAt 11; an unchanged 29 at t=12 keeps
    /// both. Spawned enemies and zero, negative or non-finite timers lose their sample.
    /// </summary>
    private void ObserveClientTimers(bool isClient, float now)
    {
        if (!isClient)
        {
            timerSamples.Clear();
            return;
        }

        var alive = new HashSet<int>();
        foreach (var enemy in cachedEnemies)
        {
            if (enemy == null)
            {
                continue;
            }
            int id = enemy.GetInstanceID();
            alive.Add(id);
            if (IsSpawned(enemy))
            {
                timerSamples.Remove(id);
                continue;
            }
            float value = enemy.DespawnedTimer;
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                timerSamples.Remove(id);
                continue;
            }
            // A first sighting only stores the value, so a change needs two scans.
            if (!timerSamples.TryGetValue(id, out var sample))
            {
                timerSamples[id] = new TimerSample { Previous = value };
                continue;
            }
            if (value < sample.Previous - 0.01f)
            {
                sample.ObservedChange = true;
                sample.LastObservedAt = now;
            }
            else if (value > sample.Previous + 0.01f)
            {
                sample.ObservedChange = false;
            }
            sample.Previous = value;
        }

        // Collected first because a Dictionary cannot be modified while it is being enumerated;
        // this prunes samples of enemies missing from the scan.
        var gone = new List<int>();
        foreach (var entry in timerSamples)
        {
            if (!alive.Contains(entry.Key))
            {
                gone.Add(entry.Key);
            }
        }
        foreach (int id in gone)
        {
            timerSamples.Remove(id);
        }
    }

    /// <summary>
    /// Rebuilt from scratch each time; Unity's null check skips destroyed enemies.
    /// </summary>
    private void RefreshHudRows(bool isClient, float now)
    {
        hudRows.Clear();
        foreach (var enemy in cachedEnemies)
        {
            if (!enemy)
            {
                continue;
            }
            var phase = GetHudPhase(enemy, isClient, now, out float seconds);
            hudRows.Add(new EnemyHudRow(enemy.GetInstanceID(), GetDisplayEnemyName(enemy.name), phase, seconds));
        }
        hudRows.Sort(CompareHudRows);
    }

    /// <summary>
    /// Sorts by phase order, then Countdown rows by fewest seconds first, then by instance id; the
    /// id tie-break fixes the order because List.Sort is not stable, so equal rows do not swap
    /// between refreshes.
    /// </summary>
    private static int CompareHudRows(EnemyHudRow left, EnemyHudRow right)
    {
        int phaseOrder = left.Phase.CompareTo(right.Phase);
        if (phaseOrder != 0)
        {
            return phaseOrder;
        }
        if (left.Phase == EnemyHudPhase.Countdown)
        {
            int secondsOrder = left.Seconds.CompareTo(right.Seconds);
            if (secondsOrder != 0)
            {
                return secondsOrder;
            }
        }
        return left.Id.CompareTo(right.Id);
    }

    /// <summary>
    /// seconds stays 0 except for despawned enemies, where it holds the raw DespawnedTimer. A
    /// spawned enemy shows as Spawned only once the level is generated, its EnableObject is active
    /// in the hierarchy and it is not dying or dead; otherwise Unknown.
    /// </summary>
    private EnemyHudPhase GetHudPhase(EnemyParent enemy, bool isClient, float now, out float seconds)
    {
        seconds = 0f;
        if (SpawnedField == null)
        {
            return EnemyHudPhase.Unknown;
        }
        if (IsSpawned(enemy))
        {
            bool rendered = LevelGenerator.Instance && LevelGenerator.Instance.Generated &&
                enemy.EnableObject && enemy.EnableObject.activeInHierarchy;
            return rendered && !IsDyingOrDead(enemy, isClient) ? EnemyHudPhase.Spawned : EnemyHudPhase.Unknown;
        }

        seconds = enemy.DespawnedTimer;
        if (float.IsNaN(seconds) || float.IsInfinity(seconds))
        {
            return EnemyHudPhase.Unknown;
        }
        // A client shows a countdown only for a positive timer seen falling within the last 2.5 s,
        // which allows about two one-second scans without a drop; anything else is Unknown.
        if (isClient)
        {
            return seconds > 0 && timerSamples.TryGetValue(enemy.GetInstanceID(), out var sample) &&
                sample.ObservedChange && now - sample.LastObservedAt <= 2.5f ?
                EnemyHudPhase.Countdown : EnemyHudPhase.Unknown;
        }

        // On the host, a timer at or below zero or a WaitingForSpawn state wins, DespawnedAlive
        // comes next, and anything else, including an enemy with no recorded state, is a
        // countdown.
        EnemyHudStates.TryGetValue(enemy, out var state);
        return seconds <= 0 || state?.Phase == EnemyHudPhase.WaitingForSpawn ? EnemyHudPhase.WaitingForSpawn :
            state?.Phase == EnemyHudPhase.DespawnedAlive ? EnemyHudPhase.DespawnedAlive :
            EnemyHudPhase.Countdown;
    }

    /// <summary>
    /// A countdown rounds up to whole seconds and then splits into minutes and seconds: 75.2
    /// becomes 76, shown as 01:16. Unknown shows a placeholder.
    /// </summary>
    private static string FormatRespawnStatus(EnemyHudRow row)
    {
        return row.Phase switch
        {
            EnemyHudPhase.Spawned => "리젠 완료",
            EnemyHudPhase.WaitingForSpawn => "리젠 대기 중",
            EnemyHudPhase.DespawnedAlive => "디스폰 중",
            EnemyHudPhase.Countdown => $"{Mathf.CeilToInt(row.Seconds) / 60:00}:{Mathf.CeilToInt(row.Seconds) % 60:00}",
            _ => "--:--"
        };
    }

    /// <summary>
    /// Status-column colour for each phase; Unknown gets the dimmest grey.
    /// </summary>
    private static Color HudStatusColor(EnemyHudPhase phase) => phase switch
    {
        EnemyHudPhase.Spawned => new Color32(171, 224, 186, 255),
        EnemyHudPhase.WaitingForSpawn => new Color32(237, 201, 131, 255),
        EnemyHudPhase.DespawnedAlive => new Color32(185, 194, 200, 255),
        EnemyHudPhase.Countdown => new Color32(232, 241, 245, 255),
        _ => new Color32(153, 166, 174, 255)
    };

    /// <summary>
    /// Draws only on Repaint events, so layout and input passes do no work, and only for rows
    /// belonging to the current director.
    /// </summary>
    private void OnGUI()
    {
        if (!ShowRespawnTimer.Value || hudDirector == null || hudDirector != EnemyDirector.instance ||
            hudRows.Count == 0 || Event.current.type != EventType.Repaint)
        {
            return;
        }

        // Styles are built lazily here because GUI.skin can only be used inside OnGUI; a null
        // timerTitleStyle marks the first draw.
        if (timerTitleStyle == null)
        {
            timerLineStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 14,
                alignment = TextAnchor.MiddleLeft,
                clipping = TextClipping.Clip
            };
            timerLineStyle.normal.textColor = new Color32(235, 239, 239, 255);
            timerTitleStyle = new GUIStyle(timerLineStyle) { fontStyle = FontStyle.Bold };
            timerStatusStyle = new GUIStyle(timerLineStyle) { alignment = TextAnchor.MiddleRight };
            timerHintStyle = new GUIStyle(timerStatusStyle) { fontSize = 11 };
            timerHintStyle.normal.textColor = new Color32(174, 188, 194, 255);
        }

        // Scales against a 1920x1080 reference using the smaller ratio, with the panel offset
        // 140,320 in reference pixels. The HUD scale is at least 0.82 but capped so the tallest
        // list, 578 = 28 header + 24 rows × 22 + 22 footer, ends 10 px above the bottom. Example
        // at 1280x720: screenScale 0.667, top 213.3, cap (720 − 213.3 − 10) / 578 ≈ 0.859, so
        // hudScale is 0.82.
        float screenScale = Mathf.Min(Screen.width / 1920f, Screen.height / 1080f);
        float left = 140f * screenScale;
        float top = 320f * screenScale;
        float maxHudHeight = 578f;
        float hudScale = Mathf.Min(Mathf.Max(screenScale, 0.82f), (Screen.height - top - 10f) / maxHudHeight);
        // Restored in finally so later GUI drawing does not inherit this offset and scale, even if
        // drawing throws.
        Matrix4x4 previousMatrix = GUI.matrix;
        try
        {
            GUI.matrix = previousMatrix * Matrix4x4.TRS(new Vector3(left, top, 0f), Quaternion.identity,
                new Vector3(hudScale, hudScale, 1f));
            DrawHudList();
        }
        finally
        {
            GUI.matrix = previousMatrix;
        }
    }

    /// <summary>
    /// Draws in HUD-local coordinates; OnGUI's matrix supplies position and scale. Example: 10 rows
    /// collapsed shows 4 and hides 6, for a height of 28 + 4 × 22 + 22 = 138; with nothing hidden
    /// the footer becomes 8 px of padding.
    /// </summary>
    private void DrawHudList()
    {
        int visibleRows = Mathf.Min(hudRows.Count, hudExpanded ? MaxDisplayedEnemies : CollapsedRows);
        int hiddenRows = hudRows.Count - visibleRows;
        var rect = new Rect(0, 0, HudWidth,
            HudHeaderHeight + HudRowHeight * visibleRows + (hiddenRows > 0 ? HudFooterHeight : 8f));
        // The first call fills a rounded translucent panel; the second, with border width 1, draws
        // only its outline.
        GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
            new Color32(13, 23, 28, 202), 0f, 6f);
        GUI.DrawTexture(rect, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
            new Color32(154, 179, 188, 58), 1f, 6f);
        float contentLeft = 10f, contentWidth = HudWidth - contentLeft * 2f;
        float statusWidth = 87f;
        GUI.Label(new Rect(contentLeft, 3, 94, 23), "리젠 타이머", timerTitleStyle);
        var shortcut = toggleTimerList.Value;
        // The hint appears only when rows can be hidden and a key is bound; bracket key names are
        // shortened to their symbols.
        if (hudRows.Count > CollapsedRows && shortcut.MainKey != KeyCode.None)
        {
            string action = hudExpanded ? "접기" : "펼치기";
            string key = shortcut.ToString()
                .Replace("RightBracket", "]")
                .Replace("LeftBracket", "[");
            GUI.Label(new Rect(104f, 3f, contentWidth - 94f, 23f), key + " " + action, timerHintStyle);
        }

        float y = HudHeaderHeight;
        GUI.DrawTexture(new Rect(contentLeft, y - 1f, contentWidth, 1f), Texture2D.whiteTexture,
            ScaleMode.StretchToFill, true, 0f, new Color32(154, 179, 188, 52), 0f, 0f);
        for (int i = 0; i < visibleRows; i++)
        {
            var row = hudRows[i];
            string name = row.Name;
            string state = FormatRespawnStatus(row);
            GUI.Label(new Rect(contentLeft, y, contentWidth - statusWidth - 4f, HudRowHeight), name, timerLineStyle);
            // The status style is shared by all rows, so its colour is set again before each one.
            timerStatusStyle!.normal.textColor = HudStatusColor(row.Phase);
            GUI.Label(new Rect(contentLeft + contentWidth - statusWidth, y, statusWidth, HudRowHeight), state, timerStatusStyle);
            y += HudRowHeight;
        }
        // Counts rows not shown: beyond 4 when collapsed, beyond 24 when expanded.
        if (hiddenRows > 0)
        {
            GUI.Label(new Rect(contentLeft, y, contentWidth, 19f),
                $"+ {hiddenRows}개", timerHintStyle);
        }
    }

    /// <summary>
    /// Removes only the patches made under this plugin's Harmony id.
    /// </summary>
    private void OnDestroy()
    {
        harmony?.UnpatchAll(harmony.Id);
    }

    /// <summary>
    /// Records the phase after Spawn runs: Spawned if the enemy really became spawned, otherwise
    /// WaitingForSpawn; GetValue creates the state on first use.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Spawn))]
    private static class ObserveHudSpawnPatch
    {
        private static void Postfix(EnemyParent __instance)
        {
            EnemyHudStates.GetValue(__instance, _ => new EnemyHudState()).Phase =
                IsSpawned(__instance) ? EnemyHudPhase.Spawned : EnemyHudPhase.WaitingForSpawn;
        }
    }

    /// <summary>
    /// Records only a move from Spawned to not spawned; dead or dying gives Countdown, otherwise
    /// the enemy left alive. Health is checked with isClient false, so the current-health test also
    /// applies.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class ObserveHudDespawnPatch
    {
        private static void Postfix(EnemyParent __instance)
        {
            if (!EnemyHudStates.TryGetValue(__instance, out var state) ||
                state.Phase != EnemyHudPhase.Spawned || IsSpawned(__instance))
            {
                return;
            }
            state.Phase = IsDyingOrDead(__instance, false) ? EnemyHudPhase.Countdown : EnemyHudPhase.DespawnedAlive;
        }
    }

    /// <summary>
    /// A collider hit counts as a player's when it is not a death pit, has no enemy host and its
    /// playerCausingHurt is a PlayerAvatar; the inserted ldarg_0 supplies the collider.
    /// </summary>
    [HarmonyPatch(typeof(HurtCollider), "EnemyHurt")]
    private static class ColliderDamagePatch
    {
        private static void ApplyColliderDamage(EnemyHealth health, int damage, Vector3 direction, HurtCollider collider)
        {
            bool fromPlayer = !collider.deathPit && !collider.enemyHost &&
                              (HurtPlayerField?.GetValue(collider) as PlayerAvatar);
            ApplyDamage(health, damage, direction, fromPlayer);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstruction(instructions, HurtMethod,
                AccessTools.Method(typeof(ColliderDamagePatch), nameof(ApplyColliderDamage)),
                true, "HurtCollider.EnemyHurt");
        }
    }

    /// <summary>
    /// A physics-object hit counts as a player's when the object has a last grabbing player or a
    /// seated driver.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
    private static class ObjectDamagePatch
    {
        private static void ApplyObjectDamage(EnemyHealth health, int damage, Vector3 direction,
            PhysGrabObjectImpactDetector detector)
        {
            var obj = ImpactObjectField?.GetValue(detector) as PhysGrabObject;
            bool fromPlayer = obj &&
                              ((LastGrabberField?.GetValue(obj) as PlayerAvatar) ||
                               ItemVehicle.GetSeatedDriverForPhysObject(obj));
            ApplyDamage(health, damage, direction, fromPlayer);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstruction(instructions, HurtMethod,
                AccessTools.Method(typeof(ObjectDamagePatch), nameof(ApplyObjectDamage)),
                true, "PhysGrabObjectImpactDetector.OnCollisionStay");
        }
    }

    /// <summary>
    /// In the impact methods the extra argument is the EnemyHealth whose impact method runs; the
    /// hit counts as a player's only while that enemy's grab object is held and its last grabber is
    /// a player.
    /// </summary>
    [HarmonyPatch]
    private static class HeldEnemyDamagePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.LightImpact));
            yield return AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.MediumImpact));
            yield return AccessTools.Method(typeof(EnemyHealth), nameof(EnemyHealth.HeavyImpact));
        }

        private static void ApplyHeldEnemyDamage(EnemyHealth health, int damage, Vector3 direction,
            EnemyHealth impactedHealth)
        {
            var enemy = HealthEnemyField?.GetValue(impactedHealth) as Enemy;
            var body = enemy ? EnemyBodyField?.GetValue(enemy) as EnemyRigidbody : null;
            var obj = body ? EnemyBodyObjectField?.GetValue(body) as PhysGrabObject : null;
            bool fromPlayer = obj && obj.grabbed &&
                              (LastGrabberField?.GetValue(obj) as PlayerAvatar);
            ApplyDamage(health, damage, direction, fromPlayer);
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            return ReplaceInstruction(instructions, HurtMethod,
                AccessTools.Method(typeof(HeldEnemyDamagePatch), nameof(ApplyHeldEnemyDamage)),
                true, __originalMethod.Name);
        }
    }

    /// <summary>
    /// Tags the parent only when Death runs inside ApplyDamage's player hit on this same health,
    /// and only on the host; GetValue adds the marker once, so repeat deaths leave one entry.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Death))]
    private static class RecordPlayerKillPatch
    {
        private static void Prefix(EnemyHealth __instance)
        {
            if (!ReferenceEquals(playerDamageTarget, __instance) || IsClient())
            {
                return;
            }
            var parent = GetEnemyParent(__instance);
            if (parent)
            {
                PlayerKills.GetValue(parent, _ => PlayerKillMarker);
            }
        }
    }

    /// <summary>
    /// Runs before OnSpawn so each new life starts untagged; removing an absent key does nothing.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.OnSpawn))]
    private static class ResetPlayerKillPatch
    {
        private static void Prefix(EnemyHealth __instance)
        {
            var parent = GetEnemyParent(__instance);
            if (parent)
            {
                PlayerKills.Remove(parent);
            }
        }
    }

    /// <summary>
    /// Every read of despawnedDecreasePercent in Update goes through RecordDecrease, which adds the
    /// value to the director's running total and returns it unchanged, so Update still sees the
    /// same number.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "Update")]
    private static class TrackRespawnAccelerationPatch
    {
        private static float RecordDecrease(EnemyDirector director)
        {
            float decrease = director.despawnedDecreasePercent;
            RespawnAccelerationByDirector.GetValue(director, _ => new RespawnAcceleration()).CumulativeReduction += decrease;
            return decrease;
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstruction(instructions,
                AccessTools.Field(typeof(EnemyDirector), "despawnedDecreasePercent"),
                AccessTools.Method(typeof(TrackRespawnAccelerationPatch), nameof(RecordDecrease)),
                false, "EnemyDirector.Update");
        }
    }

    /// <summary>
    /// In Despawn, the read of despawnedDecreaseMultiplier becomes GetRespawnMultiplier(director,
    /// this), and a postfix may raise the timer afterwards.
    /// </summary>
    [HarmonyPatch(typeof(EnemyParent), nameof(EnemyParent.Despawn))]
    private static class EnemyParentDespawnPatch
    {
        /// <summary>
        /// Keeps the game's multiplier unless the enemy is a tagged player kill, adjustment is
        /// allowed, the scale is below 1 and a running total exists; otherwise returns 1 − total ×
        /// scale, floored at 0. Example: total 0.6 at scale 0.5 gives 0.7, and scale 0 always gives
        /// 1.
        /// </summary>
        private static float GetRespawnMultiplier(EnemyDirector director, EnemyParent enemy)
        {
            float original = (float)DecreaseMultiplierField!.GetValue(director);
            float scale = ReductionScale.Value;
            if (scale < 0 || scale >= 1 || !PlayerKills.TryGetValue(enemy, out _) || !CanAdjustRespawn() ||
                !RespawnAccelerationByDirector.TryGetValue(director, out var acceleration))
            {
                return original;
            }
            return Mathf.Max(0f, (float)(1.0 - acceleration.CumulativeReduction * scale));
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstruction(instructions, DecreaseMultiplierField,
                AccessTools.Method(typeof(EnemyParentDespawnPatch), nameof(GetRespawnMultiplier)),
                true, "EnemyParent.Despawn");
        }

        /// <summary>
        /// Only ever raises DespawnedTimer once Despawn has run: 20 with a 60 s minimum becomes 60,
        /// while 90 stays 90.
        /// </summary>
        private static void Postfix(EnemyParent __instance)
        {
            if (!EnableMinimumRespawn.Value || MinimumRespawnSeconds.Value <= 0f ||
                !PlayerKills.TryGetValue(__instance, out _) || !CanAdjustRespawn())
            {
                return;
            }
            __instance.DespawnedTimer = Mathf.Max(__instance.DespawnedTimer, MinimumRespawnSeconds.Value);
        }
    }

    /// <summary>
    /// Each DisableDecrease call in SetInvestigate goes through ApplyScaledDecrease with the same
    /// enemy and seconds.
    /// </summary>
    [HarmonyPatch(typeof(EnemyDirector), "SetInvestigate")]
    private static class InvestigateNoisePatch
    {
        /// <summary>
        /// Untagged enemies, disallowed adjustment or a scale of 1 or more pass the full seconds; a
        /// scale of 0 skips the call entirely; otherwise the seconds are scaled, so 10 at 0.5
        /// becomes 5.
        /// </summary>
        private static void ApplyScaledDecrease(EnemyParent enemy, float seconds)
        {
            float scale = NoiseReductionScale.Value;
            if (scale < 0 || scale >= 1 || !PlayerKills.TryGetValue(enemy, out _) || !CanAdjustRespawn())
            {
                enemy.DisableDecrease(seconds);
            }
            else if (scale > 0)
            {
                enemy.DisableDecrease(seconds * scale);
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceInstruction(instructions,
                AccessTools.Method(typeof(EnemyParent), nameof(EnemyParent.DisableDecrease)),
                AccessTools.Method(typeof(InvestigateNoisePatch), nameof(ApplyScaledDecrease)),
                false, "EnemyDirector.SetInvestigate");
        }
    }
}
