// The host program: does the part of the mod loader and the running game around the plug-in with
// the stand-ins of stubs/. It builds a level, loads the plug-in as the mod loader does, then acts
// out one command a line from standard input (see shared/HOST.md and the README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace RespawnPaceControl.Host;

public static class Program
{
    public static int Main(string[] args)
    {
        string gameFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        // Set before the Session is built, because the plug-in is created in the Session
        // constructor and its base class reads Paths.ConfigPath there to find its settings file.
        Paths.ConfigPath = Path.Combine(gameFolder, "BepInEx", "config");
        var session = new Session(Console.Out);
        string? line;
        // Reads until standard input ends and ReadLine gives null; the game is then closed, and
        // the exit code is always 0.
        while ((line = Console.ReadLine()) != null)
        {
            session.Execute(line);
        }
        session.Close();
        return 0;
    }
}

/// <summary>A level with the plug-in loaded into it, played one command at a time.</summary>
public sealed class Session
{
    private readonly TextWriter output;
    /// <summary>
    /// Every object made through Create, in creation order, so Close can destroy the whole level.
    /// </summary>
    private readonly List<GameObject> created = new();
    /// <summary>
    /// The enemies in the order they were added; commands name them by their 1-based position in
    /// this list.
    /// </summary>
    private readonly List<EnemyParent> enemies = new();
    private readonly PlayerAvatar player;
    private readonly Dictionary<string, HurtCollider> colliders;
    private readonly Dictionary<string, PhysGrabObjectImpactDetector> detectors;
    private readonly Plugin plugin;

    /// <summary>
    /// The game statics are set first and the plug-in is added last, so whatever the plug-in does
    /// when AddComponent adds it finds the managers, the player and every hit source already in
    /// place.
    /// </summary>
    public Session(TextWriter output)
    {
        this.output = output;
        SemiFunc.textInputActive = false;
        Photon.Pun.PhotonNetwork.IsMasterClient = true;
        Create("Game Manager").AddComponent<GameManager>();
        Create("Round Director").AddComponent<RoundDirector>();
        Create("Level Generator").AddComponent<LevelGenerator>().Generated = true;
        Create("Enemy Director").AddComponent<EnemyDirector>();
        player = Create("Player").AddComponent<PlayerAvatar>();
        var monster = Create("Monster").AddComponent<Enemy>();
        // All three colliders are set off by the player; they differ only in the death-pit flag
        // and whether an enemy owns them.
        colliders = new()
        {
            ["weapon"] = HurtCollider(false, null),
            ["pit"] = HurtCollider(true, null),
            ["monster"] = HurtCollider(false, monster),
        };
        // 'thrown' was last grabbed by the player, 'loose' by nobody, and 'cart' has no grabber
        // but the player as its driver.
        detectors = new()
        {
            ["thrown"] = ImpactDetector(player, null),
            ["loose"] = ImpactDetector(null, null),
            ["cart"] = ImpactDetector(null, player),
        };
        plugin = Create("Respawn Pace Control").AddComponent<Plugin>();
    }

    public IReadOnlyList<EnemyParent> Enemies => enemies;

    private GameObject Create(string name)
    {
        var gameObject = new GameObject(name);
        created.Add(gameObject);
        return gameObject;
    }

    /// <summary>A hurt collider the player set off: a weapon, a death pit, or one owned by an enemy.</summary>
    private HurtCollider HurtCollider(bool deathPit, Enemy? enemyHost)
    {
        var collider = Create("Hurt Collider").AddComponent<HurtCollider>();
        collider.playerCausingHurt = player;
        collider.deathPit = deathPit;
        collider.enemyHost = enemyHost;
        return collider;
    }

    /// <summary>An object that hits enemies: grabbed last by someone or nobody, or a vehicle with a driver.</summary>
    private PhysGrabObjectImpactDetector ImpactDetector(PlayerAvatar? lastGrabber, PlayerAvatar? driver)
    {
        var item = Create("Item");
        var detector = item.AddComponent<PhysGrabObjectImpactDetector>();
        detector.physGrabObject = item.AddComponent<PhysGrabObject>();
        detector.physGrabObject.lastPlayerGrabbing = lastGrabber;
        // This is the Unity-style bool test, where a null or destroyed avatar is false, so only
        // 'cart' gets an ItemVehicle sharing the item's PhysGrabObject.
        if (driver)
        {
            var vehicle = item.AddComponent<ItemVehicle>();
            vehicle.physGrabObject = detector.physGrabObject;
            vehicle.seatedDriver = driver;
        }
        return detector;
    }

    private void AddEnemy(string name)
    {
        // The parent object takes the command's name, and the enemy's components sit on a separate
        // 'Enable' object the parent points to. Enemy, parent and health are linked both ways.
        // Spawn runs last, so every enemy starts spawned.
        var parent = Create(name).AddComponent<EnemyParent>();
        var enableObject = Create("Enable");
        var enemy = enableObject.AddComponent<Enemy>();
        parent.Enemy = enemy;
        parent.EnableObject = enableObject;
        enemy.EnemyParent = parent;
        enemy.Health = enableObject.AddComponent<EnemyHealth>();
        enemy.Health.enemy = enemy;
        enemy.Rigidbody = enableObject.AddComponent<EnemyRigidbody>();
        enemy.Rigidbody.physGrabObject = enableObject.AddComponent<PhysGrabObject>();
        enemies.Add(parent);
        parent.Spawn();
    }

    /// <summary>Acts out one line; a line it cannot read prints why and is skipped.</summary>
    public void Execute(string line)
    {
        line = line.Trim();
        // Empty entries are dropped, so a run of spaces acts as one; a blank line or one starting
        // with # does nothing.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || line.StartsWith("#"))
        {
            return;
        }
        // Only a FormatException, which the parse helpers and unknown words throw, is printed and
        // skipped; any other exception leaves Execute and ends the program.
        try
        {
            Act(words, line);
        }
        catch (FormatException error)
        {
            output.WriteLine(error.Message);
        }
    }

    private void Act(string[] words, string line)
    {
        switch (words[0])
        {
            case "enemy":
                Word(words, 1);
                // The name is the rest of the line with its spaces kept: 'enemy Enemy - Ceiling
                // Eye(Clone)' adds 'Enemy - Ceiling Eye(Clone)'. The Word call only checks that a
                // name is there.
                AddEnemy(line.Substring(words[0].Length).Trim());
                break;
            case "hit":
                var target = EnemyAt(words, 1);
                string source = Word(words, 2);
                int damage = (int)Number(words, 3);
                // Damage is read as a float and cut toward zero, so '12.9' hits for 12. It is set
                // on the source just before that source hits, and colliders are looked up before
                // detectors.
                if (colliders.TryGetValue(source, out var collider))
                {
                    collider.enemyDamage = damage;
                    collider.EnemyHurt(target.Enemy);
                }
                else if (detectors.TryGetValue(source, out var detector))
                {
                    detector.enemyImpactDamage = damage;
                    detector.OnCollisionStay(target.Enemy);
                }
                else
                {
                    throw new FormatException($"unknown source: {source}");
                }
                break;
            case "slam":
                var health = EnemyAt(words, 1).Enemy.Health;
                // The enemy's body counts as last grabbed by the player. It stays held unless the
                // fourth word is 'free', so 'slam 1 heavy' is held and 'slam 1 heavy free' is not.
                var held = health.enemy.Rigidbody.physGrabObject;
                held.lastPlayerGrabbing = player;
                held.grabbed = Word(words, 3, "held") != "free";
                Action impact = Word(words, 2) switch
                {
                    "light" => health.LightImpact,
                    "medium" => health.MediumImpact,
                    "heavy" => health.HeavyImpact,
                    string other => throw new FormatException($"unknown impact: {other}")
                };
                impact();
                break;
            case "leave":
                EnemyAt(words, 1).Despawn();
                break;
            case "spawn":
                EnemyAt(words, 1).Spawn();
                break;
            case "noise":
                EnemyDirector.instance.SetInvestigate(new Vector3(), 10f);
                break;
            case "wait":
                // Runs whole 0.125 s frames until the time is reached, so 'wait 1' is 8 frames and
                // 'wait 0.1' is 1.
                PlayerLoop.Run(Number(words, 1));
                break;
            case "key":
                // Presses the first keyboard shortcut among the plug-in's settings, modifiers and
                // main key together. It then plays one frame so Update sees the keys, and that
                // frame clears them at its end.
                var shortcut = plugin.Config.Values.OfType<ConfigEntry<KeyboardShortcut>>().First().Value;
                Input.Press(shortcut.Modifiers.Append(shortcut.MainKey).ToArray());
                PlayerLoop.Frame();
                break;
            case "typing":
                SemiFunc.textInputActive = Word(words, 1) switch
                {
                    "on" => true,
                    "off" => false,
                    string other => throw new FormatException($"typing takes on or off, not {other}")
                };
                break;
            case "extract":
                RoundDirector.instance.allExtractionPointsCompleted = true;
                break;
            case "solo" or "host" or "client":
                // solo is single player and master; host is multiplayer and master; client is
                // multiplayer but not master.
                GameManager.instance.multiplayer = words[0] != "solo";
                Photon.Pun.PhotonNetwork.IsMasterClient = words[0] != "client";
                break;
            case "level":
                // Starts a new level: both objects of each enemy are destroyed and the list is
                // cleared, so numbering restarts at 1, and a fresh EnemyDirector replaces the old
                // one.
                foreach (var enemy in enemies)
                {
                    UnityEngine.Object.Destroy(enemy.EnableObject);
                    UnityEngine.Object.Destroy(enemy.gameObject);
                }
                enemies.Clear();
                UnityEngine.Object.Destroy(EnemyDirector.instance.gameObject);
                Create("Enemy Director").AddComponent<EnemyDirector>();
                break;
            case "show":
                Show();
                break;
            default:
                throw new FormatException($"unknown command: {line}");
        }
    }

    /// <summary>Prints every enemy, then the labels the plug-in draws in the next repaint frame.</summary>
    private void Show()
    {
        for (int i = 0; i < enemies.Count; i++)
        {
            var enemy = enemies[i];
            // Prints one line per enemy, e.g. '1. A: despawned, timer 270.0', with the timer given
            // to one decimal in the invariant culture.
            output.WriteLine($"{i + 1}. {enemy.name}: {(enemy.Spawned ? "spawned" : "despawned")}, " +
                $"timer {enemy.DespawnedTimer.ToString("0.0", CultureInfo.InvariantCulture)}");
        }
        // This frame advances game time by 0.125 s, and its OnGUI pass fills GUI.labelsDrawn,
        // which is read right after.
        PlayerLoop.Frame();
        foreach (string label in GUI.labelsDrawn)
        {
            output.WriteLine("  | " + label);
        }
    }

    private static string Word(string[] words, int index, string? fallback = null) =>
        index < words.Length ? words[index] : fallback ?? throw new FormatException($"{words[0]}: a word is missing");

    private static float Number(string[] words, int index) =>
        float.TryParse(Word(words, index), NumberStyles.Float, CultureInfo.InvariantCulture, out float number)
            ? number : throw new FormatException($"{words[0]}: not a number: {words[index]}");

    private EnemyParent EnemyAt(string[] words, int index) =>
        int.TryParse(Word(words, index), out int number) && number >= 1 && number <= enemies.Count
            ? enemies[number - 1] : throw new FormatException($"no such enemy: {words[index]}");

    /// <summary>The game closes: the plug-in is destroyed first, then the level.</summary>
    public void Close()
    {
        // The plug-in goes first so its OnDestroy runs while the level still exists. Its object is
        // also in created, and destroying it again does nothing because Destroy passes over
        // destroyed objects.
        UnityEngine.Object.Destroy(plugin.gameObject);
        foreach (var gameObject in created)
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
