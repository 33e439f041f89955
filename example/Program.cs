// The host's part, as BepInEx and the game would do it: loads the plug-in, loads scenes, runs
// frames and relays the player's actions typed on standard input, one a line (see README.md).
using System;
using System.Globalization;
using System.Linq;
using CyberGrindRoulette;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Creates one manager object that survives scene loads and carries Plugin, then treats each input
// line as a command whose first word picks the action. The player, grid, enemy list and FinalRank
// are looked up afresh for every line, so each command sees the scene the previous one left.
// Commands whose object the current scene lacks are refused before the switch, and argument errors
// are reported without ending the loop.
GameObject manager = new GameObject("BepInEx_Manager");
// Without this mark the next scene load would destroy the manager and the plug-in on it.
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Plugin>();
SceneHelper.LoadScene("Main Menu", false);

string line;
while ((line = Console.ReadLine()) != null)
{
    // Empty entries are dropped, so extra spaces are harmless, and a blank line gives no words and
    // is skipped.
    string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (a.Length == 0) continue;
    NewMovement player = MonoSingleton<NewMovement>.Instance;
    EndlessGrid grid = MonoSingleton<EndlessGrid>.Instance;
    // The enemy numbers that hit and status use are 1-based positions in this snapshot, which is
    // taken before the command runs.
    EnemyIdentifier[] enemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
    FinalRank rank = UnityEngine.Object.FindObjectsOfType<FinalRank>().FirstOrDefault();
    if (player == null && "hurt heal move ground parry switch slide hook".Split(' ').Contains(a[0])
        || grid == null && "wave spawn rocket".Split(' ').Contains(a[0]) || rank == null && a[0] == "finish")
    {
        Console.WriteLine("not in this scene: " + a[0]);
        continue;
    }
    try
    {
        switch (a[0])
        {
            // Substring(6) skips the word and one space of the trimmed line, so scene names may
            // contain spaces, as in scene Main Menu; a bare scene throws
            // ArgumentOutOfRangeException, which the catch handles as an ArgumentException.
            case "scene": SceneHelper.LoadScene(line.Trim().Substring(6).Trim(), false); break;
            case "wave": grid.NextWave(); break;
            // The enemy type name is matched ignoring case, and y is always 1.
            case "spawn": grid.SpawnEnemy(Enum.Parse<EnemyType>(a[1], true), new Vector3(F(a[2]), 1f, F(a[3]))); break;
            case "tick": Frames(F(a[1])); break;
            case "hit": enemies[int.Parse(a[1]) - 1].DeliverDamage(enemies[int.Parse(a[1]) - 1].gameObject, Vector3.zero, Vector3.zero, F(a[2]), false); break;
            case "hurt": player.GetHurt(int.Parse(a[1]), false, 1f, false, false, 1f, false); break;
            case "heal": player.GetHealth(int.Parse(a[1]), false); break;
            case "move": player.transform.position = new Vector3(F(a[1]), F(a[2]), F(a[3])); break;
            case "ground": player.grounded = On(a[1]); break;
            case "detours": Plugin.EnableLayerDetoursField.value = On(a[1]); break;
            case "finish": rank.LevelChange(); break;
            case "parry": player.GetComponent<Punch>().Parry(); break;
            case "switch": MonoSingleton<GunControl>.Instance.SwitchWeapon(int.Parse(a[1]), null, false, false, false); break;
            case "slide": player.StartSlide(); break;
            case "hook": player.GetComponent<HookArm>().Throw(); break;
            case "rocket": Rocket(player, grid); break;
            case "status": Status(player, grid, enemies); break;
            default: Console.WriteLine("unknown command: " + a[0]); break;
        }
    }
    catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
    {
        Console.WriteLine("bad or missing argument: " + line.Trim());
    }
}

static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

// Anything but exactly on or off throws, so a typo is reported instead of being read as false.
static bool On(string s) => s == "on" ? true : s == "off" ? false : throw new FormatException();

static void Frames(float seconds)
{
    // Each frame has a fixed step of 1/60 s, and the count is seconds times 60, rounded, so 0.2
    // gives 12 frames.
    for (int i = 0; i < Math.Round(seconds * 60f); i++) PlayerLoop.RunFrame(1f / 60f);
}

// The player's rocket strikes the floor, then again every 0.2 s, until it explodes.
static void Rocket(NewMovement player, EndlessGrid grid)
{
    GameObject rocket = new GameObject("Rocket");
    rocket.transform.position = player.transform.position;
    Rigidbody rb = rocket.AddComponent<Rigidbody>();
    // The rocket moves down and forward, so a reflection off an upward-facing floor flips only y:
    // (0, -40, 20) becomes (0, 40, 20).
    rb.velocity = new Vector3(0f, -40f, 20f);
    Grenade grenade = rocket.AddComponent<Grenade>();
    // The grenade compares equal to null once it is destroyed, which ends the loop; when no bounce
    // is allowed, the first collision already does this.
    while (grenade != null)
    {
        grenade.OnCollisionEnter(new Collision(grid.cubes[8][8].gameObject, Vector3.up));
        Console.WriteLine(grenade != null ? "rocket bounced, velocity " + rb.velocity : "rocket exploded");
        // Waiting 0.2 s lets the 0.1 s bounce cooldown, which the plug-in counts down each frame,
        // run out before the next collision.
        Frames(0.2f);
    }
}

static void Status(NewMovement player, EndlessGrid grid, EnemyIdentifier[] enemies)
{
    Console.WriteLine("scene: " + SceneManager.GetActiveScene().name + (grid != null ? ", wave " + grid.currentWave : ""));
    Text[] texts = UnityEngine.Object.FindObjectsOfType<Text>();
    if (texts.Length == 0) Console.WriteLine("hud: none");
    foreach (Text t in texts) Console.WriteLine("hud: " + t.text.Replace("\n", " | "));
    if (player != null)
        Console.WriteLine($"player: hp {player.hp}, hard damage {player.antiHp}, position {player.transform.position}, velocity {player.rb.velocity}"
            + $"{(player.dead ? ", dead" : "")}, weapon slot {MonoSingleton<GunControl>.Instance.currentSlotIndex}");
    Console.WriteLine("gravity: " + Physics.gravity);
    for (int i = 0; i < enemies.Length; i++)
        Console.WriteLine($"enemy {i + 1}: {enemies[i].enemyType}, health {enemies[i].health}{(enemies[i].dead ? ", dead" : "")}, velocity {enemies[i].GetComponent<Rigidbody>().velocity}");
}
