/*
 * Serializable record of schema version, save name and mode identifier.
 */
using System;

namespace GameModeCore
{
    [Serializable]
    internal sealed class GameModeSidecar { public int SchemaVersion; public string SaveName = ""; public string ModeId = ""; }
}
