/*
 * Holds the whole state of a per-wave modifier roulette for the endless arena in static fields,
 * and drives it through static methods. OnWaveStarted clears the previous wave and draws one
 * modifier, or two once every modifier has been played, from a shuffled deck that avoids blocked
 * pairs. It applies each modifier and writes the result to a top-right overlay HUD and to the
 * game's HUD message. When the coming wave is a multiple of five, TryTriggerLayerDetour can back
 * up run progress and the deck and load a story level instead. ReturnFromLayerDetour reloads the
 * arena, and RestoreSavedRunProgressOnArenaStart copies the backup back once. Helpers such as
 * UpdateArenaDecay, TryPickPriorityTarget and SyncCornerHudVisibility read and update the shared
 * fields, and ResetWaveEffectsOnly undoes gravity, spawned objects and hidden arena tiles.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyberGrindRoulette
{
    public static class RouletteManager
    {
        /// <summary>
        /// Modifiers are drawn as the values 1 through this count cast to WaveModifier. This is
        /// also the number of distinct played modifiers that switches on hard mode.
        /// </summary>
        public const int TotalModifiersCount = 12;

        /// <summary>
        /// Detours count as enabled when the config field is null, so a missing option leaves them
        /// on; otherwise the field's value decides.
        /// </summary>
        public static bool AreLayerDetoursEnabled()
        {
            return Plugin.EnableLayerDetoursField == null || Plugin.EnableLayerDetoursField.value;
        }

        // --- Vanilla Gravity Constants ---
        public static readonly Vector3 VanillaGravity = new Vector3(0f, -40f, 0f);

        // --- Run Hard-Mode Progression ---
        public static int WavesPlayedInRun = 0;
        /// <summary>
        /// Turned on in OnWaveStarted once PlayedModifiersInRun holds TotalModifiersCount entries,
        /// and from then each wave draws two modifiers instead of one. Only ResetAll(true) or
        /// restoring a detour backup sets it back.
        /// </summary>
        public static bool HardModeActive = false;
        /// <summary>
        /// A set, so a modifier drawn again does not raise the count toward hard mode.
        /// </summary>
        public static readonly HashSet<WaveModifier> PlayedModifiersInRun = new HashSet<WaveModifier>();
        /// <summary>
        /// Modifiers in force for the current wave. HasModifier reads it and ResetWaveEffectsOnly
        /// empties it.
        /// </summary>
        public static readonly List<WaveModifier> ActiveModifiers = new List<WaveModifier>();

        // --- Modifier Deck (sequential coverage before repetition, special synergy rerolls) ---
        private static readonly List<WaveModifier> ModifierDeck = new List<WaveModifier>();

        // --- Layer Detours (Story Trials Integration) ---
        public static bool IsInLayerDetour = false;
        /// <summary>
        /// Wave number the detour stands in for. It is copied to LastDetourCompletedForWave on
        /// return so the same wave does not trigger again.
        /// </summary>
        public static int DetourReplacingWave = 0;
        /// <summary>
        /// Set to the replaced wave plus one. RestoreSavedRunProgressOnArenaStart only acts while
        /// it is above zero and then zeroes it, so the backup is applied once.
        /// </summary>
        public static int PendingStartWave = 0;

        // Progress shadow saved when detouring (to restore upon return)
        public static int SavedWavesPlayedInRun = 0;
        /// <summary>
        /// Together with the other Saved fields, a copy of run progress and the deck taken by
        /// TryTriggerLayerDetour and copied back by RestoreSavedRunProgressOnArenaStart.
        /// </summary>
        public static bool SavedHardModeActive = false;
        public static readonly HashSet<WaveModifier> SavedPlayedModifiers = new HashSet<WaveModifier>();
        public static readonly List<WaveModifier> SavedModifierDeck = new List<WaveModifier>();

        /// <summary>
        /// Stage title, the scene name passed to SceneHelper.LoadScene, and its upper-case display
        /// form, all for the current detour.
        /// </summary>
        public static string CurrentDetourStageTitle = "";
        public static string CurrentDetourLevelScene = "";
        public static string CurrentDetourLevelDisplay = "";

        /// <summary>
        /// Zero means no detour has been completed in this run; ResetAll(true) sets it back.
        /// </summary>
        public static int LastDetourCompletedForWave = 0;

        /// <summary>
        /// Indexed by layer: wave 5 uses row 0, wave 10 row 1, up to wave 45 for row 8. Later
        /// multiples of five fall through to EndgameBossPool.
        /// </summary>
        private static readonly string[][] StandardLayerLevels = new string[][]
        {
            new string[] { "Level 0-1", "Level 0-2", "Level 0-3", "Level 0-4" },
            new string[] { "Level 1-1", "Level 1-2", "Level 1-3" },
            new string[] { "Level 2-1", "Level 2-2", "Level 2-3", "Level 2-4" },
            new string[] { "Level 3-1" },
            new string[] { "Level 4-1", "Level 4-2", "Level 4-3" },
            new string[] { "Level 5-1", "Level 5-2", "Level 5-3" },
            new string[] { "Level 6-1" },
            new string[] { "Level 7-1", "Level 7-2", "Level 7-3", "Level 7-4" },
            new string[] { "Level 8-1", "Level 8-2", "Level 8-3" }
        };

        /// <summary>
        /// One entry is picked at random, with repeats allowed, for every detour wave past the last
        /// row of StandardLayerLevels.
        /// </summary>
        private static readonly string[] EndgameBossPool = new string[]
        {
            "Level 0-5", "Level 1-4", "Level 3-2", "Level 4-4", "Level 5-4", "Level 6-2", "Level 8-4", "Level P-1", "Level P-2"
        };

        // --- ZeroGravity Custom Physics Tracking ---
        public static bool PlayerInZeroG = false;
        /// <summary>
        /// Cleared together with FloatingRigidbodies by ResetWaveEffectsOnly at each wave reset.
        /// </summary>
        public static readonly HashSet<int> ProcessedEnemyIds = new HashSet<int>();
        public static readonly List<Rigidbody> FloatingRigidbodies = new List<Rigidbody>();

        // --- FloorIsLava Cooldown ---
        public static float LavaHitCooldown = 0f;

        // --- PriorityTarget State ---
        public static bool WaitingForPriorityTarget = false;
        /// <summary>
        /// PriorityEnemy is chosen by TryPickPriorityTarget. PriorityTimer holds the seconds left,
        /// 30 for heavy enemies and 15 otherwise, and UpdateCornerHudText shows it rounded up.
        /// </summary>
        public static EnemyIdentifier PriorityEnemy = null;
        public static GameObject PriorityBeacon = null;
        public static float PriorityTimer = 0f;
        public static float HardDamageTickTimer = 0f;

        // --- Bloodlust State ---
        public static float BloodDrainTimer = 0f;

        // --- RicochetArena State ---
        public static readonly Dictionary<int, int> RocketBounces = new Dictionary<int, int>();
        /// <summary>
        /// Keyed by int ids; both dictionaries are cleared at each wave reset.
        /// </summary>
        public static readonly Dictionary<int, float> RocketBounceCooldowns = new Dictionary<int, float>();

        // --- BlackHole State ---
        public static GameObject ActiveBlackHole = null;
        /// <summary>
        /// No reset clears this, so the prefab lookup in SpawnArenaBlackHole repeats only until it
        /// finds one.
        /// </summary>
        public static GameObject CachedBlackHolePrefab = null;

        // --- ParryHunt State ---
        public static float ShockwaveCooldown = 0f;
        public static bool IsShockwaveActive = false;

        // --- ArenaDecay State ---
        public static bool DecayInitialized = false;
        /// <summary>
        /// Set while the grid's combined static mesh is hidden and single cube renderers are on.
        /// RestoreArenaAfterDecay only undoes the renderer swap while it is true.
        /// </summary>
        public static bool StaticMeshHiddenForDecay = false;
        /// <summary>
        /// Sum of GetEnemyPowerWeight over living enemies when decay starts, never below 1, so the
        /// later division stays defined.
        /// </summary>
        public static float TotalWavePower = 0f;
        public static float DecayScanTimer = 0f;
        /// <summary>
        /// All 256 tile coordinates, sorted centre-first by InitArenaDecay. CollapsedBlocksCount is
        /// both the number of tiles collapsed and the index of the next tile to fall.
        /// </summary>
        public static readonly List<Vector2Int> DecayOrder = new List<Vector2Int>();
        public static int CollapsedBlocksCount = 0;
        public static readonly HashSet<int> CollapsedCubeIds = new HashSet<int>();
        public static readonly HashSet<Vector2Int> CollapsedCoords = new HashSet<Vector2Int>();
        /// <summary>
        /// Keyed by cube instance id, this holds each collapsed cube's y position from before the
        /// collapse. Only the first value per cube is kept.
        /// </summary>
        public static readonly Dictionary<int, float> SavedCubeHeights = new Dictionary<int, float>();
        /// <summary>
        /// Hidden cube children and the renderers switched on for decay are recorded here so
        /// RestoreArenaAfterDecay turns back exactly these.
        /// </summary>
        public static readonly List<GameObject> DisabledCubeTops = new List<GameObject>();
        public static readonly List<Renderer> EnabledCubeRenderers = new List<Renderer>();

        // --- WeaponEmbargo State ---
        public static int BlockedWeaponSlot = 0;
        /// <summary>
        /// Slot number 1 to 5 blocked for the wave, with 0 meaning none, plus its HUD name.
        /// </summary>
        public static string BlockedWeaponName = "";

        // --- CornerHUD State ---
        public static GameObject CornerHudCanvasObj = null;
        /// <summary>
        /// EnsureCornerHud rebuilds the canvas and its Text together when either is missing.
        /// </summary>
        public static Text CornerHudText = null;
        public static string CurrentHudHeader = "";
        public static string CurrentHudDescription = "";
        /// <summary>
        /// The requested visibility. SyncCornerHudVisibility combines it with the game state before
        /// showing the canvas.
        /// </summary>
        public static bool CornerHudShouldBeVisible = false;
        public static float HudRefreshTimer = 0f;

        // --- Heavy Enemy List for Marking ---
        private static readonly HashSet<EnemyType> HeavyEnemies = new HashSet<EnemyType>
        {
            EnemyType.Cerberus,
            EnemyType.MaliciousFace,
            EnemyType.Mindflayer,
            EnemyType.HideousMass,
            EnemyType.Swordsmachine,
            EnemyType.Power,
            EnemyType.Deathcatcher,
            EnemyType.Gutterman,
            EnemyType.Ferryman,
            EnemyType.Sisyphus,
            EnemyType.Guttertank,
            EnemyType.Centaur,
            EnemyType.Minotaur
        };

        /// <summary>
        /// A linear search is enough here, since the active list holds one or two entries per wave.
        /// </summary>
        public static bool HasModifier(WaveModifier mod)
        {
            return ActiveModifiers.Contains(mod);
        }

        /// <summary>
        /// Heavy enemies get the longer 30-second priority timer in TryPickPriorityTarget.
        /// </summary>
        public static bool IsHeavyEnemy(EnemyType type)
        {
            return HeavyEnemies.Contains(type);
        }

        /// <summary>
        /// Weights that turn living enemies into wave power for ArenaDecay. For example, three
        /// Filth and one Hideous Mass give 1.5*3 + 15 = 19.5. Types not listed weigh 4, and a null
        /// identifier weighs 1.
        /// </summary>
        public static float GetEnemyPowerWeight(EnemyIdentifier eid)
        {
            if (eid == null) return 1.0f;

            switch (eid.enemyType)
            {
                case EnemyType.Drone:
                case EnemyType.Filth:
                case EnemyType.Soldier:
                    return 1.5f;
                case EnemyType.Streetcleaner:
                case EnemyType.Schism:
                case EnemyType.Stray:
                case EnemyType.Turret:
                case EnemyType.Idol:
                case EnemyType.Puppet:
                    return 3.0f;
                case EnemyType.MaliciousFace:
                case EnemyType.Virtue:
                case EnemyType.Stalker:
                case EnemyType.Providence:
                    return 5.0f;
                case EnemyType.Cerberus:
                case EnemyType.Mindflayer:
                case EnemyType.Swordsmachine:
                case EnemyType.Gutterman:
                case EnemyType.Power:
                case EnemyType.Deathcatcher:
                case EnemyType.Centaur:
                case EnemyType.Geryon:
                    return 8.0f;
                case EnemyType.HideousMass:
                case EnemyType.Sisyphus:
                case EnemyType.Ferryman:
                case EnemyType.Guttertank:
                    return 15.0f;
                default:
                    return 4.0f;
            }
        }

        // --- Modifier Deck ---

        // Refills and shuffles deck when empty
        private static void RefillDeck()
        {
            // After a refill the deck holds every value from 1 to TotalModifiersCount exactly
            // once, and any cards left over are dropped.
            ModifierDeck.Clear();
            for (int i = 1; i <= TotalModifiersCount; i++)
            {
                ModifierDeck.Add((WaveModifier)i);
            }
            // Fisher-Yates shuffle
            for (int i = 0; i < ModifierDeck.Count; i++)
            {
                var temp = ModifierDeck[i];
                // Random.Range with int arguments excludes its maximum, so r runs from i to
                // Count-1 and each card can stay in place.
                int r = UnityEngine.Random.Range(i, ModifierDeck.Count);
                ModifierDeck[i] = ModifierDeck[r];
                ModifierDeck[r] = temp;
            }
        }

        // Logic preventing dead combinations or conflicting systems in the SAME wave
        private static bool AreModifiersIncompatible(WaveModifier a, WaveModifier b)
        {
            // Block Lava + Arena Decay (Floor shatters before player can jump off, killing him instantly)
            if ((a == WaveModifier.FloorIsLava && b == WaveModifier.ArenaDecay) ||
                (a == WaveModifier.ArenaDecay && b == WaveModifier.FloorIsLava))
            {
                return true;
            }

            // Block Glass Cannon + Bloodlust
            if ((a == WaveModifier.GlassCannon && b == WaveModifier.Bloodlust) ||
                (a == WaveModifier.Bloodlust && b == WaveModifier.GlassCannon))
            {
                return true;
            }

            // All other pairs are allowed, including a modifier paired with itself; the exclude
            // check in DrawNextFromDeck keeps duplicates out.
            return false;
        }

        // Draws next compatible modifier from deck, registering it as played/active
        private static WaveModifier DrawNextFromDeck(HashSet<WaveModifier> exclude)
        {
            // A fresh run or a deck emptied by earlier waves is refilled before drawing, so the
            // first pass always has cards.
            if (ModifierDeck.Count == 0)
            {
                RefillDeck();
            }

            // First pass: try to draw a valid, unplayed, synergy-safe modifier
            for (int i = 0; i < ModifierDeck.Count; i++)
            {
                var cand = ModifierDeck[i];
                // The exclude set holds modifiers already chosen this wave. A card is skipped if
                // it is one of them or forms a blocked pair with any of them, and with an empty
                // set the first card is taken.
                if (exclude.Contains(cand)) continue;

                bool conflictsWithExcluded = false;
                foreach (var ex in exclude)
                {
                    if (AreModifiersIncompatible(cand, ex))
                    {
                        conflictsWithExcluded = true;
                        break;
                    }
                }

                if (!conflictsWithExcluded)
                {
                    // Only the drawn card is removed, so skipped cards stay in the deck for later
                    // waves.
                    ModifierDeck.RemoveAt(i);
                    return cand;
                }
            }

            // Second pass: deck depleted! Refill, shuffle, and search again to avoid conflicting combination
            RefillDeck();
            // The refill threw away any cards left from the first pass, so this pass scans a full
            // shuffled deck.
            for (int i = 0; i < ModifierDeck.Count; i++)
            {
                var cand = ModifierDeck[i];
                if (exclude.Contains(cand)) continue;

                bool conflictsWithExcluded = false;
                foreach (var ex in exclude)
                {
                    if (AreModifiersIncompatible(cand, ex))
                    {
                        conflictsWithExcluded = true;
                        break;
                    }
                }

                if (!conflictsWithExcluded)
                {
                    ModifierDeck.RemoveAt(i);
                    return cand;
                }
            }

            // Fallback: just return top card if everything conflicts (should rarely happen)
            var final = ModifierDeck[0];
            ModifierDeck.RemoveAt(0);
            return final;
        }

        // --- Corner HUD Methods ---
        public static void DestroyCornerHud()
        {
            // Clears the requested text and visibility as well as the objects, so a later
            // SyncCornerHudVisibility keeps the HUD hidden until SetCornerHud asks again.
            CornerHudShouldBeVisible = false;
            CurrentHudHeader = "";
            CurrentHudDescription = "";
            if (CornerHudCanvasObj != null)
            {
                UnityEngine.Object.Destroy(CornerHudCanvasObj);
                CornerHudCanvasObj = null;
            }
            CornerHudText = null;
        }

        public static void EnsureCornerHud()
        {
            // Nothing to do when both pieces exist. If only the canvas survives, it is destroyed
            // and everything is rebuilt, so the Text reference always belongs to the current
            // canvas.
            if (CornerHudCanvasObj != null && CornerHudText != null)
                return;

            if (CornerHudCanvasObj != null)
            {
                UnityEngine.Object.Destroy(CornerHudCanvasObj);
                CornerHudCanvasObj = null;
                CornerHudText = null;
            }

            CornerHudCanvasObj = new GameObject("CyberGrindRouletteCornerHUD");
            Canvas canvas = CornerHudCanvasObj.AddComponent<Canvas>();
            // A screen-space overlay with sorting order 100 draws over overlay canvases that have
            // a lower order.
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;

            CanvasScaler scaler = CornerHudCanvasObj.AddComponent<CanvasScaler>();
            // Layout values below are in units of a 1920x1080 reference screen and scale with the
            // real resolution.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);

            GameObject panelObj = new GameObject("RoulettePanel");
            panelObj.transform.SetParent(CornerHudCanvasObj.transform, false);
            Image panelImg = panelObj.AddComponent<Image>();
            panelImg.color = new Color(0.05f, 0.05f, 0.08f, 0.68f); // Semi-transparent dark glass background

            RectTransform rt = panelObj.GetComponent<RectTransform>();
            // Anchor and pivot at the top-right corner place the 560x130 panel 24 units in from
            // the right and top edges.
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-24f, -24f);
            rt.sizeDelta = new Vector2(560f, 130f);

            GameObject textObj = new GameObject("RouletteText");
            textObj.transform.SetParent(panelObj.transform, false);
            CornerHudText = textObj.AddComponent<Text>();

            // The Text keeps its default font if the built-in Arial resource is not found.
            Font font = Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font != null)
            {
                CornerHudText.font = font;
            }
            CornerHudText.fontSize = 19;
            CornerHudText.fontStyle = FontStyle.Bold;
            CornerHudText.alignment = TextAnchor.MiddleRight;
            CornerHudText.color = new Color(1f, 0.88f, 0.25f, 1f); // Yellow
            // Rich text must stay on, since UpdateCornerHudText builds the content with size and
            // color tags.
            CornerHudText.supportRichText = true;

            Shadow txtShadow = textObj.AddComponent<Shadow>();
            txtShadow.effectColor = new Color(0f, 0f, 0f, 0.95f);
            txtShadow.effectDistance = new Vector2(2f, -2f);

            RectTransform txtRt = textObj.GetComponent<RectTransform>();
            txtRt.anchorMin = Vector2.zero;
            txtRt.anchorMax = Vector2.one;
            // The text fills the panel minus 14 units on the left and right and 8 on the top and
            // bottom.
            txtRt.offsetMin = new Vector2(14f, 8f);
            txtRt.offsetMax = new Vector2(-14f, -8f);
        }

        public static void SetCornerHud(string header, string desc, bool visible)
        {
            // Header, description and visibility are stored even when hiding, so
            // SyncCornerHudVisibility and UpdateCornerHudText always use the latest request.
            CurrentHudHeader = header;
            CurrentHudDescription = desc;
            CornerHudShouldBeVisible = visible;

            if (!visible)
            {
                // Hiding only deactivates the canvas, so the objects are kept for reuse.
                if (CornerHudCanvasObj != null) CornerHudCanvasObj.SetActive(false);
                return;
            }

            EnsureCornerHud();
            if (CornerHudCanvasObj != null) CornerHudCanvasObj.SetActive(true);
            UpdateCornerHudText();
        }

        public static void SyncCornerHudVisibility(EndlessGrid grid)
        {
            NewMovement player = MonoSingleton<NewMovement>.Instance;
            // The arena counts only when the grid object is active and at least one wave has
            // started this run. A detour shows the HUD without a grid.
            bool inEndless = grid != null && grid.gameObject.activeInHierarchy && WavesPlayedInRun > 0;
            bool shouldBeVisible = (inEndless || IsInLayerDetour) && player != null && !player.dead && CornerHudShouldBeVisible;

            if (!shouldBeVisible)
            {
                if (CornerHudCanvasObj != null && CornerHudCanvasObj.activeSelf)
                {
                    CornerHudCanvasObj.SetActive(false);
                }
            }
            else
            {
                if (CornerHudCanvasObj == null || CornerHudText == null)
                {
                    EnsureCornerHud();
                }

                // The text is rewritten only on the switch from hidden to shown. While the HUD is
                // already visible, refreshing is left to calls of UpdateCornerHudText.
                if (CornerHudCanvasObj != null && !CornerHudCanvasObj.activeSelf)
                {
                    CornerHudCanvasObj.SetActive(true);
                    UpdateCornerHudText();
                }
            }
        }

        public static void UpdateCornerHudText()
        {
            // Returns without change while hidden or before the HUD objects exist.
            if (!CornerHudShouldBeVisible || CornerHudText == null || CornerHudCanvasObj == null)
                return;

            string timerSuffix = "";
            // The priority line is skipped during a detour.
            if (!IsInLayerDetour && HasModifier(WaveModifier.PriorityTarget))
            {
                if (WaitingForPriorityTarget)
                {
                    timerSuffix = "\n<color=#FF4444>ПОИСК ЦЕЛИ...</color>";
                }
                else if (PriorityEnemy != null && !PriorityEnemy.dead)
                {
                    // Seconds round up and never go below zero: 14.2 left shows 15, and any time
                    // at or under zero switches to the time-out line.
                    int displaySec = Mathf.CeilToInt(Mathf.Max(0f, PriorityTimer));
                    string tgtName = PriorityEnemy.enemyType.ToString().ToUpper();
                    if (displaySec > 0)
                    {
                        timerSuffix = $"\n<color=#FF4444>ЦЕЛЬ [{tgtName}]: {displaySec} СЕК</color>";
                    }
                    else
                    {
                        timerSuffix = "\n<color=#FF2222>ВРЕМЯ ВЫШЛО! ИДЁТ ЖЁСТКИЙ УРОН</color>";
                    }
                }
                else if (!WaitingForPriorityTarget && (PriorityEnemy == null || PriorityEnemy.dead))
                {
                    // Reached once a target was picked and it is dead or destroyed, since a
                    // destroyed Unity object compares equal to null.
                    timerSuffix = "\n<color=#55FF55>ЦЕЛЬ УНИЧТОЖЕНА</color>";
                }
            }

            // The header comes first, then the description in smaller light grey text, then the
            // optional priority line. Descriptions from two modifiers arrive already joined by
            // line breaks.
            CornerHudText.text = $"{CurrentHudHeader}\n<size=15><color=#E0E0E0>{CurrentHudDescription}</color></size>{timerSuffix}";
        }

        // --- ArenaDecay Core Methods ---
        public static void SwitchGridToIndividualRenderers(EndlessGrid grid)
        {
            // Runs once per decay: the flag stops later calls from hiding the mesh again or
            // recording renderers twice.
            if (StaticMeshHiddenForDecay || grid == null) return;
            StaticMeshHiddenForDecay = true;
            EnabledCubeRenderers.Clear();

            // The combined mesh is read by name from a private field through Harmony's Traverse.
            // If it is not found, only the cube renderers are switched.
            GameObject combinedObj = Traverse.Create(grid).Field("combinedGridStaticObject").GetValue<GameObject>();
            if (combinedObj != null)
            {
                combinedObj.SetActive(false);
            }

            if (grid.cubes != null)
            {
                // The loops assume the cubes array is 16 by 16, the same size the decay order is
                // built for.
                for (int x = 0; x < 16; x++)
                {
                    if (grid.cubes[x] == null) continue;
                    for (int z = 0; z < 16; z++)
                    {
                        EndlessCube cb = grid.cubes[x][z];
                        if (cb != null)
                        {
                            MeshRenderer mr = cb.GetComponent<MeshRenderer>();
                            // Only renderers that were off are turned on and recorded, so the
                            // restore turns off just those and leaves visible ones alone.
                            if (mr != null && !mr.enabled)
                            {
                                mr.enabled = true;
                                EnabledCubeRenderers.Add(mr);
                            }
                        }
                    }
                }
            }
        }

        public static void RestoreArenaAfterDecay()
        {
            // Hidden cube children are switched back on first, and destroyed ones are skipped.
            for (int i = 0; i < DisabledCubeTops.Count; i++)
            {
                if (DisabledCubeTops[i] != null) DisabledCubeTops[i].SetActive(true);
            }
            DisabledCubeTops.Clear();

            EndlessGrid grid = MonoSingleton<EndlessGrid>.Instance;
            // Heights are put back only for cubes whose instance id was saved, and x and z are
            // kept.
            if (grid != null && grid.cubes != null && SavedCubeHeights.Count > 0)
            {
                for (int x = 0; x < 16; x++)
                {
                    if (grid.cubes[x] == null) continue;
                    for (int z = 0; z < 16; z++)
                    {
                        EndlessCube cube = grid.cubes[x][z];
                        if (cube != null)
                        {
                            int id = cube.GetInstanceID();
                            if (SavedCubeHeights.TryGetValue(id, out float savedY))
                            {
                                Vector3 pos = cube.transform.position;
                                cube.transform.position = new Vector3(pos.x, savedY, pos.z);
                            }
                        }
                    }
                }
            }
            SavedCubeHeights.Clear();

            // The renderer swap is undone only if SwitchGridToIndividualRenderers ran: the
            // renderers it enabled are turned off and the combined mesh is shown again.
            if (StaticMeshHiddenForDecay)
            {
                for (int i = 0; i < EnabledCubeRenderers.Count; i++)
                {
                    if (EnabledCubeRenderers[i] != null) EnabledCubeRenderers[i].enabled = false;
                }
                EnabledCubeRenderers.Clear();

                if (grid != null)
                {
                    GameObject combinedObj = Traverse.Create(grid).Field("combinedGridStaticObject").GetValue<GameObject>();
                    if (combinedObj != null)
                    {
                        combinedObj.SetActive(true);
                    }
                }
                StaticMeshHiddenForDecay = false;
            }
        }

        public static void ResetWaveEffectsOnly()
        {
            // Gravity is restored only when ZeroGravity set it; otherwise Physics.gravity is left
            // as it is.
            if (PlayerInZeroG)
            {
                Physics.gravity = VanillaGravity;
            }
            PlayerInZeroG = false;
            ProcessedEnemyIds.Clear();
            FloatingRigidbodies.Clear();
            LavaHitCooldown = 0f;

            // Objects spawned for the wave are destroyed here, but CachedBlackHolePrefab is kept.
            if (PriorityBeacon != null)
            {
                UnityEngine.Object.Destroy(PriorityBeacon);
                PriorityBeacon = null;
            }
            WaitingForPriorityTarget = false;
            PriorityEnemy = null;
            PriorityTimer = 0f;
            HardDamageTickTimer = 0f;

            BloodDrainTimer = 0f;
            RocketBounces.Clear();
            RocketBounceCooldowns.Clear();

            if (ActiveBlackHole != null)
            {
                UnityEngine.Object.Destroy(ActiveBlackHole);
                ActiveBlackHole = null;
            }
            ShockwaveCooldown = 0f;
            IsShockwaveActive = false;

            // Arena tiles are restored before the decay counters are cleared, because the restore
            // needs the saved heights and the recorded objects.
            RestoreArenaAfterDecay();
            DecayInitialized = false;
            TotalWavePower = 0f;
            DecayScanTimer = 0f;
            DecayOrder.Clear();
            CollapsedBlocksCount = 0;
            CollapsedCubeIds.Clear();
            CollapsedCoords.Clear();

            BlockedWeaponSlot = 0;
            BlockedWeaponName = "";
            // Cleared last. Run progress, the deck and the HUD are left to ResetAll or the caller.
            ActiveModifiers.Clear();
        }

        /// <summary>
        /// With false it ends only the current wave and hides the HUD, as OnWaveStarted does. With
        /// true it also forgets the run, the deck, and any detour state and backup.
        /// </summary>
        public static void ResetAll(bool resetRunProgress = false)
        {
            ResetWaveEffectsOnly();

            if (resetRunProgress)
            {
                WavesPlayedInRun = 0;
                HardModeActive = false;
                PlayedModifiersInRun.Clear();
                ModifierDeck.Clear();
                
                IsInLayerDetour = false;
                DetourReplacingWave = 0;
                PendingStartWave = 0;
                SavedWavesPlayedInRun = 0;
                SavedHardModeActive = false;
                SavedPlayedModifiers.Clear();
                SavedModifierDeck.Clear();
                CurrentDetourStageTitle = "";
                CurrentDetourLevelScene = "";
                CurrentDetourLevelDisplay = "";
                LastDetourCompletedForWave = 0;
            }

            // The HUD is hidden with empty text in both cases.
            SetCornerHud("", "", false);
        }

        // --- LAYER LEVEL DETOUR PROGRESSION ---
        public static bool TryTriggerLayerDetour(EndlessGrid grid)
        {
            // Returns false with no state changed unless detours are on, the arena grid exists, no
            // detour is running, and the coming wave is a multiple of five that has not just been
            // replaced.
            if (!AreLayerDetoursEnabled()) return false;
            if (grid == null || IsInLayerDetour) return false;

            int nextWave = grid.currentWave + 1;
            // For example, currentWave 9 gives nextWave 10, which qualifies, while currentWave 10
            // gives 11 and returns false.
            if (nextWave <= 0 || nextWave % 5 != 0) return false;

            // After returning from the detour that replaced this wave, this check stops the same
            // wave from triggering another detour.
            if (LastDetourCompletedForWave == nextWave)
            {
                return false;
            }

            // Wave 10 gives layerIdx 1, so one of the three Level 1 scenes is picked and the title
            // uses 1. Wave 50 gives 9, past the nine rows, so a boss level is picked instead.
            int layerIdx = (nextWave / 5) - 1;
            string selectedScene = "";
            string stageTitle = "";

            if (layerIdx < StandardLayerLevels.Length)
            {
                string[] options = StandardLayerLevels[layerIdx];
                // Random.Range with ints excludes the maximum, so every option in the row can be
                // picked.
                selectedScene = options[UnityEngine.Random.Range(0, options.Length)];
                stageTitle = $"СЛОЙ {layerIdx}";
            }
            else
            {
                selectedScene = EndgameBossPool[UnityEngine.Random.Range(0, EndgameBossPool.Length)];
                stageTitle = "ИСПЫТАНИЕ БОССОВ";
            }

            // The replaced wave and the wave to resume at are recorded before the scene change.
            DetourReplacingWave = nextWave;
            PendingStartWave = nextWave + 1;

            // Back up the run progress and the deck.
            SavedWavesPlayedInRun = WavesPlayedInRun + 1;
            // The wave count saved on the line above is one higher than WavesPlayedInRun, so the
            // detour counts as a played wave once the backup is restored.
            SavedHardModeActive = HardModeActive;
            SavedPlayedModifiers.Clear();
            // Copies are kept rather than references, because ResetAll and later draws change the
            // live set and deck.
            foreach (var m in PlayedModifiersInRun) SavedPlayedModifiers.Add(m);
            SavedModifierDeck.Clear();
            for (int i = 0; i < ModifierDeck.Count; i++) SavedModifierDeck.Add(ModifierDeck[i]);

            // Set the detour's attributes.
            CurrentDetourStageTitle = stageTitle;
            CurrentDetourLevelScene = selectedScene;
            CurrentDetourLevelDisplay = selectedScene.ToUpper();
            // The flag is set before the scene load, so SyncCornerHudVisibility can keep the HUD
            // visible without an arena grid.
            IsInLayerDetour = true;

            // Clear the wave's effects.
            ResetWaveEffectsOnly();

            // Load the detour level.
            SceneHelper.LoadScene(selectedScene, false);
            // True means a detour scene load was started.
            return true;
        }

        public static void ReturnFromLayerDetour()
        {
            // Does nothing outside a detour, so repeated calls load the arena only once.
            if (!IsInLayerDetour) return;

            // Marks the replaced wave as done. Run progress is not restored here but by
            // RestoreSavedRunProgressOnArenaStart, which checks PendingStartWave.
            LastDetourCompletedForWave = DetourReplacingWave;
            IsInLayerDetour = false;

            SceneHelper.LoadScene("Endless", false);
        }

        public static void RestoreSavedRunProgressOnArenaStart()
        {
            // A PendingStartWave of zero means no detour backup is waiting, and the live state is
            // left alone.
            if (PendingStartWave <= 0) return;

            WavesPlayedInRun = SavedWavesPlayedInRun;
            HardModeActive = SavedHardModeActive;

            PlayedModifiersInRun.Clear();
            foreach (var m in SavedPlayedModifiers) PlayedModifiersInRun.Add(m);

            ModifierDeck.Clear();
            for (int i = 0; i < SavedModifierDeck.Count; i++) ModifierDeck.Add(SavedModifierDeck[i]);

            // Zeroing it makes the restore run once per detour.
            PendingStartWave = 0;
        }

        // --- Weapon Embargo Core ---
        private static void SetupWeaponEmbargo()
        {
            // Only slots 1 to 5 are checked. Slot s maps to gc.slots[s - 1], and a slot counts if
            // it holds at least one weapon.
            GunControl gc = MonoSingleton<GunControl>.Instance;
            List<int> availableSlots = new List<int>();

            if (gc != null && gc.slots != null)
            {
                for (int s = 1; s <= 5; s++)
                {
                    if (gc.slots.Count >= s && gc.slots[s - 1] != null && gc.slots[s - 1].Count > 0)
                    {
                        availableSlots.Add(s);
                    }
                }
            }

            // When no usable slot is found, for example when GunControl is missing, a random slot
            // from 1 to 5 is blocked, since the int Range excludes 6.
            if (availableSlots.Count == 0)
            {
                availableSlots.Add(UnityEngine.Random.Range(1, 6));
            }

            BlockedWeaponSlot = availableSlots[UnityEngine.Random.Range(0, availableSlots.Count)];

            switch (BlockedWeaponSlot)
            {
                case 1: BlockedWeaponName = "РЕВОЛЬВЕР"; break;
                case 2: BlockedWeaponName = "ДРОБОВИК"; break;
                case 3: BlockedWeaponName = "ГВОЗДЕМЁТ"; break;
                case 4: BlockedWeaponName = "РЕЛЬСОТРОН"; break;
                case 5: BlockedWeaponName = "РАКЕТНИЦА"; break;
                default: BlockedWeaponName = $"СЛОТ {BlockedWeaponSlot}"; break;
            }

            // If the player is holding the blocked slot, the first other non-empty slot from 1
            // upward is selected; if there is none, the weapon stays.
            if (gc != null && gc.currentSlotIndex == BlockedWeaponSlot)
            {
                for (int s = 1; s <= 5; s++)
                {
                    if (s != BlockedWeaponSlot && gc.slots.Count >= s && gc.slots[s - 1].Count > 0)
                    {
                        gc.SwitchWeapon(s, null, false, false, false);
                        break;
                    }
                }
            }
        }

        // Applies the modifier's effect and gives its HUD title and description.
        private static void ApplyModifier(WaveModifier mod, EndlessGrid grid, out string title, out string desc)
        {
            // Both outputs start empty, so a value without a case gives an empty title and
            // description.
            title = "";
            desc = "";

            switch (mod)
            {
                // Global gravity goes to zero until ResetWaveEffectsOnly restores VanillaGravity.
                case WaveModifier.ZeroGravity:
                    Physics.gravity = Vector3.zero;
                    PlayerInZeroG = true;

                    if (MonoSingleton<NewMovement>.Instance != null && MonoSingleton<NewMovement>.Instance.rb != null)
                    {
                        var currentRbVelocity = MonoSingleton<NewMovement>.Instance.rb.velocity;
                        // Upward speed is raised to at least 14: a falling -5 becomes 14, while 20
                        // stays 20, so the player starts the wave lifting off.
                        MonoSingleton<NewMovement>.Instance.rb.velocity = new Vector3(currentRbVelocity.x, Mathf.Max(currentRbVelocity.y, 14.0f), currentRbVelocity.z);
                    }

                    title = "АБСОЛЮТНАЯ НЕВЕСОМОСТЬ";
                    desc = "3D-ПОЛЁТ • CTRL ОТКЛЮЧЁН • МЕЛКИЕ ВРАГИ ЛЕТАЮТ • КРЮК В ЦЕНТР";
                    break;

                // This case and the others that only set text make no changes here. Only
                // ZeroGravity, PriorityTarget, BlackHole, ArenaDecay and WeaponEmbargo change
                // state in this method.
                case WaveModifier.FloorIsLava:
                    title = "ПОЛ — ЭТО ЛАВА";
                    desc = "ЛЮБОЕ КАСАНИЕ ПОЛА = 10 HP УРОНА И ПОДБРОС";
                    break;

                case WaveModifier.PriorityTarget:
                    // This only arms the flag; TryPickPriorityTarget picks the target once a
                    // living enemy exists.
                    WaitingForPriorityTarget = true;
                    title = "ПРИОРИТЕТНАЯ ЦЕЛЬ";
                    desc = "УБЕЙ ПОМЕЧЕННОГО ВРАГА ДО КОНЦА ТАЙМЕРА";
                    break;

                case WaveModifier.AirSuperiority:
                    title = "ВОЗДУШНОЕ ПРЕВОСХОДСТВО";
                    desc = "+35% УРОНА В ВОЗДУХЕ • -20% УРОНА НА ЗЕМЛЕ";
                    break;

                case WaveModifier.Bloodlust:
                    title = "ЖАЖДА КРОВИ";
                    desc = "НЕТ СЕРОГО УРОНА И x1.5 ЛЕЧЕНИЕ • -6 HP В СЕКУНДУ";
                    break;

                case WaveModifier.SniperDuel:
                    title = "СНАЙПЕРСКАЯ ДУЭЛЬ";
                    desc = "ДАЛЬНИЙ БОЙ (>20м): УРОН x2 • БЛИЖНИЙ (<12м): УРОН x0.5";
                    break;

                case WaveModifier.RicochetArena:
                    title = "РИКОШЕТНАЯ АРЕНА";
                    desc = "РАКЕТЫ И СНАРЯДЫ ОТСКАКИВАЮТ ОТ СТЕН И ПОЛА";
                    break;

                case WaveModifier.ParryHunt:
                    title = "ОХОТА ЗА ПАРИРОВАНИЕМ";
                    desc = "-40% УРОН ПУШЕК • ПАРИРОВАНИЕ СОЗДАЁТ УДАРНУЮ ВОЛНУ";
                    break;

                case WaveModifier.BlackHole:
                    // The black hole is spawned before the text is set, and if no prefab is found
                    // the text is still shown.
                    SpawnArenaBlackHole(grid);
                    title = "СИНГУЛЯРНОСТЬ";
                    desc = "УСКОРЕННАЯ В 2 РАЗА ЧЁРНАЯ ДЫРА ПРЕСЛЕДУЕТ V1";
                    break;

                case WaveModifier.GlassCannon:
                    title = "ХРУСТАЛЬНАЯ ПУШКА";
                    desc = "УРОН x2 ДЛЯ ВСЕХ • ЖЁСТКИЙ УРОН ОТКЛЮЧЁН";
                    break;

                case WaveModifier.ArenaDecay:
                    // Builds the collapse order now; UpdateArenaDecay measures the wave power
                    // later, once enemies exist.
                    InitArenaDecay();
                    title = "РАСПАД АРЕНЫ";
                    desc = "КРАСНАЯ СЕТКА РАСШИРЯЕТСЯ ОТ ЦЕНТРА И МГНОВЕННО УБИВАЕТ V1";
                    break;

                case WaveModifier.WeaponEmbargo:
                    // Must run before the description is built, because the description reads
                    // BlockedWeaponName.
                    SetupWeaponEmbargo();
                    title = "ОРУЖЕЙНОЕ ЭМБАРГО";
                    desc = $"ОТКЛЮЧЕНО: {BlockedWeaponName} • УРОН ОСТАЛЬНЫХ ПУШЕК +25%";
                    break;
            }
        }

        public static void OnWaveStarted(EndlessGrid grid)
        {
            // Ends the previous wave's effects but keeps run progress, then counts this wave.
            ResetAll(false);
            WavesPlayedInRun++;

            // The first wave of a run gets no modifier, only a HUD notice and a message.
            if (WavesPlayedInRun == 1)
            {
                string headerText = $"ВОЛНА {grid.currentWave}: ОБЫЧНАЯ";
                string descText = "РУЛЕТКА УСЛОЖНЕНИЙ СТАРТУЕТ СО СЛЕДУЮЩЕЙ ВОЛНЫ";

                SetCornerHud(headerText, descText, true);

                if (MonoSingleton<HudMessageReceiver>.Instance != null)
                {
                    MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage($"{headerText} ({descText})", "", "", 0, true, false, true);
                }
                return;
            }

            // With one draw per wave and an empty exclude set, the deck's first card is always
            // taken. So twelve modifier waves use up one shuffled deck and cover all twelve
            // values, and the next wave turns hard mode on. It stays on until a full reset.
            if (!HardModeActive && PlayedModifiersInRun.Count >= TotalModifiersCount)
            {
                HardModeActive = true;
            }

            int modifierCount = HardModeActive ? 2 : 1;

            // Holds this wave's picks so that the second draw in hard mode is neither a repeat nor
            // a blocked pair with the first.
            HashSet<WaveModifier> waveExcludeSet = new HashSet<WaveModifier>();
            List<string> titles = new List<string>();
            List<string> descriptions = new List<string>();

            for (int i = 0; i < modifierCount; i++)
            {
                WaveModifier chosen = DrawNextFromDeck(waveExcludeSet);
                // Added right after drawing so the next draw in this wave sees it.
                waveExcludeSet.Add(chosen);

                ActiveModifiers.Add(chosen);
                PlayedModifiersInRun.Add(chosen);

                // ApplyModifier applies the modifier's effect, so it must run exactly once per
                // chosen modifier.
                ApplyModifier(chosen, grid, out string t, out string d);
                titles.Add(t);
                descriptions.Add(d);
            }

            // Formatting full HUD lines
            string hardPrefix = HardModeActive ? "<color=#FF5555>[УСЛОЖНЁННЫЙ РЕЖИМ]</color> " : "";
            // In hard mode, two titles join as "A + B" after the red prefix and wave number. The
            // two descriptions sit on separate lines in the HUD and are joined by " | " in the
            // message.
            string combinedTitle = String.Join(" + ", titles);
            string combinedDesc = String.Join("\n", descriptions);
            string fullHeader = $"{hardPrefix}ВОЛНА {grid.currentWave}: {combinedTitle}";
            
            SetCornerHud(fullHeader, combinedDesc, true);

            if (MonoSingleton<HudMessageReceiver>.Instance != null)
            {
                string hardMsgPart = HardModeActive ? "[УСЛОЖНЁННЫЙ РЕЖИМ] " : "";
                MonoSingleton<HudMessageReceiver>.Instance.SendHudMessage($"{hardMsgPart}ВОЛНА {grid.currentWave}: {combinedTitle}\n{String.Join(" | ", descriptions)}", "", "", 0, true, false, true);
            }
        }

        private static void InitArenaDecay()
        {
            // Clears all decay counters for the new wave. The hidden-mesh flag is cleared without
            // touching the grid; when reached from OnWaveStarted, ResetWaveEffectsOnly has already
            // restored the grid.
            DecayInitialized = false;
            StaticMeshHiddenForDecay = false;
            TotalWavePower = 0f;
            DecayScanTimer = 0f;
            CollapsedBlocksCount = 0;
            CollapsedCubeIds.Clear();
            CollapsedCoords.Clear();
            SavedCubeHeights.Clear();

            DecayOrder.Clear();
            Dictionary<Vector2Int, float> noise = new Dictionary<Vector2Int, float>();
            for (int x = 0; x < 16; x++)
            {
                for (int z = 0; z < 16; z++)
                {
                    DecayOrder.Add(new Vector2Int(x, z));
                    noise[new Vector2Int(x, z)] = UnityEngine.Random.Range(-0.45f, 0.45f);
                }
            }

            // Order is distance from the grid centre (7.5, 7.5) plus up to ±0.45 noise, drawn once
            // per tile so the comparison stays consistent, so tiles at similar distance fall in
            // varying order. Example: (7,7) is about 0.71 from centre and goes early, while corner
            // (0,0) is about 10.6 and goes last.
            DecayOrder.Sort((a, b) =>
            {
                float da = Vector2.Distance(new Vector2(a.x, a.y), new Vector2(7.5f, 7.5f)) + noise[a];
                float db = Vector2.Distance(new Vector2(b.x, b.y), new Vector2(7.5f, 7.5f)) + noise[b];
                return da.CompareTo(db);
            });
        }

        public static void UpdateArenaDecay(EndlessGrid grid, NewMovement player)
        {
            if (grid == null || grid.cubes == null) return;

            // Enemy scanning and collapsing run every 0.35 seconds, while the kill check below
            // runs on every call.
            DecayScanTimer -= Time.deltaTime;
            if (DecayScanTimer <= 0f)
            {
                DecayScanTimer = 0.35f;

                // FindObjectsOfType returns only active objects, so inactive enemies add no
                // weight.
                EnemyIdentifier[] allEnemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
                if (allEnemies != null)
                {
                    if (!DecayInitialized)
                    {
                        // Decay starts only after the grid reports between 1 and 899 enemies and
                        // at least one living non-Idol enemy is found. Until then nothing
                        // collapses.
                        if (grid.enemyAmount > 0 && grid.enemyAmount < 900)
                        {
                            float spawnSum = 0f;
                            int validCount = 0;
                            foreach (var eid in allEnemies)
                            {
                                if (eid != null && !eid.dead && eid.enemyType != EnemyType.Idol)
                                {
                                    spawnSum += GetEnemyPowerWeight(eid);
                                    validCount++;
                                }
                            }

                            if (validCount > 0)
                            {
                                // Power is the weight sum at the first scan that finds the wave's
                                // enemies, and it is at least 1.
                                TotalWavePower = Mathf.Max(spawnSum, 1.0f);
                                DecayInitialized = true;
                            }
                        }
                    }
                    else
                    {
                        float currentSum = 0f;
                        foreach (var eid in allEnemies)
                        {
                            if (eid != null && !eid.dead && eid.enemyType != EnemyType.Idol)
                            {
                                currentSum += GetEnemyPowerWeight(eid);
                            }
                        }

                        // For example, a starting power of 30 with 12 left gives 0.6 killed, so
                        // 138 of the 230 tiles should be down. If later enemies push the sum above
                        // the start, the fraction clamps to 0 and nothing collapses. Tiles already
                        // collapsed never come back during the wave.
                        float killedFraction = Mathf.Clamp01(1.0f - (currentSum / TotalWavePower));
                        int totalBlocks = Mathf.FloorToInt(16 * 16 * 0.9f); // 230 blocks
                        int targetCollapsed = Mathf.FloorToInt(totalBlocks * killedFraction);

                        // The switch to single renderers happens on the first collapse, so the
                        // combined mesh stays until a tile must vanish.
                        if (targetCollapsed > CollapsedBlocksCount)
                        {
                            SwitchGridToIndividualRenderers(grid);

                            while (CollapsedBlocksCount < targetCollapsed && CollapsedBlocksCount < DecayOrder.Count)
                            {
                                // Tiles fall in DecayOrder from the centre outward. The coordinate
                                // counts as collapsed even when no cube exists there, so the kill
                                // check still applies to it.
                                Vector2Int coord = DecayOrder[CollapsedBlocksCount];
                                CollapsedBlocksCount++;
                                CollapsedCoords.Add(coord);

                                if (grid.cubes[coord.x] != null && grid.cubes[coord.x][coord.y] != null)
                                {
                                    EndlessCube collapsedCube = grid.cubes[coord.x][coord.y];
                                    int cid = collapsedCube.GetInstanceID();

                                    CollapsedCubeIds.Add(cid);
                                    // The first saved height wins, so the restore puts the cube
                                    // back where it stood before decay.
                                    if (!SavedCubeHeights.ContainsKey(cid))
                                    {
                                        SavedCubeHeights[cid] = collapsedCube.transform.position.y;
                                    }

                                    // Each active child is hidden and recorded, while the cube
                                    // itself stays active.
                                    for (int ch = 0; ch < collapsedCube.transform.childCount; ch++)
                                    {
                                        GameObject childObj = collapsedCube.transform.GetChild(ch).gameObject;
                                        if (childObj != null && childObj.activeSelf)
                                        {
                                            childObj.SetActive(false);
                                            DisabledCubeTops.Add(childObj);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // The kill check runs only once a tile has collapsed and only while the player is
            // alive.
            if (player != null && !player.dead && CollapsedCoords.Count > 0)
            {
                float gridYLevel = grid.transform.position.y;

                // Only heights from 4 below to 2.6 above the grid's y count, so a player high over
                // a collapsed tile is not killed.
                if (player.transform.position.y <= gridYLevel + 2.6f && player.transform.position.y >= gridYLevel - 4.0f)
                {
                    float cubeSize = 5.0f;
                    // Tile size is the x distance between the first two cubes, falling back to 5
                    // when they are missing or almost at the same x.
                    if (grid.cubes[0] != null && grid.cubes[0][0] != null && grid.cubes[1] != null && grid.cubes[1][0] != null)
                    {
                        float dist = Mathf.Abs(grid.cubes[1][0].transform.position.x - grid.cubes[0][0].transform.position.x);
                        if (dist > 0.1f) cubeSize = dist;
                    }

                    Vector3 origin = grid.transform.position;
                    if (grid.cubes[0] != null && grid.cubes[0][0] != null)
                    {
                        origin = grid.cubes[0][0].transform.position;
                    }

                    // Position is rounded to the nearest tile: with origin x 0 and size 5, x 23
                    // gives 4.6 and so tile 5. Positions off the 16 by 16 grid are ignored.
                    int gridX = Mathf.RoundToInt((player.transform.position.x - origin.x) / cubeSize);
                    int gridZ = Mathf.RoundToInt((player.transform.position.z - origin.z) / cubeSize);

                    if (gridX >= 0 && gridX < 16 && gridZ >= 0 && gridZ < 16)
                    {
                        if (CollapsedCoords.Contains(new Vector2Int(gridX, gridZ)))
                        {
                            player.GetHurt(999999, false, 1f, false, false, 0f, true);
                        }
                    }
                }
            }
        }

        private static void SpawnArenaBlackHole(EndlessGrid grid)
        {
            // Resources.FindObjectsOfTypeAll also returns loaded objects that are inactive or not
            // in a scene, so a black hole can be found before one is spawned. The first one found
            // is cached for later waves.
            if (CachedBlackHolePrefab == null)
            {
                BlackHoleProjectile[] loaded = Resources.FindObjectsOfTypeAll<BlackHoleProjectile>();
                foreach (var projectile in loaded)
                {
                    if (projectile != null && projectile.gameObject != null)
                    {
                        CachedBlackHolePrefab = projectile.gameObject;
                        break;
                    }
                }
            }

            if (CachedBlackHolePrefab != null && grid != null)
            {
                // The offset of 37.5 on x and z equals 7.5 tiles of the 5-unit default tile size
                // used in UpdateArenaDecay, and the hole sits 22 units above the grid.
                Vector3 gridCenter = grid.transform.position + new Vector3(37.5f, 22f, 37.5f);
                ActiveBlackHole = UnityEngine.Object.Instantiate(CachedBlackHolePrefab, gridCenter, Quaternion.identity);

                var bhProj = ActiveBlackHole.GetComponent<BlackHoleProjectile>();
                if (bhProj != null)
                {
                    bhProj.speed *= 2.0f;
                    bhProj.Activate();
                }
            }
        }

        public static void TryPickPriorityTarget(EndlessGrid grid)
        {
            // Does nothing until PriorityTarget has armed the flag. A call that finds no living,
            // active non-Idol enemy returns with the flag still set, so later calls retry.
            if (!WaitingForPriorityTarget || grid == null) return;

            EnemyIdentifier[] allEnemies = UnityEngine.Object.FindObjectsOfType<EnemyIdentifier>();
            List<EnemyIdentifier> candidates = new List<EnemyIdentifier>();

            if (allEnemies != null)
            {
                foreach (var eid in allEnemies)
                {
                    if (eid != null && !eid.dead && eid.gameObject.activeInHierarchy && eid.enemyType != EnemyType.Idol)
                    {
                        candidates.Add(eid);
                    }
                }
            }

            if (candidates.Count == 0) return;

            // The flag is cleared only once a target is chosen, so the pick happens once per wave.
            WaitingForPriorityTarget = false;
            PriorityEnemy = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            PriorityTimer = IsHeavyEnemy(PriorityEnemy.enemyType) ? 30.0f : 15.0f;

            // Tinting runs only when Shader.Find returns the Unlit/Color shader.
            Shader unlitShader = Shader.Find("Unlit/Color");
            Renderer[] renderers = PriorityEnemy.GetComponentsInChildren<Renderer>();
            if (renderers != null && unlitShader != null)
            {
                foreach (var r in renderers)
                {
                    // Reading Renderer.material gives this renderer its own material copy, so only
                    // the target is tinted red. It also gets a red emissive color where the
                    // material has that property.
                    if (r != null && r.material != null)
                    {
                        r.material.color = new Color(1f, 0.2f, 0.2f, 1f);
                        if (r.material.HasProperty("_EmissiveColor"))
                        {
                            r.material.SetColor("_EmissiveColor", Color.red);
                        }
                    }
                }
            }

            // The beacon is a child of the target, 5.5 units above it, so it follows the enemy;
            // ResetWaveEffectsOnly destroys it.
            PriorityBeacon = new GameObject("PriorityTargetHoloMarker");
            PriorityBeacon.transform.SetParent(PriorityEnemy.transform);
            PriorityBeacon.transform.localPosition = Vector3.up * 5.5f;

            var animator = PriorityBeacon.AddComponent<HoloMarkerAnimator>();
            if (animator != null) animator.BuildVisuals();

            // Refreshes the HUD so the new countdown shows at once.
            UpdateCornerHudText();
        }
    }
}
