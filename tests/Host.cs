// Does the host's part for the tests: the plug-in loaded as BepInEx loads it, scenes loaded
// through the game's SceneHelper, frames run. The plug-in's state is static, so tests run one at
// a time.
using System;
using System.IO;
using System.Linq;
using CyberGrindRoulette;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static void Start()
    {
        if (Plugin.Instance == null)
        {
            GameObject manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            manager.AddComponent<Plugin>();
        }
        SceneHelper.LoadScene("Main Menu", false);
    }

    public static EndlessGrid Arena()
    {
        Start();
        SceneHelper.LoadScene("Endless", false);
        return MonoSingleton<EndlessGrid>.Instance;
    }

    public static NewMovement Player => MonoSingleton<NewMovement>.Instance;

    // A fresh run in the arena, played with detours off until a wave draws the modifier.
    public static EndlessGrid WaveWith(WaveModifier mod)
    {
        EndlessGrid grid = Arena();
        Plugin.EnableLayerDetoursField.value = false;
        for (int i = 0; i < 13 && !RouletteManager.HasModifier(mod); i++) grid.NextWave();
        Assert.True(RouletteManager.HasModifier(mod));
        return grid;
    }

    public static void Frames(float seconds)
    {
        for (int i = 0; i < Math.Round(seconds * 60f); i++) PlayerLoop.RunFrame(1f / 60f);
    }

    // The corner HUD's text while it shows, else null.
    public static string Hud => UnityEngine.Object.FindObjectsOfType<Text>().FirstOrDefault()?.text;

    public static string Output(Action action)
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetOut(output);
        try { action(); } finally { Console.SetOut(console); }
        return output.ToString();
    }

    public static void Hit(EnemyIdentifier enemy, float damage)
    {
        enemy.DeliverDamage(enemy.gameObject, Vector3.zero, enemy.transform.position, damage, false);
    }
}
