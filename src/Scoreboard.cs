/*
 * Sets up the plugin: Awake binds four config entries into internal static fields, applies every
 * Harmony patch in this assembly and attaches the ScoreboardUI component. Start then registers
 * BoardSync, tries the RWF end-screen patch with the same Harmony instance, and registers credits
 * and an options menu. The menu's controls write straight into the static config entries. Because
 * the assembly patches are applied in Awake, they are already in place when TryPatch runs in
 * Start.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnboundLib;
using UnboundLib.Utils.UI;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Scoreboard
{
    [BepInDependency("com.willis.rounds.unbound")]
    // RWF wraps the game's own ShowConclusionPanel, not the one the stats hook into, so ours
    // has to load after it to end up in that stack.
    [BepInDependency("io.olavim.rounds.rwf", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModId, ModName, Version)]
    [BepInProcess("Rounds.exe")]
    public class Scoreboard : BaseUnityPlugin
    {
        public const string ModId = "com.corvid.rounds.scoreboard";
        public const string ModName = "Scoreboard";
        public const string Version = "1.0.0";
        public const string ModInitials = "Corvid";

        /// <summary>
        /// Static so they can be reached as Scoreboard.Enabled and so on without the plugin
        /// instance; they stay null until Awake has run.
        /// </summary>
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> Duration;
        internal static ConfigEntry<bool> ShowFinal;
        internal static ConfigEntry<float> FinalDuration;

        /// <summary>
        /// Assigned in Awake, so these are null before the plugin has woken.
        /// </summary>
        internal static Scoreboard Instance { get; private set; }
        internal static BepInEx.Logging.ManualLogSource Log { get; private set; }

        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Show the scoreboard before each card pick. When you host, your setting decides for the whole lobby.");
            // AcceptableValueRange makes BepInEx clamp the value, so Duration stays within 3 to 10
            // seconds and FinalDuration within 3 to 15, matching the menu sliders.
            Duration = Config.Bind("General", "Duration", 5f,
                new ConfigDescription("Seconds the scoreboard stays up. When you host, your setting decides for the whole lobby.",
                    new AcceptableValueRange<float>(3f, 10f)));
            ShowFinal = Config.Bind("Game end", "ShowTotals", true,
                "Show totals for the whole game before the victory / rematch screen. When you host, your setting decides for the whole lobby.");
            FinalDuration = Config.Bind("Game end", "Duration", 8f,
                new ConfigDescription("Seconds the game totals stay up. When you host, your setting decides for the whole lobby.",
                    new AcceptableValueRange<float>(3f, 15f)));

            // A patching failure is logged instead of thrown, so Awake still adds the UI component
            // and the rest of the mod loads without the failed patches.
            try
            {
                harmony = new Harmony(ModId);
                harmony.PatchAll(typeof(Scoreboard).Assembly);
            }
            catch (System.Exception e)
            {
                Log.LogError($"Couldn't patch stat tracking: {e}");
            }

            gameObject.AddComponent<ScoreboardUI>();
        }

        private void Start()
        {
            BoardSync.Register();
            // harmony stays null only when the Harmony constructor threw; if PatchAll threw, the
            // instance already exists and the RWF patch is still attempted.
            if (harmony != null)
            {
                RwfEndScreen.TryPatch(harmony);
            }

            Unbound.RegisterCredits(ModName,
                new[] { ModInitials },
                new[] { "Thunderstore" },
                new[] { "https://thunderstore.io/c/rounds/p/Corvid/" });

            // The empty delegate is the menu-open callback; BuildMenu fills the menu's GameObject.
            Unbound.RegisterMenu(ModName, () => { }, BuildMenu, null, true);
        }

        private static void BuildMenu(GameObject menu)
        {
            MenuHandler.CreateText(ModName, menu, out _, 60, false);
            MenuHandler.CreateText("Kills, damage, accuracy and MVP before every card pick", menu, out _, 25,
                false, Color.gray);
            MenuHandler.CreateText(" ", menu, out _, 15);

            // Each control writes straight to its ConfigEntry, so a change applies without any
            // separate apply step.
            MenuHandler.CreateToggle(Enabled.Value, "Show scoreboard", menu, v => Enabled.Value = v, 40, false);
            // Values are rounded to whole seconds before being stored, so dragging to 6.6 stores
            // 7; the slider bounds match the config ranges.
            MenuHandler.CreateSlider("Seconds on screen", menu, 30, 3f, 10f, Duration.Value,
                v => Duration.Value = Mathf.Round(v), out _, true, null, Slider.Direction.LeftToRight, false);

            MenuHandler.CreateToggle(ShowFinal.Value, "Show game totals at the end", menu, v => ShowFinal.Value = v, 40, false);
            MenuHandler.CreateSlider("Game totals seconds", menu, 30, 3f, 15f, FinalDuration.Value,
                v => FinalDuration.Value = Mathf.Round(v), out _, true, null, Slider.Direction.LeftToRight, false);
            MenuHandler.CreateText("The host's settings are used for the whole lobby.", menu, out _, 22,
                false, Color.gray);

            MenuHandler.CreateText(" ", menu, out _, 15);
            // The two preview buttons differ only in the flag passed to ScoreboardUI.Preview.
            MenuHandler.CreateButton("Preview", menu, () => { ScoreboardUI.Preview(false); }, 35, false);
            MenuHandler.CreateButton("Preview game totals", menu, () => { ScoreboardUI.Preview(true); }, 35, false);
            MenuHandler.CreateText(" ", menu, out _, 15);
            MenuHandler.CreateText("Made by Corvid", menu, out _, 20, false, Color.gray);
        }
    }
}
