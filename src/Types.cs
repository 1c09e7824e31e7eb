/*
 * Declares shared data types: the action-handler and blueprint-writer delegates, a blueprint piece
 * record, time-stamped piece-state and snow-level changes, and enums for actor and tool kinds.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// Has the same parameter list as the client's ActionHandler, which Delegate.CreateDelegate
    /// needs in order to rebind one handler type to another.
    /// </summary>
    public delegate void ActionHandler(string actionId, string data, Vector3 worldPosition, Quaternion worldRotation, Transform character);

    internal enum ActorKind
    {
        Creature = 0,
        Item = 1,
    }

    public struct BlueprintPiece
    {
        public string Prefab;
        public string Category;
        public Vector3 Position;
        public Vector3 Scale;
        public Quaternion Rotation;
    }

    public delegate string BlueprintWriter(string blueprintName, string creator, IList<BlueprintPiece> pieces, string folder);

    internal struct PieceChange
    {
        public float T;
        public int State;
    }

    internal struct SnowChange
    {
        public float T;
        public float Level;
    }

    internal enum ToolKind
    {
        None = 0,
        Hammer = 1,
        Hoe = 2,
        Cultivator = 3,
    }
}
