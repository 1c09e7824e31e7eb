/*
 * Finds the ContentToolsAPI type in a loaded assembly named Quariza.ContentTools and forwards each
 * public wrapper to the public static method of the same name there. Api caches the type once
 * found, and Call caches each MethodInfo by name and invokes it. Flag reduces results to a bool,
 * so a missing type, a missing method or a thrown exception ends as null, false, 0 or an empty
 * array. RegisterActionHandler looks its method up directly, because it must first rebind the
 * caller's delegate.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

// Content Tools client: copy this one .cs file into your own project. Every
// call is a guarded reflection call that does nothing when Content Tools is
// not installed, so one binary with no dependency on it can ship to servers
// that do and do not have it.
//
// Needs UnityEngine.CoreModule.
namespace Quariza.ContentTools.Client
{
    /// <summary>
    /// Only the parameter list matters to the host: RegisterActionHandler rebinds this handler's
    /// target and method to the API's own delegate type, and that quietly fails if the lists
    /// differ.
    /// </summary>
    public delegate void ActionHandler(string actionId, string data, Vector3 worldPosition, Quaternion worldRotation, Transform character);

    public static class ContentToolsClient
    {
        private static Type _api;
        private static bool _looked;

        private static Type Api
        {
            get
            {
                // _looked is set only when the type is found, so a failed lookup caches nothing
                // and every access scans the loaded assemblies again until the assembly appears.
                if (_api != null || _looked) return _api;
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                    if (a.GetName().Name == "Quariza.ContentTools") { _api = a.GetType("Quariza.ContentTools.ContentToolsAPI"); _looked = _api != null; break; }
                return _api;
            }
        }

        /// <summary>
        /// Keyed by method name only; a null entry is stored for a method the API lacks, so that
        /// method is not searched for again.
        /// </summary>
        private static readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();

        private static object Call(string method, params object[] args)
        {
            try
            {
                Type t = Api;
                if (t == null) return null;
                MethodInfo m;
                if (!Methods.TryGetValue(method, out m)) Methods[method] = m = t.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
                return m == null ? null : m.Invoke(null, args);
            }
            catch { return null; }
        }

        private static bool Flag(string method, params object[] args)
        {
            object r = Call(method, args);
            // Anything but a boxed true counts as false, including null from a failed call.
            return r is bool && (bool)r;
        }

        public static bool IsInstalled { get { return Api != null; } }
        /// <summary>
        /// Property getters are reached through their compiled accessor method names.
        /// </summary>
        public static bool IsReady { get { return Flag("get_IsReady"); } }
        public static bool IsRecording { get { return Flag("get_IsRecording"); } }
        public static int ApiVersion
        {
            get
            {
                try
                {
                    FieldInfo f = Api != null ? Api.GetField("Version", BindingFlags.Public | BindingFlags.Static) : null;
                    // GetRawConstantValue needs a const field, so a non-const or non-int Version
                    // throws and is caught, giving 0, the same as having no install.
                    return f != null ? (int)f.GetRawConstantValue() : 0;
                }
                catch { return 0; }
            }
        }

        public static bool IsModDetected(string modName) { return Flag("IsModDetected", modName); }
        /// <summary>
        /// Missing results become empty arrays, so callers can loop over them without a null check.
        /// </summary>
        public static string[] GetDetectedMods() { return Call("GetDetectedMods") as string[] ?? new string[0]; }
        public static string[] GetRecordingPrefabNames() { return Call("GetRecordingPrefabNames") as string[] ?? new string[0]; }
        public static GameObject GetRecordingPrefab(string prefabOrRecordingName) { return Call("GetRecordingPrefab", prefabOrRecordingName) as GameObject; }
        public static bool PlaceRecording(string prefabOrRecordingName, Vector3 position, Quaternion rotation) { return Flag("PlaceRecording", prefabOrRecordingName, position, rotation); }

        public static void RegisterActionHandler(string modId, ActionHandler handler)
        {
            try
            {
                Type t = Api;
                if (t == null || handler == null) return;
                MethodInfo m = t.GetMethod("RegisterActionHandler", BindingFlags.Public | BindingFlags.Static);
                if (m == null) return;
                // The API assembly cannot use the client's own ActionHandler type, so the handler
                // is bound afresh to the type of the API's second parameter; this lookup is not
                // cached in Methods.
                Delegate d = Delegate.CreateDelegate(m.GetParameters()[1].ParameterType, handler.Target, handler.Method);
                m.Invoke(null, new object[] { modId, d });
            }
            catch { }
        }

        /// <summary>
        /// data is passed even when null, because Invoke needs one argument for each parameter.
        /// </summary>
        public static bool RecordAction(string modId, string actionId, string data = null) { return Flag("RecordAction", modId, actionId, data); }
        public static bool RecordActionAt(string modId, string actionId, string data, Vector3 worldPosition, Quaternion worldRotation) { return Flag("RecordActionAt", modId, actionId, data, worldPosition, worldRotation); }
        public static bool RecordEffect(string effectPrefabName, Vector3 worldPosition, Quaternion worldRotation) { return Flag("RecordEffect", effectPrefabName, worldPosition, worldRotation); }
        public static bool RecordPiece(GameObject placedPiece) { return Flag("RecordPiece", placedPiece); }
        public static bool RecordPieceAt(string prefabName, Vector3 worldPosition, Quaternion worldRotation, Vector3 scale) { return Flag("RecordPieceAt", prefabName, worldPosition, worldRotation, scale); }
        public static bool RecordObject(GameObject instance) { return Flag("RecordObject", instance); }
        public static string[] ExportBlueprint(string recordingName, string blueprintName = null) { return Call("ExportBlueprint", recordingName, blueprintName) as string[] ?? new string[0]; }
        /// <summary>
        /// The result is discarded, so a failed begin or end is silent.
        /// </summary>
        public static void BeginBlueprintBuild(string modId, string blueprintName, Vector3 worldOrigin, Quaternion worldRotation) { Call("BeginBlueprintBuild", modId, blueprintName, worldOrigin, worldRotation); }
        public static void EndBlueprintBuild(string modId) { Call("EndBlueprintBuild", modId); }
    }
}
