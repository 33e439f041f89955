// One test a job of shared/JOBS.md, through the plug-in as the host loads it.
using System.Linq;
using CyberGrindRoulette;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// RouletteManager's fields are static and outlive each test, so a test that sets one directly puts
/// it back afterwards, as Job01 does at its end.
/// </summary>
public class JobTests
{
    [Fact]
    public void Job01_LoadsWithConfigAndPatchesAndUnloads()
    {
        Host.Start();
        // The plug-in and its Harmony patches are torn down first, so the next Host.Start loads
        // the plug-in afresh and applies its patches only once.
        UnityEngine.Object.Destroy(Plugin.Instance.gameObject);
        new Harmony("tests").UnpatchAll("com.custom.cybergrindroulette");

        Assert.Contains("Cyber Grind Roulette 3.5.0 loaded!", Host.Output(Host.Start));
        Assert.Equal("enable_layer_detours", Plugin.EnableLayerDetoursField.guid);
        Assert.Contains(Plugin.EnableLayerDetoursField, Plugin.Config.rootPanel.fields);
        // Detours are on by default.
        Assert.True(Plugin.EnableLayerDetoursField.value);
        EndlessGrid grid = Host.Arena();
        grid.NextWave();
        // One wave in a fresh arena counts as one wave in the run.
        Assert.Equal(1, RouletteManager.WavesPlayedInRun);
        Assert.NotNull(Host.Hud);

        UnityEngine.Object.Destroy(Plugin.Instance.gameObject);
        new Harmony("tests").UnpatchAll("com.custom.cybergrindroulette");
        Assert.Equal(0, RouletteManager.WavesPlayedInRun);
        // Assert.True with == is used instead of Assert.Null because a destroyed object equals
        // null only through the overloaded operator.
        Assert.True(RouletteManager.CornerHudCanvasObj == null);
        // After unloading, a menu load must leave a hand-set run count alone, which shows that no
        // scene hook is still attached.
        RouletteManager.WavesPlayedInRun = 3;
        SceneHelper.LoadScene("Main Menu", false);
        Assert.Equal(3, RouletteManager.WavesPlayedInRun);
        RouletteManager.WavesPlayedInRun = 0;
    }

    [Fact]
    public void Job02_SceneLoadsClearWaveEffectsAndMenusWipeTheRun()
    {
        Host.WaveWith(WaveModifier.ZeroGravity);
        // A level loaded mid-run clears the wave's modifiers and its gravity and removes the HUD,
        // but keeps the run's wave count.
        SceneHelper.LoadScene("Level 1-1", false);
        Assert.Empty(RouletteManager.ActiveModifiers);
        Assert.Equal(-40f, Physics.gravity.y);
        Assert.True(RouletteManager.WavesPlayedInRun > 1);
        Assert.True(RouletteManager.CornerHudCanvasObj == null);

        // Each of these three scenes wipes the whole run.
        foreach (string menu in new[] { "intro", "Main Menu", "BOOTSTRAP" })
        {
            Host.WaveWith(WaveModifier.ZeroGravity);
            SceneHelper.LoadScene(menu, false);
            Assert.Equal(0, RouletteManager.WavesPlayedInRun);
            Assert.Empty(RouletteManager.PlayedModifiersInRun);
            Assert.Equal(-40f, Physics.gravity.y);
            Assert.True(RouletteManager.CornerHudCanvasObj == null);
        }
    }

    [Fact]
    public void Job03_WavesDrawAllTwelveThenTwoCompatibleOnes()
    {
        EndlessGrid grid = Host.Arena();
        // With detours off, the waves below never leave the arena.
        Plugin.EnableLayerDetoursField.value = false;
        Assert.Contains("ВОЛНА 1: ОБЫЧНАЯ", Host.Output(grid.NextWave));
        Assert.Empty(RouletteManager.ActiveModifiers);
        Assert.StartsWith("ВОЛНА 1: ОБЫЧНАЯ", Host.Hud);

        // Waves 2 to 13 each draw one modifier, and all twelve differ, so none repeats before
        // every one has been played.
        var drawn = Enumerable.Range(0, 12).Select(i => { grid.NextWave(); return RouletteManager.ActiveModifiers.Single(); }).ToList();
        Assert.Equal(12, drawn.Distinct().Count());

        // From then on every wave draws two different modifiers, never one of the pairs checked
        // below, and the HUD starts with the coloured tag.
        for (int i = 0; i < 40; i++)
        {
            grid.NextWave();
            var mods = RouletteManager.ActiveModifiers;
            Assert.Equal(2, mods.Distinct().Count());
            Assert.False(mods.Contains(WaveModifier.FloorIsLava) && mods.Contains(WaveModifier.ArenaDecay));
            Assert.False(mods.Contains(WaveModifier.GlassCannon) && mods.Contains(WaveModifier.Bloodlust));
            Assert.StartsWith("<color=#FF5555>[УСЛОЖНЁННЫЙ РЕЖИМ]</color> ВОЛНА", Host.Hud);
        }

        // Reloading the arena starts a new run: wave 1 with no modifier.
        SceneHelper.LoadScene("Endless", false);
        MonoSingleton<EndlessGrid>.Instance.NextWave();
        Assert.Equal(1, RouletteManager.WavesPlayedInRun);
        Assert.Empty(RouletteManager.ActiveModifiers);
    }

    [Fact]
    public void Job04_HudShowsAfterTheFirstWaveRefreshesAndHidesOnDeath()
    {
        Host.Arena();
        Host.Frames(0.1f);
        // There is no HUD before the first wave.
        Assert.Null(Host.Hud);

        EndlessGrid grid = Host.WaveWith(WaveModifier.PriorityTarget);
        grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        Host.Frames(0.1f);
        Assert.Contains("ЦЕЛЬ [FILTH]: 15 СЕК", Host.Hud);
        Host.Frames(2f);
        // The HUD is refreshed only every 0.25 s, so about 2.1 s into the 15 it may still show 14
        // or already show 13.
        Assert.Matches(@"ЦЕЛЬ \[FILTH\]: 1[34] СЕК", Host.Hud);

        // 200 damage kills from 100 health, and the HUD is then hidden.
        Host.Player.GetHurt(200, false, 1f, false, false, 0f, false);
        Host.Frames(0.1f);
        Assert.Null(Host.Hud);
    }

    [Fact]
    public void Job05_ZeroGravityFloatsSmallEnemiesAndChangesMovement()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.ZeroGravity);
        NewMovement player = Host.Player;
        Assert.Equal(0f, Physics.gravity.y);
        // Entering the wave sets gravity to zero and sends the player up at 14 or more.
        Assert.True(player.rb.velocity.y >= 14f);

        Rigidbody filth = grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f)).GetComponent<Rigidbody>();
        Rigidbody cerberus = grid.SpawnEnemy(EnemyType.Cerberus, new Vector3(20f, 1f, 10f)).GetComponent<Rigidbody>();
        // One frame sets the small Filth floating, while the heavy Cerberus stays kinematic and
        // keeps its gravity.
        Host.Frames(0.1f);
        Assert.False(filth.useGravity || filth.isKinematic);
        Assert.True(filth.velocity.y > 0f);
        Assert.True(cerberus.isKinematic && cerberus.useGravity);

        player.StartSlide();
        Assert.False(player.sliding);
        player.transform.position = new Vector3(0f, 0f, 0f);
        // The hook thrown from the origin launches nothing and pulls the player at 40 toward
        // (37.5, 0, 37.5): x and z are each 40·√0.5 ≈ 28.28.
        player.GetComponent<HookArm>().Throw();
        Assert.False(player.GetComponent<HookArm>().thrown);
        Assert.Equal(40f * System.MathF.Sqrt(0.5f), player.rb.velocity.x, 3);
        Assert.Equal(player.rb.velocity.x, player.rb.velocity.z, 3);

        // Reloading the arena restores gravity to -40.
        SceneHelper.LoadScene("Endless", false);
        Assert.Equal(-40f, Physics.gravity.y);
    }

    [Fact]
    public void Job06_LavaFloorHurtsAndLaunchesOncePerSecond()
    {
        Host.WaveWith(WaveModifier.FloorIsLava);
        NewMovement player = Host.Player;
        player.grounded = true;
        // The player is kept grounded: one 10-damage hit lands by 0.5 s, no other by 0.9 s, and
        // the second by 1.1 s, once the 1 s cooldown has run out.
        Host.Frames(0.5f);
        Assert.Equal(90, player.hp);
        Assert.True(player.rb.velocity.y >= 30f);
        Host.Frames(0.4f);
        Assert.Equal(90, player.hp);
        Host.Frames(0.2f);
        Assert.Equal(80, player.hp);
    }

    [Fact]
    public void Job07_PriorityTargetIsMarkedTimedAndPunishes()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.PriorityTarget);
        grid.SpawnEnemy(EnemyType.Idol, new Vector3(20f, 1f, 20f));
        Host.Frames(0.1f);
        // An Idol alone is not chosen, so the plug-in still waits for a target.
        Assert.True(RouletteManager.WaitingForPriorityTarget);

        EnemyIdentifier filth = grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        Host.Frames(0.5f);
        Assert.Same(filth, RouletteManager.PriorityEnemy);
        // The chosen Filth is tinted with green 0.2 and carries the beacon, which has one child
        // and has turned about y.
        Assert.Equal(0.2f, filth.GetComponent<MeshRenderer>().material.color.g);
        Transform marker = RouletteManager.PriorityBeacon.transform;
        Assert.Same(filth.transform, marker.parent);
        Assert.Equal(1, marker.childCount);
        Assert.True(marker.localEulerAngles.y > 0f);

        // 15 more seconds run the countdown out; since each tick's loss is hard damage, antiHp
        // equals the health lost.
        Host.Frames(15f);
        Assert.Contains("ВРЕМЯ ВЫШЛО", Host.Hud);
        NewMovement player = Host.Player;
        Assert.True(player.hp < 100);
        Assert.Equal(100 - player.hp, player.antiHp);

        // Killing the target changes the HUD line at a later refresh.
        Host.Hit(filth, 100f);
        Host.Frames(0.3f);
        Assert.Contains("ЦЕЛЬ УНИЧТОЖЕНА", Host.Hud);
    }

    [Fact]
    public void Job08_AirSuperiorityFavoursTheAirborne()
    {
        EnemyIdentifier enemy = Host.WaveWith(WaveModifier.AirSuperiority).SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        Host.Player.grounded = false;
        Host.Hit(enemy, 4f);
        // A Filth starts at 10: in the air 4 × 1.35 = 5.4 leaves 4.6, then on the ground 4 × 0.8 =
        // 3.2 leaves 1.4.
        Assert.Equal(10f - 4f * 1.35f, enemy.health, 4);
        Host.Player.grounded = true;
        Host.Hit(enemy, 4f);
        Assert.Equal(10f - 4f * 1.35f - 4f * 0.8f, enemy.health, 4);
    }

    [Fact]
    public void Job09_BloodlustHealsMoreDrainsAndBlocksHardDamage()
    {
        Host.WaveWith(WaveModifier.Bloodlust);
        NewMovement player = Host.Player;
        // 30 damage leaves 70 hp and no hard damage; healing 10 × 1.5 = 15 gives 85; three seconds
        // drain 6 each, 18 in all.
        player.GetHurt(30, false, 1f, false, false, 1f, false);
        Assert.Equal(0f, player.antiHp);
        player.GetHealth(10, false);
        Assert.Equal(85, player.hp);
        Host.Frames(3f);
        Assert.Equal(85 - 18, player.hp);
    }

    [Fact]
    public void Job10_SniperDuelScalesDamageByDistance()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.SniperDuel);
        EnemyIdentifier far = grid.SpawnEnemy(EnemyType.Filth, new Vector3(40f, 1f, 65f));
        EnemyIdentifier middle = grid.SpawnEnemy(EnemyType.Filth, new Vector3(40f, 1f, 55f));
        EnemyIdentifier near = grid.SpawnEnemy(EnemyType.Filth, new Vector3(40f, 1f, 45f));
        // Each hit has a base of 2 on 10 health: the far Filth takes 4, the middle one 2 and the
        // near one 1.
        foreach (EnemyIdentifier enemy in new[] { far, middle, near }) Host.Hit(enemy, 2f);
        Assert.Equal(6f, far.health, 4);
        Assert.Equal(8f, middle.health, 4);
        Assert.Equal(9f, near.health, 4);
    }

    [Fact]
    public void Job11_RicochetBouncesShotsThreeTimesThenExplodes()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.RicochetArena);
        GameObject rocket = new GameObject("Rocket");
        Rigidbody rb = rocket.AddComponent<Rigidbody>();
        rb.velocity = new Vector3(0f, -40f, 20f);
        Grenade grenade = rocket.AddComponent<Grenade>();
        Collision floor = new Collision(grid.cubes[3][3].gameObject, Vector3.up);
        // The y speed flips with each floor hit, -40 → 40 → -40 → 40, and each 0.2 s wait outlasts
        // the 0.1 s cooldown.
        for (int bounce = 1; bounce <= 3; bounce++)
        {
            grenade.OnCollisionEnter(floor);
            Assert.True(grenade != null);
            Assert.Equal(bounce % 2 == 1 ? 40f : -40f, rb.velocity.y);
            Host.Frames(0.2f);
        }
        // A fourth hit goes past the three bounces, and the grenade is destroyed.
        grenade.OnCollisionEnter(floor);
        Assert.True(grenade == null);

        GameObject shot = new GameObject("Shot");
        shot.AddComponent<Rigidbody>();
        Projectile projectile = shot.AddComponent<Projectile>();
        // Projectiles bounce the same way, but a hit on an enemy always runs the original
        // collision, which destroys the shot.
        projectile.OnCollisionEnter(floor);
        Assert.True(projectile != null);
        Host.Frames(0.2f);
        EnemyIdentifier enemy = grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        projectile.OnCollisionEnter(new Collision(enemy.gameObject, Vector3.up));
        Assert.True(projectile == null);
    }

    [Fact]
    public void Job12_ParryHuntCutsDamageAndParriesSendShockwaves()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.ParryHunt);
        EnemyIdentifier near = grid.SpawnEnemy(EnemyType.Filth, new Vector3(40f, 1f, 50f));
        EnemyIdentifier far = grid.SpawnEnemy(EnemyType.Filth, new Vector3(40f, 1f, 60f));
        Host.Hit(near, 5f);
        // 5 × 0.6 = 3 leaves 7.
        Assert.Equal(7f, near.health, 4);

        Punch punch = Host.Player.GetComponent<Punch>();
        // Only the first of two quick parries sends a shockwave: 2 uncut damage to the near Filth,
        // while the far one, beyond 15 units, keeps 10.
        punch.Parry();
        punch.Parry();
        Assert.Equal(5f, near.health, 4);
        Assert.Equal(10f, far.health);
        // After the 1 s cooldown, another parry deals 2 more.
        Host.Frames(1.1f);
        punch.Parry();
        Assert.Equal(3f, near.health, 4);
    }

    [Fact]
    public void Job13_BlackHoleChasesFromAboveTheCentreUntilTheWaveClears()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.BlackHole);
        GameObject hole = RouletteManager.ActiveBlackHole;
        Assert.Equal(new Vector3(37.5f, 22f, 37.5f), hole.transform.position);
        Assert.Equal(20f, hole.GetComponent<BlackHoleProjectile>().speed);
        Vector3 player = Host.Player.transform.position;
        float before = Vector3.Distance(hole.transform.position, player);
        Host.Frames(0.5f);
        // Moving at 20 units per second straight at the player, the hole closes the distance by 10
        // in half a second.
        Assert.Equal(before - 10f, Vector3.Distance(hole.transform.position, player), 3);

        SceneHelper.LoadScene("Endless", false);
        // The arena reload destroys the hole and clears its reference.
        Assert.True(hole == null && RouletteManager.ActiveBlackHole == null);
    }

    [Fact]
    public void Job14_GlassCannonDoublesDamageBothWays()
    {
        EnemyIdentifier enemy = Host.WaveWith(WaveModifier.GlassCannon).SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        Host.Hit(enemy, 2f);
        // 2 × 2 = 4 off 10 leaves 6; 10 damage doubled leaves 80 of 100, with no hard damage.
        Assert.Equal(6f, enemy.health);
        Host.Player.GetHurt(10, false, 1f, false, false, 1f, false);
        Assert.Equal(80, Host.Player.hp);
        Assert.Equal(0f, Host.Player.antiHp);
    }

    [Fact]
    public void Job15_ArenaDecaysAsEnemiesDieAndKillsOnCollapsedTiles()
    {
        EndlessGrid grid = Host.WaveWith(WaveModifier.ArenaDecay);
        NewMovement player = Host.Player;
        player.transform.position = new Vector3(0f, 1f, 0f);
        var enemies = Enumerable.Range(0, 4).Select(i => grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f))).ToList();
        Host.Frames(0.4f);
        Host.Hit(enemies[0], 100f);
        Host.Hit(enemies[1], 100f);
        Host.Frames(0.4f);
        // Two kills out of four enemies collapse 115 tiles, and the player at (0, 1, 0) survives.
        Assert.Equal(115, RouletteManager.CollapsedBlocksCount);
        Assert.False(grid.cubes[7][7].transform.GetChild(0).gameObject.activeSelf);
        Assert.False(player.dead);

        grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        Host.Frames(0.4f);
        // Spawning more enemies collapses nothing further.
        Assert.Equal(115, RouletteManager.CollapsedBlocksCount);

        player.transform.position = new Vector3(35f, 10f, 35f);
        Host.Frames(0.1f);
        Assert.False(player.dead);
        player.transform.position = new Vector3(35f, 1f, 35f);
        Host.Frames(0.1f);
        // Over a collapsed spot at x and z 35, height 10 is safe but height 1 kills.
        Assert.True(player.dead);
        grid.NextWave();
        // The next wave restores the collapsed tiles.
        Assert.True(grid.cubes[7][7].transform.GetChild(0).gameObject.activeSelf);
    }

    [Fact]
    public void Job16_WeaponEmbargoBlocksOneSlotAndBoostsTheRest()
    {
        // The player holds slot 1 until a wave blocks it.
        EndlessGrid grid;
        int tries = 0;
        // The blocked slot is drawn at random, so the wave is retried, up to 40 times, until slot
        // 1 is the one blocked.
        do grid = Host.WaveWith(WaveModifier.WeaponEmbargo); while (RouletteManager.BlockedWeaponSlot != 1 && ++tries < 40);
        GunControl guns = MonoSingleton<GunControl>.Instance;
        Assert.Equal(1, RouletteManager.BlockedWeaponSlot);
        // The player was moved off the blocked slot to slot 2; switching back to 1 is refused,
        // while 3 is allowed.
        Assert.Equal(2, guns.currentSlotIndex);
        guns.SwitchWeapon(1, null, false, false, false);
        Assert.Equal(2, guns.currentSlotIndex);
        guns.SwitchWeapon(3, null, false, false, false);
        Assert.Equal(3, guns.currentSlotIndex);

        EnemyIdentifier enemy = grid.SpawnEnemy(EnemyType.Filth, new Vector3(10f, 1f, 10f));
        Host.Hit(enemy, 4f);
        // 4 × 1.25 = 5 leaves 5 of 10.
        Assert.Equal(5f, enemy.health);
    }

    [Fact]
    public void Job17_FifthWaveDetoursThroughALevelAndBack()
    {
        EndlessGrid grid = Host.Arena();
        Plugin.EnableLayerDetoursField.value = true;
        for (int i = 0; i < 5; i++) grid.NextWave();
        // The fifth wave loads a layer 0 level instead of playing in the arena.
        Assert.StartsWith("Level 0-", SceneManager.GetActiveScene().name);
        Assert.StartsWith("ВОЛНА 5: СЛОЙ 0 (LEVEL 0-", Host.Hud);

        // Finishing the level goes back to the arena, where the next wave resumes at 6.
        UnityEngine.Object.FindObjectsOfType<FinalRank>().Single().LevelChange();
        Assert.Equal("Endless", SceneManager.GetActiveScene().name);
        Assert.StartsWith("ВОЗВРАТ В КИБЕРГРИНД: ВОЛНА 6", Host.Hud);
        grid = MonoSingleton<EndlessGrid>.Instance;
        grid.NextWave();
        Assert.Equal(6, grid.currentWave);
        Assert.Equal(6, RouletteManager.WavesPlayedInRun);
        // Four modifiers have been played, one each in waves 2, 3, 4 and 6; wave 1 had none, and
        // wave 5 was the detour.
        Assert.Equal(4, RouletteManager.PlayedModifiersInRun.Count);

        Plugin.EnableLayerDetoursField.value = false;
        // With detours off, waves 7 to 10 all stay in the arena.
        for (int i = 0; i < 4; i++) grid.NextWave();
        Assert.Equal(10, grid.currentWave);
        Assert.Equal("Endless", SceneManager.GetActiveScene().name);
    }
}
