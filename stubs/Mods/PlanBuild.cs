// Stand-in for the PlanBuild mod: its plug-in and a Blueprint that builds its pieces.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace PlanBuild
{
    [BepInPlugin("planbuild", "PlanBuild", "1.0.0")]
    public class PlanBuildPlugin : BaseUnityPlugin
    {
        // The host's way to build: "blueprint wood_wall fire_pit" builds those pieces in a row 4 m ahead of the player.
        void Awake()
        {
            new Terminal.ConsoleCommand("blueprint", "Builds a blueprint of the named pieces in front of you.", args =>
            {
                Blueprints.Blueprint bp = new Blueprints.Blueprint { Name = "console" };
                for (int i = 1; i < args.Args.Length; i++) bp.Pieces.Add((args.Args[i], new Vector3(2f * (i - 1), 0f, 0f), Quaternion.identity));
                Transform t = Player.m_localPlayer.transform;
                args.Context.AddString("PlanBuild built " + bp.Instantiate(t.position + t.forward * 4f, t.rotation).Count + " piece(s).");
            });
        }
    }
}

namespace PlanBuild.Blueprints
{
    public class Blueprint
    {
        public string Name;
        public readonly List<(string Prefab, Vector3 Position, Quaternion Rotation)> Pieces = new List<(string, Vector3, Quaternion)>();

        // Builds each piece from the game's prefab, relative to the given position and turn.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<GameObject> Instantiate(Vector3 position, Quaternion rotation)
        {
            List<GameObject> made = new List<GameObject>();
            foreach (var p in Pieces)
                made.Add(Object.Instantiate(ZNetScene.instance.GetPrefab(p.Prefab), position + rotation * p.Position, rotation * p.Rotation));
            return made;
        }
    }
}
