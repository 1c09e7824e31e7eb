// An example of another mod using the plug-in's API: it calls through the client file, as another mod would.
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Quariza.ContentTools.Client;
using UnityEngine;

namespace ApiDemo
{
    [BepInPlugin(Id, "API Demo", "1.0.0")]
    public class ApiDemoPlugin : BaseUnityPlugin
    {
        const string Id = "example.apidemo";

        // At its start: a handler for its recorded actions, an exporter of its own text format, and the console command.
        void Awake()
        {
            // The handler gets the action id, its data string, position, rotation and a fifth
            // value it ignores. It only logs them, with the yaw in whole degrees in invariant
            // culture, so 93.6 prints as 94.
            ContentToolsClient.RegisterActionHandler(Id, (id, data, pos, rot, who) => Logger.LogInfo("replayed action " + id + " '" + data + "' at " + pos + ", yaw " + rot.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture)));
            // The client has no call for exporters, so this one goes to the API itself.
            Quariza.ContentTools.ContentToolsAPI.RegisterBlueprintExporter("apidemo", (name, creator, pieces, folder) =>
            {
                // A null folder makes this exporter write nothing and return null.
                if (folder == null) return null;
                // For example, name "Hut" in folder F is written to F/Hut.apidemo.txt.
                string path = Path.Combine(folder, name + ".apidemo.txt");
                // The first line is "NAME by CREATOR", followed by one line per piece with its
                // prefab, position and yaw in whole degrees.
                File.WriteAllLines(path, new[] { name + " by " + creator }.Concat(pieces.Select(p => p.Prefab + " at " + p.Position + " yaw " + p.Rotation.eulerAngles.y.ToString("0", CultureInfo.InvariantCulture))));
                return path;
            });
            // Run gets the full argument array, where index 0 is the command itself and index 1 is
            // the verb. Its reply is printed with an "apidemo: " prefix.
            new Terminal.ConsoleCommand("apidemo", "API Demo: ready, recording, version, mods, detected NAME, prefabs, prefab NAME, place NAME, action ID DATA, actionat ID DATA X Z, effect PREFAB, piece, pieceat PREFAB X Z, object PREFAB, begin NAME, end, export RECORDING [NAME].",
                args => args.Context.AddString("apidemo: " + Run(args.Args)));
        }

        // One call for each verb; X Z are metres from the player, as the host's walk.
        static string Run(string[] a)
        {
            // Every verb reads the local player's transform, so a player must be spawned.
            Transform t = Player.m_localPlayer.transform;
            // All words after the verb, joined by single spaces, so "place Old Hut" gives the name
            // "Old Hut".
            string rest = string.Join(" ", a.Skip(2));
            // Three metres ahead of the player. This is where place, effect and object put things.
            Vector3 front = t.position + t.forward * 3f;
            // The last two arguments are X and Z offsets in metres along the world axes, with
            // height unchanged. "actionat jump hi 2 -1" gives the player's position plus (2, 0,
            // -1).
            Vector3 At() => t.position + new Vector3(F(a[a.Length - 2]), 0f, F(a[a.Length - 1]));
            // With no verb, the switch falls through to the default reply.
            switch (a.Length > 1 ? a[1] : "")
            {
                case "ready": return "IsReady " + ContentToolsClient.IsReady;
                case "recording": return "IsRecording " + ContentToolsClient.IsRecording;
                case "version": return "ApiVersion " + ContentToolsClient.ApiVersion;
                case "mods": return "GetDetectedMods " + string.Join(", ", ContentToolsClient.GetDetectedMods());
                case "detected": return "IsModDetected(" + rest + ") " + ContentToolsClient.IsModDetected(rest);
                case "prefabs": return "GetRecordingPrefabNames " + string.Join(", ", ContentToolsClient.GetRecordingPrefabNames());
                case "prefab": { GameObject go = ContentToolsClient.GetRecordingPrefab(rest); return "GetRecordingPrefab(" + rest + ") " + (go != null ? go.name : "null"); }
                case "place": return "PlaceRecording(" + rest + ", " + front + ") " + ContentToolsClient.PlaceRecording(rest, front, t.rotation);
                // The id and data are single words at indices 2 and 3. Any further words are
                // ignored.
                case "action": return "RecordAction(" + a[2] + ", " + a[3] + ") " + ContentToolsClient.RecordAction(Id, a[2], a[3]);
                // At() is evaluated once for the message and once for the call. Both give the same
                // point.
                case "actionat": return "RecordActionAt(" + a[2] + ", " + a[3] + ", " + At() + ") " + ContentToolsClient.RecordActionAt(Id, a[2], a[3], At(), t.rotation);
                case "effect": return "RecordEffect(" + rest + ", " + front + ") " + ContentToolsClient.RecordEffect(rest, front, t.rotation);
                case "piece":
                {
                    // Casts a 50 m ray from the eye along the look direction and takes the Piece
                    // on the hit collider or its parents. A miss passes null on, and its answer is
                    // still shown.
                    Piece p = Physics.Raycast(Player.m_localPlayer.m_eye.position, Player.m_localPlayer.GetLookDir(), out RaycastHit h, 50f) ? h.collider.GetComponentInParent<Piece>() : null;
                    return "RecordPiece(" + (p != null ? p.name : "nothing aimed at") + ") " + ContentToolsClient.RecordPiece(p != null ? p.gameObject : null);
                }
                // Records by prefab name without spawning anything, at unit scale and with the
                // player's rotation.
                case "pieceat": return "RecordPieceAt(" + a[2] + ", " + At() + ") " + ContentToolsClient.RecordPieceAt(a[2], At(), t.rotation, Vector3.one);
                // Spawns a real copy of the named prefab ahead of the player, then records that
                // object.
                case "object": { GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(rest), front, t.rotation); return "RecordObject(" + go.name + ") " + ContentToolsClient.RecordObject(go); }
                // Begin and end bracket a blueprint build under this mod's Id, starting from the
                // player's position and rotation.
                case "begin": ContentToolsClient.BeginBlueprintBuild(Id, rest, t.position, t.rotation); return "BeginBlueprintBuild(" + rest + ") called";
                case "end": ContentToolsClient.EndBlueprintBuild(Id); return "EndBlueprintBuild called";
                // The optional name is every word after the recording name. Without one, null is
                // passed. The returned values are joined with commas.
                case "export": { string name = a.Length > 3 ? string.Join(" ", a.Skip(3)) : null; return "ExportBlueprint(" + a[2] + ", " + name + ") " + string.Join(", ", ContentToolsClient.ExportBlueprint(a[2], name)); }
                default: return "unknown verb; try help";
            }
        }

        /// <summary>
        /// Parses with invariant culture, so "1.5" works under any system locale.
        /// </summary>
        static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
    }
}
