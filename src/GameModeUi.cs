/*
 * Draws the main menu's mode panel: one button per registered mode, which selects that mode by id
 * and marks the selected one, plus a status label. Refresh builds the label text from the selected
 * mode's name and, when the mode cannot start, the reason.
 */
using UnityEngine;

namespace GameModeCore
{
    /// <summary>
    /// The main menu's mode panel. Refresh computes its text, so drawing computes nothing.
    /// </summary>
    internal static class GameModeUi
    {
        private static string _status = "";

        internal static void Refresh()
        {
            string name = GameModeApi.Get(GameModeApi.SelectedModeId)!.DisplayName;
            _status = GameModeApi.CanStart(out var reason) ? $"Game mode: {name}" : $"Game mode: {name} ({reason})";
        }

        internal static void Draw()
        {
            if (!MainMenuManager.IsInMenu) return;
            foreach (var mode in GameModeApi.Modes)
                if (GUILayout.Button(mode.Id == GameModeApi.SelectedModeId ? $"{mode.DisplayName} (selected)" : mode.DisplayName))
                    GameModeApi.Select(mode.Id);
            GUILayout.Label(_status);
        }
    }
}
