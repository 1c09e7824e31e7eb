using System.Globalization;
using UnityEngine;

namespace Quariza.ContentTools
{
    // RecTarget: the structure that represents a playing recording. It is the thing
    // a player actually interacts with (hover it to read the recording's name, use
    // it to open the nudge panel) and the thing that can be struck.
    internal sealed class RecTarget : MonoBehaviour, Hoverable, Interactable, IDestructible, TextReceiver
    {
        internal Placed Owner;
        internal bool Hit;

        // A strike only flags the target as hit.
        public void Damage(HitData hit)
        {
            // An ownerless target ignores strikes and stays unflagged.
            if (Owner != null) Hit = true;
        }

        /// <summary>
        /// Reporting Character makes the target take hits as a character would.
        /// </summary>
        public DestructibleType GetDestructibleType() { return DestructibleType.Character; }

        public string GetHoverText()
        {
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] Controls");
        }

        public string GetHoverName()
        {
            // Falls back to a fixed label while no recording is attached.
            return Owner == null ? "Recording" : Owner.Rec.Meta.Name;
        }

        public float GetHoverOffset() { return 0; }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key never repeats the action; an ownerless target takes no use at
            // all.
            if (hold || Owner == null) return false;
            // With either setting off, the nudge panel stays shut.
            if (!Plugin.NudgeOn.Value || !Plugin.ToolsOn.Value)
            {
                Plugin.Toast("The nudge panel is switched off in the settings");
                // Returning true still counts as handled, so the use is consumed and only the
                // toast shows.
                return true;
            }
            NudgePanel.Open(Owner);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }

        // The Text API: the text is the owner's tag number.
        public string GetText() { return Owner == null || Owner.Tag <= 0 ? "" : Owner.Tag.ToString(); }
        public void SetText(string text)
        {
            if (Owner == null) return;
            int n;
            // Blank, null, signed or non-numeric text, or a value too large for an int, all store
            // 0, so clearing the field removes the tag; NumberStyles.None rejects "-3" and "+3",
            // which also become 0.
            if (!int.TryParse((text ?? "").Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out n) || n < 0) n = 0;
            Instances.SetTag(Owner, n);
        }
    }

    // One playing copy of a recording: the playback instance, the structure it was
    // born out of, and where in the recording's own clock it is right now.
    internal sealed class Placed
    {
        public RecEntry Rec;
        public LoopInstance Inst;
        public GameObject Target;
        public StaticTarget Static;        // snapshot targets: no animation at all

        public RecTarget Hit;
        public Vector3 Pos;
        public Quaternion Rot;
        public int Tag;                    // 0 = no tag.
        public int Group;                   // 0 = left where it was dropped; else sorts under that group on the panel
        public float StartT;               // playback clock at placement: 0 normally, else where it stepped in
        public bool LoopFrom;              // repeat from StartT instead of from the top
        public float PlaceT;
        public int Key;                    // stable identity
        public bool Invis;                 // moving-leaves mode: held invisible so the playback never settles
        public float Delay;                // hide-until offset: invisible until the clock reaches this point in the loop
        public int Uid;                    // plays on its own for these clients; 0 = shared with everyone
        public string Pid;                 // this placement's own id, for its time-scale notes
    }
}
