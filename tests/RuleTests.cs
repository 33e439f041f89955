// The rules that the jobs rest on, where a job's own test doesn't reach them.
using CyberGrindRoulette;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>
/// Checks wave-advance rules on a hosted arena: which level a detour loads, what happens when a
/// detour returns, and the priority-target timer. Each test drives NextWave or one frame, then
/// reads the active scene and RouletteManager's static state.
/// </summary>
public class RuleTests
{
    [Fact]
    public void DetourLevelComesFromTheWavesLayerThenFromTheBossPool()
    {
        EndlessGrid grid = Host.Arena();
        Plugin.EnableLayerDetoursField.value = true;
        grid.currentWave = 19;
        // Advancing from wave 19 to 20 must detour to the layer's level and set its title.
        grid.NextWave();
        Assert.Equal("Level 3-1", SceneManager.GetActiveScene().name);
        Assert.Equal("СЛОЙ 3", RouletteManager.CurrentDetourStageTitle);

        grid = Host.Arena();
        // The detour setting stays on from above. Advancing to wave 50 picks from the boss pool,
        // so only membership is checked.
        grid.currentWave = 49;
        grid.NextWave();
        Assert.Contains(SceneManager.GetActiveScene().name, "Level 0-5 Level 1-4 Level 3-2 Level 4-4 Level 5-4 Level 6-2 Level 8-4 Level P-1 Level P-2");
        Assert.Equal("ИСПЫТАНИЕ БОССОВ", RouletteManager.CurrentDetourStageTitle);
    }

    [Fact]
    public void ADetourIsRestoredOnceAndItsWaveNeverDetoursAgain()
    {
        EndlessGrid grid = Host.Arena();
        Plugin.EnableLayerDetoursField.value = true;
        // Five advances lead into a detour, and LevelChange on its rank screen returns to the
        // arena.
        for (int i = 0; i < 5; i++) grid.NextWave();
        Object.FindObjectsOfType<FinalRank>()[0].LevelChange();
        grid = MonoSingleton<EndlessGrid>.Instance;
        grid.NextWave();
        grid.NextWave();
        Assert.Equal(7, grid.currentWave);
        Assert.Equal(7, RouletteManager.WavesPlayedInRun);

        // Rewinding to 4 and advancing replays wave 5, which must now stay in Endless.
        grid.currentWave = 4;
        grid.NextWave();
        Assert.Equal("Endless", SceneManager.GetActiveScene().name);
        Assert.Equal(5, grid.currentWave);
    }

    [Fact]
    public void AHeavyPriorityTargetGetsThirtySeconds()
    {
        Host.WaveWith(WaveModifier.PriorityTarget).SpawnEnemy(EnemyType.Cerberus, new Vector3(10f, 1f, 10f));
        // One frame lets the spawned Cerberus's timer be set.
        PlayerLoop.RunFrame(1f / 60f);
        Assert.Equal(30f, RouletteManager.PriorityTimer);
    }
}
