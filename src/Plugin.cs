using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace GameModeCore
{
    /// <summary>
    /// The plug-in's start: BepInEx creates it and Unity calls Awake once, then OnGUI every frame.
    /// </summary>
    [BepInPlugin("LanvoRo.GameModeCore", "GameModeCore", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log = null!;

        private void Awake()
        {
            Log = Logger;
            GameModeApi.Validate();
            GameModeNetwork.Initialize();
            new Harmony("LanvoRo.GameModeCore").PatchAll(typeof(Plugin).Assembly);
            GameModeUi.Refresh();
            Log.LogInfo("GameModeCore loaded.");
        }

        private void OnGUI() => GameModeUi.Draw();
    }
}
