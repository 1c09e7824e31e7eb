using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    /// <summary>
    /// One entry of The Paid Actor's catalog: a creature, Odin, a raven, the
    /// Valkyrie, a trader or a build piece
    /// </summary>
    internal sealed class ActorEntry
    {
        public string Prefab;
        public string Name;
        public string Info;            // where it lives, or what it is for (used for the search)
        public ActorKind Kind;
        public bool Free;              // flies freely
        public bool Walk;              // (Free) walks and runs on the ground instead
        public ActorEntry Alias;       // the creature whose actions this entry uses
        public GameObject Go;
        /// <summary>
        /// An entry with no Alias stands for itself. The training dummy pieces point their Alias at
        /// the dummy creature and so take its actions.
        /// </summary>
        public ActorEntry Eff { get { return Alias ?? this; } }  // the creature or object a list is built from
        /// <summary>
        /// A creature and a build piece with the same prefab name get different keys, and the
        /// walking Odin differs from the flying one, e.g. "c:odin" and "c:odin:walk". Favourites
        /// are stored by this key.
        /// </summary>
        public string Key { get { return (Kind == ActorKind.Creature ? "c:" : "i:") + Prefab + (Walk ? ":walk" : ""); } }
    }

    /// <summary>
    /// One thing a kind of sel can be told to do
    /// </summary>
    internal sealed class ActorAction
    {
        public string Id;
        public string Label;
        public KeyCode Key;
        public KeyCode Default;
        public bool Special;
        public int Slot;
        public bool Secondary;
        public ItemDrop Weapon;        // attacks only
        public bool GpAlone;
        public EffectList Sound;       // sound only
        public ActorAction Mod;        // sound only: the one holding it (the page button)
        public bool IsMod;             // sound only: the one you press to open the page
    }

    internal static class ActorCatalog
    {
        private static List<ActorEntry> _all;
        private static ZNetScene _built;

        public static List<ActorEntry> All
        {
            get
            {
                // The list is built again whenever the scene instance changes, so entering another
                // world never shows prefabs from the one before.
                if (_all == null || _built != ZNetScene.instance) Build();
                return _all;
            }
        }

        /// <summary>
        /// A real name, kept the way the game dresses it up between tags, e.g.
        /// sel&lt;color=#00C0FF&gt;kel&lt;/color&gt; becomes selkel. A name that is
        /// only a translation key, or that is empty, falls back to the prefab name
        /// </summary>
        public static string Clean(string raw, string fallback)
        {
            string s = raw;
            // Any failure while localizing is ignored, and the raw text is cleaned instead.
            try { if (!string.IsNullOrEmpty(raw) && Localization.instance != null) s = Localization.instance.Localize(raw); } catch { }
            if (string.IsNullOrEmpty(s)) return fallback;

            StringBuilder sb = new StringBuilder();
            bool tag = false;
            foreach (char c in s)
            {
                if (c == '<') { tag = true; continue; }
                if (c == '>') { tag = false; continue; }
                if (!tag) sb.Append(c);
            }
            s = sb.ToString().Trim();
            // Text still starting with '$' or '[' is taken to be an untranslated key, so the
            // prefab name is shown in its place. Text that is empty once the tags are removed
            // falls back the same way.
            return s.Length == 0 || s[0] == '$' || s[0] == '[' ? fallback : s;
        }

        public static string Split(string camel)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < camel.Length; i++)
            {
                // A space goes only before an upper-case letter that follows a non-upper one, e.g.
                // "SeaMonsters" becomes "Sea Monsters". A run of capitals stays together.
                if (i > 0 && char.IsUpper(camel[i]) && !char.IsUpper(camel[i - 1])) sb.Append(' ');
                sb.Append(camel[i]);
            }
            return sb.ToString();
        }

        private static void Build()
        {
            _all = new List<ActorEntry>();
            // The current scene is recorded before the null check, so with no scene loaded the
            // empty list stays until an instance appears and differs from the null recorded here.
            _built = ZNetScene.instance;
            if (ZNetScene.instance == null) return;
            try
            {
            // every creature in the game, tame ones included
            foreach (string name in ZNetScene.instance.GetPrefabNames())
            {
                GameObject g = ZNetScene.instance.GetPrefab(name);
                if (g == null) continue;
                Character ch = g.GetComponent<Character>();
                // Players are left out, and so are prefabs without a ZNetView.
                if (ch == null || g.GetComponent<Player>() != null || g.GetComponent<ZNetView>() == null) continue;
                string info = "Faction: " + Split(ch.m_faction.ToString());
                // No group is not a real group, leave it out
                if (!string.IsNullOrEmpty(ch.m_group)) info += "   Group: " + ch.m_group;
                if (ch.m_boss) info += "   Boss";
                _all.Add(new ActorEntry { Prefab = name, Name = Clean(ch.m_name, name), Info = info, Kind = ActorKind.Creature, Go = g });
            }

            // Odin himself. His prefab carries the Odin component rather than a
            // Character, so he never made it into the creature list above
            {
                GameObject odin = ZNetScene.instance.GetPrefab("odin");
                if (odin != null && odin.GetComponent<Odin>() != null)
                    _all.Add(new ActorEntry { Prefab = "odin", Name = "Odin", Info = "The ghost of Odin   Flies freely, nothing can touch him",
                        Kind = ActorKind.Creature, Free = true, Go = odin });
            }

            // Odin, walking on the ground
            {
                GameObject odin = ZNetScene.instance.GetPrefab("odin");
                if (odin != null && odin.GetComponent<Odin>() != null)
                    _all.Add(new ActorEntry { Prefab = "odin", Name = "Odin (Walking)", Info = "Odin on his feet   Walks and runs on the ground like a player",
                        Kind = ActorKind.Creature, Free = true, Walk = true, Go = odin });
            }

            // every raven prefab and the Valkyrie, found by the components they
            // carry rather than by their names, so ones a mod adds are in too.
            // Each one that really is Munin is called Munin
            foreach (string name in ZNetScene.instance.GetPrefabNames())
            {
                GameObject g = ZNetScene.instance.GetPrefab(name);
                if (g == null) continue;
                // Raven is searched for in children, inactive ones included, because it need not
                // sit on the root object.
                Raven r = g.GetComponentInChildren<Raven>(true);
                Valkyrie v = g.GetComponent<Valkyrie>();
                if (r == null && v == null) continue;
                if (r != null)
                {
                    string nm = r.m_isMunin ? "Munin"
                        : name.ToLower().Contains("munin") ? "Munin"
                        : "Hugin";
                    // A prefab whose name contains "hugin" is always called Hugin, even when its
                    // Raven is marked as Munin.
                    if (name.ToLower().Contains("hugin")) nm = "Hugin";
                    _all.Add(new ActorEntry { Prefab = name, Name = nm, Info = "Odin's raven   Flies freely, nothing can touch it", Kind = ActorKind.Creature, Free = true, Go = g });
                }
                else
                {
                    _all.Add(new ActorEntry { Prefab = name, Name = "Valkyrie", Info = "Carries new players into the world   Flies freely", Kind = ActorKind.Creature, Free = true, Go = g });
                }
            }

            // traders. They carry no Character, so they are listed on their own
            foreach (string name in ZNetScene.instance.GetPrefabNames())
            {
                GameObject g2 = ZNetScene.instance.GetPrefab(name);
                if (g2 == null) continue;
                Trader td = g2.GetComponent<Trader>();
                // A trader that also carries a Character was already listed with the creatures, so
                // it is skipped here to avoid listing it twice.
                if (td == null || g2.GetComponent<Character>() != null) continue;
                _all.Add(new ActorEntry { Prefab = name, Name = Clean(td.m_name, name), Info = "Trader   Walks and runs on the ground like a player", Kind = ActorKind.Creature, Free = true, Walk = true, Go = g2 });
            }

            // the Valkyrie, in case ZNetScene.GetPrefabNames() did not list her
            try
            {
                bool haveV = false, haveR = false;
                // This runs after the scans above, so these fallbacks only fill gaps the prefab
                // list left.
                foreach (ActorEntry x in _all) { if (x.Name == "Valkyrie") haveV = true; if (x.Name == "Hugin" || x.Name == "Munin") haveR = true; }
                Player lp = Player.m_localPlayer;
                if (!haveV && lp != null)
                {
                    FieldInfo fv = AccessTools.Field(typeof(Player), "m_valkyrie");
                    // The field is read by reflection. Its asset is loaded through a parameterless
                    // Load, then taken from an Asset property or, failing that, an Asset field. If
                    // any of these is missing, vg stays null and nothing is added.
                    object pace = fv != null ? fv.GetValue(lp) : null;      // an AssetID
                    GameObject vg = null;
                    if (pace != null)
                    {
                        MethodInfo ml = pace.GetType().GetMethod("Load", Type.EmptyTypes);
                        if (ml != null) ml.Invoke(pace, null);
                        PropertyInfo pr = pace.GetType().GetProperty("Asset");
                        if (pr != null) vg = pr.GetValue(pace, null) as GameObject;
                        else { FieldInfo fd = pace.GetType().GetField("Asset"); if (fd != null) vg = fd.GetValue(pace) as GameObject; }
                    }
                    if (vg != null) _all.Add(new ActorEntry { Prefab = vg.name, Name = "Valkyrie", Info = "Carries new players into the world   Flies freely", Kind = ActorKind.Creature, Free = true, Go = vg });
                }

                // the ravens, if no prefab above turned up one with Raven on it:
                // the Tutorial holds the raven prefab
                if (!haveR && Tutorial.instance != null && Tutorial.instance.m_ravenPrefab != null)
                {
                    GameObject h = Tutorial.instance.m_ravenPrefab;
                    _all.Add(new ActorEntry { Prefab = h.name, Name = "Hugin", Info = "Odin's raven   Flies freely, nothing can touch it", Kind = ActorKind.Creature, Free = true, Go = h });
                }
            }
            catch (Exception rex) { Plugin.Warn("Ravens / Valkyrie could not be listed: " + rex.Message); }

            // if only one of the two ravens turned up, the other is listed as
            // the same prefab under its own name
            {
                ActorEntry hu = _all.Find(delegate(ActorEntry x) { return x.Name == "Hugin"; });
                ActorEntry mu = _all.Find(delegate(ActorEntry x) { return x.Name == "Munin"; });
                // Both names end up pointing at one prefab and one GameObject, so their actions
                // come from that one prefab.
                if (hu != null && mu == null)
                    _all.Add(new ActorEntry { Prefab = hu.Prefab, Name = "Munin", Info = hu.Info, Kind = ActorKind.Creature, Free = true, Go = hu.Go });
                else if (mu != null && hu == null)
                    _all.Add(new ActorEntry { Prefab = mu.Prefab, Name = "Hugin", Info = mu.Info, Kind = ActorKind.Creature, Free = true, Go = mu.Go });
            }

            // every build piece of every build tool, each listed once
            HashSet<string> seenPieces = new HashSet<string>();
            // Pieces come only from items that carry a build piece table, such as hammers and
            // hoes.
            if (ObjectDB.instance != null)
                foreach (GameObject io in ObjectDB.instance.m_items)
                {
                    ItemDrop d = io != null ? io.GetComponent<ItemDrop>() : null;
                    PieceTable pt = d != null && d.m_itemData != null && d.m_itemData.m_shared != null ? d.m_itemData.m_shared.m_buildPieces : null;
                    if (pt == null) continue;
                    foreach (GameObject pg in pt.m_pieces)
                    {
                        // Add returns false for a name already seen, so a piece shared by several
                        // tools is listed once.
                        if (pg == null || !seenPieces.Add(pg.name)) continue;
                        Piece p = pg.GetComponent<Piece>();
                        // The entry uses the ZNetScene prefab, and a piece the scene does not know
                        // is left out.
                        GameObject live = ZNetScene.instance.GetPrefab(pg.name);
                        if (p == null || live == null) continue;
                        _all.Add(new ActorEntry { Prefab = pg.name, Name = Clean(p.m_name, pg.name), Info = "Build piece   Category: " + Split(p.m_category.ToString()), Kind = ActorKind.Item, Go = live });
                    }
                }
            }
            catch (Exception ex) { Plugin.Warn("Could not list everything for The Paid Actor: " + ex.Message); }

            // the training dummy pieces act as the training dummy creature
            ActorEntry dummy = _all.Find(delegate(ActorEntry x) { return x.Kind == ActorKind.Creature && !x.Free && x.Go != null && x.Prefab.IndexOf("dummy", StringComparison.OrdinalIgnoreCase) >= 0 && x.Go.GetComponent<Character>() != null && x.Go.GetComponent<Character>().m_faction == Character.Faction.TrainingDummy; });
            if (dummy != null)
                foreach (ActorEntry x in _all)
                    if (x.Kind == ActorKind.Item && x.Prefab.IndexOf("TrainingDummy", StringComparison.OrdinalIgnoreCase) >= 0)
                        x.Alias = dummy;

            // two things can be called the same thing (a statue and a creature, two
            // weapons), so the ones that share a name get told apart by what they are
            Dictionary<string, int> counts = new Dictionary<string, int>();
            // Names are counted per kind, so only a clash within creatures or within items gets a
            // prefab suffix.
            foreach (ActorEntry e in _all) { int c; counts.TryGetValue(e.Kind + e.Name, out c); counts[e.Kind + e.Name] = c + 1; }
            foreach (ActorEntry e in _all)
                if (counts[e.Kind + e.Name] > 1 && !e.Name.Contains(e.Prefab)) e.Name = e.Name + " (" + e.Prefab + ")";
            Plugin.Dbg("The Paid Actor: " + _all.Count + " things listed.");
        }
    }

    /// <summary>
    /// The entries that should turn up at the top of the list, kept by their
    /// key, so a creature and an object carrying the same prefab name are not
    /// one and the same favourite
    /// </summary>
    internal static class ActorFavs
    {
        private static HashSet<string> _set;
        private static string FilePath { get { return Path.Combine(Plugin.LocalDir, "actor_favourites.txt"); } }

        private static void Load()
        {
            _set = new HashSet<string>();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string l in File.ReadAllLines(FilePath))
                        if (l.Trim().Length > 0) _set.Add(l.Trim());
            }
            catch { }
        }
        /// <summary>
        /// The file is read once, on first use. A missing or unreadable file gives an empty set.
        /// </summary>
        public static bool Is(ActorEntry e) { if (_set == null) Load(); return _set.Contains(e.Key); }
        public static void Toggle(ActorEntry e)
        {
            if (_set == null) Load();
            // Add returns false when the key is already there, so a second toggle removes it.
            if (!_set.Add(e.Key)) _set.Remove(e.Key);
            // The whole set is rewritten on each toggle. If writing fails, the change still holds
            // in memory until the game closes.
            try { File.WriteAllLines(FilePath, new List<string>(_set).ToArray()); } catch { }
        }
    }

    /// <summary>
    /// The keys bound to each prefab's actions, in place of the defaults. Only
    /// keys that differ from the default are kept, one line per prefab and
    /// action, in a plain file
    /// </summary>
    internal static class ActorKeys
    {
        private static Dictionary<string, KeyCode> _map;
        private static string FilePath { get { return Path.Combine(Plugin.LocalDir, "actor_keys.txt"); } }

        private static void Load()
        {
            _map = new Dictionary<string, KeyCode>();
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string l in File.ReadAllLines(FilePath))
                {
                    string[] b = l.Split('|');
                    // Each line is prefab|id|KeyCode name. Lines with another field count are
                    // skipped, and so are key names that do not parse. A later line for the same
                    // pair replaces an earlier one.
                    if (b.Length != 3) continue;
                    try { _map[b[0] + "|" + b[1]] = (KeyCode)Enum.Parse(typeof(KeyCode), b[2]); } catch { }
                }
            }
            catch { }
        }
        public static KeyCode Get(string prefab, string id, KeyCode fallback)
        {
            if (_map == null) Load();
            KeyCode k;
            // The lookup uses the same "prefab|id" joining as the file, e.g. "Troll|a0".
            return _map.TryGetValue(prefab + "|" + id, out k) ? k : fallback;
        }
        public static void Set(string prefab, string id, KeyCode key, KeyCode def)
        {
            if (_map == null) Load();
            // Binding back to the default removes the line, so the file only ever holds keys that
            // were changed.
            if (key == def) _map.Remove(prefab + "|" + id); else _map[prefab + "|" + id] = key;
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, KeyCode> p in _map) lines.Add(p.Key + "|" + p.Value.ToString());
                File.WriteAllLines(FilePath, lines.ToArray());
            }
            catch { }
        }
    }

    /// <summary>
    /// Everything a kind of sel can be told to do, the attacks being the ones
    /// its weapons have and the sounds being the voices its prefab carries
    /// </summary>
    internal static class ActorActions
    {
        public static string KeyName(KeyCode k)
        {
            switch (k)
            {
                case KeyCode.None: return "-";
                case KeyCode.Mouse0: return "LMB";
                case KeyCode.Mouse1: return "RMB";
                case KeyCode.Mouse2: return "MMB";
                case KeyCode.LeftShift: case KeyCode.RightShift: return "Shift";
                case KeyCode.LeftControl: case KeyCode.RightControl: return "Ctrl";
                case KeyCode.LeftAlt: case KeyCode.RightAlt: return "Alt";
                case KeyCode.LeftCommand: case KeyCode.RightCommand: return "Cmd";
                default:
                    string s = k.ToString();
                    // "Alpha1" shows as "1", and "Keypad5" shows as "Num5".
                    if (s.StartsWith("Alpha")) s = s.Substring(5);
                    else if (s.StartsWith("Keypad")) s = "Num" + s.Substring(6);
                    return s;
            }
        }

        public static string Pretty(string s)
        {
            StringBuilder sb = new StringBuilder();
            bool up = true;
            foreach (char ch in s)
            {
                // Underscores and spaces become single spaces and start a capital, e.g.
                // "wood_wall" becomes "Wood Wall". Any other letter keeps its case.
                if (ch == '_' || ch == ' ') { sb.Append(' '); up = true; }
                else { sb.Append(up ? char.ToUpperInvariant(ch) : ch); up = false; }
            }
            return sb.ToString().Trim();
        }

        private static KeyCode Digit(int i)
        {
            if (i < 0) return KeyCode.None;
            // Slots 0 to 8 take keys 1 to 9, and slot 9 takes 0, in keyboard order. Slots 10 to 18
            // take keypad 1 to 9, and slot 19 takes keypad 0. Any other slot gets no key.
            if (i <= 9) return i == 9 ? KeyCode.Alpha0 : (KeyCode)((int)KeyCode.Alpha1 + i);
            if (i <= 19) return i == 19 ? KeyCode.Keypad0 : (KeyCode)((int)KeyCode.Keypad1 + (i - 10));
            return KeyCode.None;
        }

        /// <summary>
        /// Every weapon a character can be given that has both an attack and a
        /// second one set up: its default items, random weapons, random sets,
        /// random items and its unarmed weapon
        /// </summary>
        public static List<ItemDrop> Weapons(Humanoid h)
        {
            List<ItemDrop> found = new List<ItemDrop>();
            System.Action<GameObject> add = delegate(GameObject g)
            {
                if (g == null) return;
                ItemDrop d = g.GetComponent<ItemDrop>();
                if (d == null || d.m_itemData == null || d.m_itemData.m_shared == null) return;
                // A weapon must have both attack objects set, and at least one of them must be
                // usable.
                if (d.m_itemData.m_shared.m_attack == null || d.m_itemData.m_shared.m_secondaryAttack == null) return;
                if (!d.m_itemData.HavePrimaryAttack() && !d.m_itemData.HaveSecondaryAttack()) return;
                // The same ItemDrop can turn up in several sources, and it is kept once.
                if (!found.Contains(d)) found.Add(d);
            };
            if (h.m_defaultItems != null) foreach (GameObject g in h.m_defaultItems) add(g);
            if (h.m_randomWeapon != null) foreach (GameObject g in h.m_randomWeapon) add(g);
            if (h.m_randomSets != null) foreach (Humanoid.ItemSet set in h.m_randomSets) if (set != null && set.m_items != null) foreach (GameObject g in set.m_items) add(g);
            if (h.m_randomItems != null) foreach (Humanoid.RandomItem r2 in h.m_randomItems) if (r2 != null) add(r2.m_prefab);
            // the bare fists a creature fights with when it has no weapon
            if (h.m_unarmedWeapon != null) add(h.m_unarmedWeapon.gameObject);
            return found;
        }

        private static bool IsSpecial(ItemDrop.ItemData.SharedData sh)
        {
            // A weapon counts as special when the AI waits 8 seconds or more between uses, when
            // the AI only uses it below full health, or when it is not aimed at an enemy.
            return sh.m_aiAttackInterval >= 8f || sh.m_aiMaxHealthPercentage < 0.999f || sh.m_aiTargetType != ItemDrop.ItemData.AiTarget.Enemy;
        }

        /// <summary>
        /// Only the effects that are sound: a copy of the list keeping the
        /// enabled effects with a ZSFX, and dropping ragdolls, projectiles and
        /// area effects
        /// </summary>
        private static EffectList VoiceOnly(EffectList l)
        {
            // A null result means nothing audible, and the caller then adds no row.
            if (l == null || l.m_effectPrefabs == null) return null;
            List<EffectList.EffectData> keep = new List<EffectList.EffectData>();
            foreach (EffectList.EffectData e in l.m_effectPrefabs)
            {
                if (e == null || e.m_prefab == null || !e.m_enabled) continue;
                // Ragdolls, projectiles and area effects are dropped even when they carry a sound,
                // because playing them would spawn more than a voice.
                if (e.m_prefab.GetComponentInChildren<ZSFX>(true) == null) continue;
                if (e.m_prefab.GetComponentInChildren<Ragdoll>(true) != null) continue;
                if (e.m_prefab.GetComponent<Projectile>() != null || e.m_prefab.GetComponent<Aoe>() != null) continue;
                keep.Add(e);
            }
            // The result is a new list, and the prefab's own EffectList is left untouched.
            return keep.Count == 0 ? null : new EffectList { m_effectPrefabs = keep.ToArray() };
        }

        public static List<KeyValuePair<string, EffectList>> Voices(GameObject prefab)
        {
            List<KeyValuePair<string, EffectList>> found = new List<KeyValuePair<string, EffectList>>();
            if (prefab == null) return found;
            System.Action<string, EffectList> add = delegate(string n, EffectList l)
            {
                EffectList v = VoiceOnly(l);
                if (v != null) found.Add(new KeyValuePair<string, EffectList>(n, v));
            };
            BaseAI ai = prefab.GetComponent<BaseAI>();
            MonsterAI mon = ai as MonsterAI;
            Character ch = prefab.GetComponent<Character>();
            // listed only when the prefab has one of its own, so a creature
            // that is all silence lists nothing rather than a row of them
            if (ai != null) { add("Idle", ai.m_idleSound); add("Alert", ai.m_alertedEffects); }
            if (mon != null) { add("Wake up", mon.m_wakeupEffects); add("Sleep", mon.m_sleepEffects); }
            if (ch != null) { add("Pain", ch.m_hitEffects); add("Death", ch.m_deathEffects); }
            return found;
        }

        private static string ItemName(ItemDrop d)
        {
            // An item whose shared name cleans to nothing falls back to its prefab name, tidied
            // up.
            return ActorCatalog.Clean(d.m_itemData.m_shared.m_name, Pretty(d.name));
        }

        /// <summary>
        /// Everything a kind of sel can be told to do, with the key each one is
        /// to be told by, in the order the controls are to be laid out. Objects
        /// and flyers turn (and ravens can be shown); creatures get their
        /// attacks (ordinary first, then special), waking, flying and sounds.
        /// A walker gets none of this
        /// </summary>
        public static List<ActorAction> For(ActorEntry e)
        {
            List<ActorAction> list = new List<ActorAction>();
            if (e == null) return list;
            // The alias is followed first, so aliased pieces get the creature's attacks and key
            // bindings.
            e = e.Eff;
            // A walker gets no actions here, the trader and the walking Odin among them.
            if (e.Walk) return list;
            if (e.Kind == ActorKind.Item || e.Free)
            {
                // an object, and a creature that only ever flies: left and
                // right turn it where it is
                list.Add(new ActorAction { Id = "rotl", Label = "Turn left", Default = KeyCode.Q });
                list.Add(new ActorAction { Id = "rotr", Label = "Turn right", Default = KeyCode.E });
                // a raven can be made to appear, or kept showing
                if (e.Go != null && e.Go.GetComponentInChildren<Raven>(true) != null)
                {
                    list.Add(new ActorAction { Id = "appear", Label = "Make it appear", Default = KeyCode.R });
                    list.Add(new ActorAction { Id = "keepvis", Label = "Keep it showing (on / off)", Default = KeyCode.T });
                }
            }
            else
            {
                Humanoid hd = e.Go != null ? e.Go.GetComponent<Humanoid>() : null;
                List<ItemDrop> weapons = hd != null ? Weapons(hd) : new List<ItemDrop>();
                List<ActorAction> ord = new List<ActorAction>();
                List<ActorAction> spe = new List<ActorAction>();
                // two items can carry the same name, so the ones that share a
                // name are told apart by their prefab
                Dictionary<string, int> counts = new Dictionary<string, int>();
                foreach (ItemDrop d in weapons) { string n0 = ItemName(d); int c; counts.TryGetValue(n0, out c); counts[n0] = c + 1; }
                foreach (ItemDrop d in weapons)
                {
                    ItemDrop.ItemData.SharedData sh = d.m_itemData.m_shared;
                    string nm = ItemName(d);
                    // Duplicate names get the prefab appended, e.g. two "Club" items become "Club
                    // [Club A]" and "Club [Club B]".
                    if (counts[nm] > 1 || nm.Length == 0) nm = nm + " [" + Pretty(d.name) + "]";
                    bool sp = IsSpecial(sh);
                    List<ActorAction> hand = sp ? spe : ord;
                    // A weapon yields one action per usable attack, so a weapon with both attacks
                    // takes two slots.
                    if (d.m_itemData.HavePrimaryAttack()) hand.Add(new ActorAction { Weapon = d, Label = nm, Special = sp });
                    if (d.m_itemData.HaveSecondaryAttack()) hand.Add(new ActorAction { Weapon = d, Label = nm + " (second attack)", Special = sp, Secondary = true });
                }
                // Ordinary and special attacks number their slots separately, so both begin at key
                // 1. Specials are told apart by the GP prefix instead.
                for (int i = 0; i < ord.Count; i++) { ord[i].Slot = i; ord[i].Id = "a" + i; ord[i].Default = Digit(i); }
                for (int i = 0; i < spe.Count; i++)
                {
                    spe[i].Slot = i; spe[i].Id = "s" + i; spe[i].Default = Digit(i);
                    // a lone special needs only the GP key
                    spe[i].GpAlone = spe.Count == 1;
                    spe[i].Label = "Special: " + spe[i].Label;
                }
                list.AddRange(ord);
                list.AddRange(spe);

                // a sleeping creature can be woken on a key
                MonsterAI mon = e.Go != null ? e.Go.GetComponent<MonsterAI>() : null;
                if (mon != null && mon.m_sleeping)
                    list.Add(new ActorAction { Id = "wake", Label = "Wake up from sleep", Default = Digit(ord.Count) });

                // a random flyer can be made to take off and land, on a double
                // tap so a stray press does not send it up
                BaseAI ai = e.Go != null ? e.Go.GetComponent<BaseAI>() : null;
                if (ai != null && ai.m_randomFly)
                    list.Add(new ActorAction { Id = "fly", Label = "Take off / land (tap twice)", Default = KeyCode.Space });

                // its voices, one key each, played while the page button is held
                var voices = Voices(e.Go);
                if (voices.Count > 0)
                {
                    // Q is also the turn key, but only for objects and flyers, and those never
                    // reach this branch.
                    ActorAction mod = new ActorAction { Id = "sndmod", Label = "Hold for sounds", Default = KeyCode.Q, IsMod = true };
                    list.Add(mod);
                    for (int i = 0; i < voices.Count; i++)
                        list.Add(new ActorAction { Id = "snd" + i, Label = voices[i].Key + " sound", Default = Digit(i), Sound = voices[i].Value, Mod = mod });
                }
            }

            // Bindings are looked up by the effective prefab, so the dummy pieces share the dummy
            // creature's keys.
            foreach (ActorAction a in list) a.Key = ActorKeys.Get(e.Prefab, a.Id, a.Default);
            return list;
        }

        /// <summary>
        /// What a control is called where it is written there beside it
        /// </summary>
        public static string KeyText(ActorAction a)
        {
            // taking off and landing is a double tap
            if (a.Id == "fly") return KeyName(a.Key) + " x2";
            // Specials are shown as GP, plus the key when there is more than one.
            if (a.Special) return a.GpAlone ? "GP" : "GP + " + KeyName(a.Key);
            // A sound shows its page button first, e.g. "Q + 1".
            if (a.Sound != null && a.Mod != null) return KeyName(a.Mod.Key) + " + " + KeyName(a.Key);
            return KeyName(a.Key);
        }
    }
}
