using System;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// Public entry points for other add-ons; each call goes straight through to Compat.
    /// </summary>
    public static class ContentToolsAPI
    {
        /// <summary>
        /// Interface version for callers to check before relying on members.
        /// </summary>
        public const int Version = 1;

        // whether the plugin is enabled and ready
        public static bool IsReady { get { return Compat.On; } }

        // whether it is currently recording
        public static bool IsRecording { get { return Compat.On && Recorder.Recording; } }

        // whether a given mod has been detected
        public static bool IsModDetected(string modName) { return Compat.ModDetected(modName); }

        // the mods that have been detected
        public static string[] GetDetectedMods() { return Compat.DetectedMods(); }

        // the prefab names of the recordings
        public static string[] GetRecordingPrefabNames() { return Compat.PrefabNames(); }

        // the gameobject standing for that prefab or recording
        public static GameObject GetRecordingPrefab(string prefabOrRecordingName) { return Compat.ProxyOf(prefabOrRecordingName); }

        // placed into the world at position and rotation
        public static bool PlaceRecording(string prefabOrRecordingName, Vector3 position, Quaternion rotation)
            { return Compat.PlaceByName(prefabOrRecordingName, position, rotation); }

        // ---- registration --------------------------------------------------------

        public static void RegisterActionHandler(string modId, ActionHandler handler) { Compat.AddHandler(modId, handler); }

        // ---- recording -----------------------------------------------------------

        public static bool RecordAction(string modId, string actionId, string data = null)
            { return Compat.Act(modId, actionId, data, null, null); }

        // an action recorded at a world position and rotation
        public static bool RecordActionAt(string modId, string actionId, string data, Vector3 worldPosition, Quaternion worldRotation)
            { return Compat.Act(modId, actionId, data, worldPosition, worldRotation); }

        // an effect by prefab and exact place
        public static bool RecordEffect(string effectPrefabName, Vector3 worldPosition, Quaternion worldRotation)
            { return Compat.Fx(effectPrefabName, worldPosition, worldRotation); }

        // a live piece tied to the placed object
        public static bool RecordPiece(GameObject placedPiece) { return Compat.PieceLive(placedPiece); }

        // a piece by prefab and exact place
        public static bool RecordPieceAt(string prefabName, Vector3 worldPosition, Quaternion worldRotation, Vector3 scale)
            { return Compat.PieceVirtual(prefabName, worldPosition, worldRotation, scale); }

        // an arbitrary non-piece object
        public static bool RecordObject(GameObject instance) { return Compat.Obj(instance); }

        // ---- blueprints ----------------------------------------------------------

        // writes the blueprint files and returns their paths
        public static string[] ExportBlueprint(string recordingName, string blueprintName = null)
            { return Compat.Export(recordingName, blueprintName); }

        public static void RegisterBlueprintExporter(string format, BlueprintWriter writer) { Compat.AddExporter(format, writer); }

        /// <summary>
        /// Begin and End share the mod id, so each Begin for a mod should be closed by an End with
        /// the same id.
        /// </summary>
        public static void BeginBlueprintBuild(string modId, string blueprintName, Vector3 worldOrigin, Quaternion worldRotation)
            { Compat.BuildBegin(modId, blueprintName, worldOrigin, worldRotation); }

        public static void EndBlueprintBuild(string modId) { Compat.BuildEnd(modId); }
    }
}
