using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    internal static class BuildMenu
    {
        /// <summary>
        /// Each reflected member is null when the game lacks it; every method that reads one checks
        /// for null first and then does nothing.
        /// </summary>
        private static readonly FieldInfo FavField = AccessTools.Field(typeof(BuildUi), "m_favoritePieceList");
        private static readonly MethodInfo UpdateAvailable = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        private static readonly FieldInfo KnownField = AccessTools.Field(typeof(Player), "m_knownRecipes");
        private static readonly FieldInfo HoverField = AccessTools.Field(typeof(BuildUi), "m_currentHoveredPieceButton");

        // True when the active build menu is Valheim's standard hammer, not another mod's tool (even one whose name contains the word Hammer).
        private static bool IsHammer(PieceTable t)
        {
            if (t == null) { return false; }
            string name = t.gameObject.name;
            return !Compat.IsOtherToolTable(t) && name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static void Inject(PieceTable table, HashSet<string> known)
        {
            if (!IsHammer(table)) { return; }
            // Destroyed prefabs leave null entries in the table; they are dropped before the
            // Contains checks so the list holds no dead slots.
            table.m_pieces.RemoveAll(delegate(GameObject g) { return g == null; });
            foreach (RecEntry e in Library.Entries)
            {
                // Contains keeps repeated calls idempotent: each recording's prototype appears
                // once in the hammer list however often this runs.
                if (e.Proto != null && !table.m_pieces.Contains(e.Proto)) { table.m_pieces.Add(e.Proto); }
                // Names are added to the known set even when the prototype is null, so a null
                // known set only skips this step, not the injection.
                if (known != null) { known.Add(e.Meta.Name); }
            }
        }

        public static void Refresh()
        {
            Player p = Player.m_localPlayer;
            if (p == null || UpdateAvailable == null) { return; }
            try
            {
                // Never while another tool is out.
                PieceTable t = p.GetBuildTool();
                // GetBuildTool can return null or another mod's table; IsHammer rejects both, so a
                // different tool's menu is never touched.
                if (!IsHammer(t) || KnownField == null) { return; }
                Inject(t, KnownField.GetValue(p) as HashSet<string>);
                // Rebuilds the available list after injection; calling it first would leave the
                // new pieces out until the next refresh.
                UpdateAvailable.Invoke(p, null);
            }
            catch (Exception e) { Plugin.Warn("Could not refresh the build menu: " + e.Message); }
        }

        // Asks to delete the recording whose piece is under the cursor in the build menu.
        public static void TryDeleteHovered()
        {
            if (Hud.instance == null || HoverField == null) { return; }
            // The hovered button is null when the cursor is off every piece, and then nothing is
            // asked.
            BuildUiPieceButton h = HoverField.GetValue(Hud.instance.m_buildUi) as BuildUiPieceButton;
            Piece p = h != null ? h.Piece : null;
            RecProto proto = p != null ? p.GetComponent<RecProto>() : null;
            if (proto == null) { return; }
            // A piece with RecProto but no library entry (already deleted) is ignored rather than
            // offered for deletion.
            RecEntry e = Library.Get(proto.Id);
            if (e == null) { return; }
            Dialog.Ask("DELETE RECORDING?",
                "Delete '" + e.Meta.Name + "' from the list '" + e.Meta.Category + "'? Its saved file and every placed copy are removed. This cannot be undone.",
                delegate { Library.Delete(e); });
        }

        public static void RemoveFromHammer(RecEntry e)
        {
            Player p = Player.m_localPlayer;
            PieceTable t = p != null ? p.GetBuildTool() : null;
            // Only the hammer's list is edited; if another tool is out, the prototype stays in the
            // hammer table until the next Inject run.
            if (IsHammer(t) && e.Proto != null) { t.m_pieces.Remove(e.Proto); }
        }

        public static void RemoveFavorite(RecEntry e)
        {
            if (Hud.instance == null || FavField == null || e.Proto == null) { return; }
            FavoritePieceList f = FavField.GetValue(Hud.instance.m_buildUi) as FavoritePieceList;
            // Favourites are keyed by the prototype's object name, the same key SyncFavorites adds
            // under.
            if (f != null && f.IsFavorite(e.Proto.name)) { f.RemovePiece(e.Proto.name); }
        }

        // Favorite tags (identity = category name). Sync our recordings into the list without clobbering the player's own favorites; a removed tag stays removed.
        // The synced set is kept on disk next to the recordings, so each recording is only added once.
        private static string SyncFile { get { return Path.Combine(Plugin.LocalDir, "favorites_added.txt"); } }
        private static HashSet<string> _synced;

        private static void LoadSynced()
        {
            _synced = new HashSet<string>();
            // A missing or unreadable file leaves an empty set, so every recording counts as new
            // and is added again once.
            try { if (File.Exists(SyncFile)) { foreach (string s in File.ReadAllLines(SyncFile)) { _synced.Add(s.Trim()); } } }
            catch { }
        }

        // Recording deleted: forget it and rewrite, so a later restore of the file re-adds it.
        public static void ForgetSynced(string id)
        {
            try
            {
                if (_synced == null) { LoadSynced(); }  // read the file first, so the rewrite keeps the other entries
                if (id != null) { _synced.Remove(id); }
                WriteSynced();
            }
            catch { }
        }

        // Drops ids that no recording answers to any more, so a restored backup re-adds them through SyncFavorites's normal new-id path.
        public static void SweepSynced()
        {
            try
            {
                if (!File.Exists(SyncFile)) { return; }
                string[] lines = File.ReadAllLines(SyncFile);
                List<string> keep = new List<string>();
                HashSet<string> seen = new HashSet<string>();
                foreach (string raw in lines)
                {
                    string id = raw.Trim();
                    if (id.Length == 0 || !seen.Add(id)) { continue; }
                    if (Library.Get(id) != null) { keep.Add(id); }
                }
                // Rewrites only when trimming, deduplication or dropping dead ids changed the
                // count; an unchanged file is left as is.
                if (keep.Count != lines.Length) { File.WriteAllLines(SyncFile, keep.ToArray()); }
                _synced = null;             // a later SyncFavorites reads the file fresh
            }
            catch { }
        }

        private static void WriteSynced()
        {
            List<string> keep = new List<string>(_synced);
            keep.RemoveAll(delegate(string x) { return x.Length == 0; });
            // An empty set deletes the file instead of leaving a zero-length one; LoadSynced
            // treats both as empty.
            if (keep.Count == 0) { if (File.Exists(SyncFile)) { File.Delete(SyncFile); } }
            else { File.WriteAllLines(SyncFile, keep.ToArray()); }
        }

        public static void SyncFavorites(BuildUi ui)
        {
            if (ui == null || FavField == null) { return; }
            FavoritePieceList fav = FavField.GetValue(ui) as FavoritePieceList;
            if (fav == null) { return; }
            if (_synced == null) { LoadSynced(); }
            List<string> added = new List<string>();
            foreach (RecEntry e in Library.Entries)
            {
                string id = e.Meta.Id;
                // Ids already synced are skipped even if the player removed the favourite since,
                // so a removed tag stays removed.
                if (_synced.Contains(id) || e.Proto == null) { continue; }
                string tag = e.Meta.Category;
                int ti = -1;
                // Tags are matched by display name; the first match wins when two tags share a
                // name.
                for (int i = 0; i < fav.TagCount; i++) { if (fav.GetTagDisplayName(i) == tag) { ti = i; break; } }
                if (ti < 0)
                {
                    // Empty or localized ($) categories never get a tag of their own.
                    if (string.IsNullOrWhiteSpace(tag) || tag.IndexOf('$') >= 0) { _synced.Add(id); continue; }
                    fav.AddTag(tag);
                    // AddTag appends, so the new tag's index is the last one.
                    ti = fav.TagCount - 1;
                }
                string key = e.Proto.name;
                // A piece the player already favours keeps its own tags and gains only this one.
                if (!fav.IsFavorite(key)) { fav.AddPiece(key, new HashSet<int> { ti }); } else { fav.AddPieceTag(key, ti); }
                _synced.Add(id);
                added.Add(id);
            }
            // Appends only the new ids; a failed write loses them from disk, so they are offered
            // again next session.
            if (added.Count > 0) { try { File.AppendAllLines(SyncFile, added.ToArray()); } catch { } }
        }
    }
}
