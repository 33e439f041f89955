// Stand-in for the game's own classes, which can't be had here: only the members that the plug-in
// and the host call, doing their plain work, and the scenes they live in ("Endless", the arena;
// "Level ..." scenes; any other scene holds nothing). Every method that a patch targets is kept
// from inlining, so that the runtime cannot inline past a Harmony patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    private static T instance;

    // The live one; null once it is destroyed.
    public static T Instance => instance != null ? instance : null;

    protected virtual void Awake() => instance = (T)this;
}

public enum EnemyType
{
    Cerberus, Centaur, Deathcatcher, Drone, Ferryman, Filth, Geryon, Gutterman, Guttertank, HideousMass, Idol, MaliciousFace,
    Mindflayer, Minotaur, Power, Providence, Puppet, Schism, Sisyphus, Soldier, Stalker, Stray, Streetcleaner, Swordsmachine, Turret, Virtue
}

public class EnemyIdentifier : MonoBehaviour
{
    public EnemyType enemyType;
    public float health = 10f;
    public bool dead;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DeliverDamage(GameObject target, Vector3 force, Vector3 hitPoint, float multiplier, bool tryForExplode)
    {
        if (dead) return;
        health = Math.Max(0f, health - multiplier);
        dead = health <= 0f;
    }
}

public class EndlessCube : MonoBehaviour
{
}

public class EndlessGrid : MonoSingleton<EndlessGrid>
{
    public int currentWave;
    public int enemyAmount;
    public EndlessCube[][] cubes;
    private GameObject combinedGridStaticObject;

    // The arena: 16 by 16 cubes 5 apart, each drawn by the combined static mesh rather than its own
    // renderer, and each with one top.
    protected override void Awake()
    {
        base.Awake();
        cubes = new EndlessCube[16][];
        for (int x = 0; x < 16; x++)
        {
            cubes[x] = new EndlessCube[16];
            for (int z = 0; z < 16; z++)
            {
                GameObject cube = new GameObject("Cube");
                cube.transform.SetParent(transform);
                cube.transform.position = new Vector3(x * 5f, 0f, z * 5f);
                cube.AddComponent<MeshRenderer>().enabled = false;
                new GameObject("Top").transform.SetParent(cube.transform, false);
                cubes[x][z] = cube.AddComponent<EndlessCube>();
            }
        }
        combinedGridStaticObject = new GameObject("CombinedGridStatic");
        combinedGridStaticObject.transform.SetParent(transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NextWave() => currentWave++;

    public EnemyIdentifier SpawnEnemy(EnemyType type, Vector3 position)
    {
        GameObject enemy = new GameObject(type.ToString());
        enemy.transform.position = position;
        enemy.AddComponent<Rigidbody>().isKinematic = true;
        enemy.AddComponent<MeshRenderer>();
        EnemyIdentifier eid = enemy.AddComponent<EnemyIdentifier>();
        eid.enemyType = type;
        enemyAmount++;
        return eid;
    }
}

public class NewMovement : MonoSingleton<NewMovement>
{
    public int hp = 100;
    public float antiHp;
    public bool dead;
    public bool grounded;
    public bool sliding;
    public Rigidbody rb;

    protected override void Awake()
    {
        base.Awake();
        rb = GetComponent<Rigidbody>();
    }

    // The player's frame. The stand-in has no input or physics to run in it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
    }

    // Hard damage (antiHp) is the part of the health lost that healing can't restore.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHurt(int damage, bool invincible, float scoreLossMultiplier, bool explosion, bool instablack, float hardDamageMultiplier, bool ignoreInvincibility)
    {
        if (dead) return;
        hp = Math.Max(0, hp - damage);
        antiHp = Math.Min(antiHp + damage * hardDamageMultiplier, 100 - hp);
        dead = hp == 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetHealth(int health, bool silent)
    {
        if (!dead) hp = Math.Min(hp + health, 100 - (int)antiHp);
    }

    // The crouch key on the ground.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartSlide() => sliding = true;
}

public class GunControl : MonoSingleton<GunControl>
{
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public int currentSlotIndex = 1;

    // Five slots, each holding one weapon.
    protected override void Awake()
    {
        base.Awake();
        for (int s = 1; s <= 5; s++) slots.Add(new List<GameObject> { new GameObject("Weapon " + s) });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchWeapon(int targetSlot, int? targetVariation, bool useRetainedVariation, bool cycleSlot, bool cycleVariation)
        => currentSlotIndex = targetSlot;
}

// The player's parry. The stand-in has no projectile to send back.
public class Punch : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Parry()
    {
    }
}

// The whiplash.
public class HookArm : MonoBehaviour
{
    public bool thrown;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Throw() => thrown = true;
}

// The player's rocket; it explodes on contact.
public class Grenade : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision) => Destroy(gameObject);
}

// An enemy's shot; it explodes on contact.
public class Projectile : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision) => Destroy(gameObject);
}

public class HudMessageReceiver : MonoSingleton<HudMessageReceiver>
{
    public void SendHudMessage(string message, string input, string message2, int delay, bool silent, bool dontShowOnce, bool hidePrevious)
        => Console.WriteLine("[HUD] " + message);
}

public class BlackHoleProjectile : MonoBehaviour
{
    public float speed = 10f;
    private bool active;

    public void Activate()
    {
        active = true;
        gameObject.SetActive(true);
    }

    // Once activated it chases the player.
    private void Update()
    {
        NewMovement player = MonoSingleton<NewMovement>.Instance;
        if (active && player != null)
            transform.position = Vector3.MoveTowards(transform.position, player.transform.position, speed * Time.deltaTime);
    }
}

// The end of a level.
public class FinalRank : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelChange() => SceneHelper.LoadScene("Main Menu", false);
}

public static class SceneHelper
{
    public static void LoadScene(string sceneName, bool noBlocker)
    {
        SceneManager.BuildScene = BuildScene;
        SceneManager.LoadScene(sceneName);
    }

    private static void BuildScene(string sceneName)
    {
        bool arena = sceneName == "Endless";
        if (!arena && !sceneName.StartsWith("Level ")) return;

        GameObject player = new GameObject("Player");
        player.transform.position = new Vector3(40f, 1f, 40f);
        player.AddComponent<Rigidbody>();
        player.AddComponent<NewMovement>();
        player.AddComponent<GunControl>();
        player.AddComponent<Punch>();
        player.AddComponent<HookArm>();
        new GameObject("HUD").AddComponent<HudMessageReceiver>();
        if (!arena)
        {
            new GameObject("FinalRank").AddComponent<FinalRank>();
            return;
        }

        new GameObject("EndlessGrid").AddComponent<EndlessGrid>();
        GameObject blackHole = new GameObject("BlackHole");
        blackHole.AddComponent<BlackHoleProjectile>();
        blackHole.SetActive(false);
    }
}
