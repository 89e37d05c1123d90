// Stand-in for the game (not the game itself): only the classes and members the plug-in reads and
// patches, with just enough of the game's rules for the patched methods to do their work. The
// methods the plug-in rewrites hold the very instruction its transpilers look for. Its numbers are
// the stand-in's own rules and live in the fields below.
using UnityEngine;

public class GameManager : MonoBehaviour
{
    public static GameManager instance = null!;
    public bool multiplayer;

    private void Awake() => instance = this;

    public static bool Multiplayer() => instance && instance.multiplayer;
}

public class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance = null!;
    public bool allExtractionPointsCompleted;

    private void Awake() => instance = this;
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance = null!;
    public bool Generated;

    private void Awake() => Instance = this;
}

public static class SemiFunc
{
    /// <summary>Set by the host while a text field has focus.</summary>
    public static bool textInputActive;

    public static bool NoTextInputsActive() => !textInputActive;
}

public class PlayerAvatar : MonoBehaviour
{
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance = null!;
    /// <summary>Every interval of game time the respawn multiplier drops by this much.</summary>
    public float despawnedDecreasePercent = 0.1f;
    public float despawnedDecreaseMultiplier = 1f;
    public float despawnedDecreaseInterval = 60f;
    /// <summary>How much a noise shortens the wait of every despawned enemy.</summary>
    public float investigateDecreaseSeconds = 30f;
    private float decreaseTimer;

    private void Awake() => instance = this;

    private void Update()
    {
        decreaseTimer += Time.deltaTime;
        if (decreaseTimer >= despawnedDecreaseInterval)
        {
            decreaseTimer -= despawnedDecreaseInterval;
            despawnedDecreaseMultiplier = Mathf.Max(0f, despawnedDecreaseMultiplier - despawnedDecreasePercent);
        }
    }

    public void SetInvestigate(Vector3 position, float radius)
    {
        foreach (var enemy in FindObjectsByType<EnemyParent>(FindObjectsSortMode.None))
        {
            if (!enemy.Spawned)
            {
                enemy.DisableDecrease(investigateDecreaseSeconds);
            }
        }
    }
}

public class EnemyParent : MonoBehaviour
{
    public bool Spawned;
    public Enemy Enemy = null!;
    public GameObject EnableObject = null!;
    public float DespawnedTimer;
    /// <summary>The wait after a despawn, before the director's multiplier.</summary>
    public float respawnSeconds = 300f;

    public void Spawn()
    {
        Spawned = true;
        EnableObject.SetActive(true);
        Enemy.Health.OnSpawn();
    }

    public void Despawn()
    {
        Spawned = false;
        EnableObject.SetActive(false);
        DespawnedTimer = respawnSeconds * EnemyDirector.instance.despawnedDecreaseMultiplier;
    }

    public void DisableDecrease(float seconds) => DespawnedTimer = Mathf.Max(0f, DespawnedTimer - seconds);

    private void Update()
    {
        if (!Spawned)
        {
            DespawnedTimer = Mathf.Max(0f, DespawnedTimer - Time.deltaTime);
        }
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyHealth Health = null!;
    public EnemyParent EnemyParent = null!;
    public EnemyRigidbody Rigidbody = null!;
}

public class EnemyRigidbody : MonoBehaviour
{
    public PhysGrabObject physGrabObject = null!;
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent = 100;
    public bool dead;
    public bool deadImpulse;
    public Enemy enemy = null!;
    public int impactLightDamage = 10;
    public int impactMediumDamage = 30;
    public int impactHeavyDamage = 60;

    public void Hurt(int damage, Vector3 direction)
    {
        if (dead)
        {
            return;
        }
        healthCurrent = Mathf.Max(0, healthCurrent - damage);
        if (healthCurrent == 0)
        {
            Death(direction);
        }
    }

    public void Death(Vector3 deathDirection)
    {
        dead = true;
        enemy.EnemyParent.Despawn();
    }

    public void OnSpawn()
    {
        healthCurrent = health;
        dead = false;
        deadImpulse = false;
    }

    public void LightImpact() => Hurt(impactLightDamage, new Vector3());

    public void MediumImpact() => Hurt(impactMediumDamage, new Vector3());

    public void HeavyImpact() => Hurt(impactHeavyDamage, new Vector3());
}

public class PhysGrabObject : MonoBehaviour
{
    public PlayerAvatar? lastPlayerGrabbing;
    public bool grabbed;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject = null!;
    public int enemyImpactDamage;

    /// <summary>This object presses on an enemy hard enough to hurt it.</summary>
    public void OnCollisionStay(Enemy touched) => touched.Health.Hurt(enemyImpactDamage, new Vector3());
}

public class HurtCollider : MonoBehaviour
{
    public PlayerAvatar? playerCausingHurt;
    public bool deathPit;
    public Enemy? enemyHost;
    public int enemyDamage;

    public void EnemyHurt(Enemy enemy) => enemy.Health.Hurt(enemyDamage, new Vector3());
}

public class ItemVehicle : MonoBehaviour
{
    public PhysGrabObject physGrabObject = null!;
    public PlayerAvatar? seatedDriver;

    public static PlayerAvatar? GetSeatedDriverForPhysObject(PhysGrabObject physGrabObject)
    {
        foreach (var vehicle in FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None))
        {
            if (vehicle.physGrabObject == physGrabObject)
            {
                return vehicle.seatedDriver;
            }
        }
        return null;
    }
}

namespace Photon.Pun
{
    public static class PhotonNetwork
    {
        /// <summary>Set by the host: true in single player and for the master client.</summary>
        public static bool IsMasterClient { get; set; } = true;
    }
}
