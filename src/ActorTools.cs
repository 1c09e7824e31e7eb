using System;
using System.Collections.Generic;
using System.Reflection;
using static Quariza.ContentTools.LoopPieces;
using UnityEngine;
namespace Quariza.ContentTools
{
    // The Paid Actor's tools: the build hammer, the hoe and the cultivator held in the creature's
    // hand while the player uses them. The tool is the player's real item; the creature shows
    // either the game's own copy of it in its hand or a copy of the prefab, scaled with the creature.
    internal static class ActorTools
    {
        public static ToolKind Mode = ToolKind.None;
        public static ToolKind Wanted = ToolKind.None;
        private static GameObject _visual;
        private static ItemDrop.ItemData _added;
        private static ItemDrop.ItemData _held;
        private static ItemDrop.ItemData _prevRight;
        private static ItemDrop.ItemData _prevLeft;
        private static ItemDrop.ItemData _mobItem;
        private static ItemDrop.ItemData _mobAdded;
        private static FieldInfo _rightInst;
        // Where the copy's head points in its own space, found from its geometry when it is made.
        private static Vector3 _headLocal = Vector3.up;
        private static bool _fitted;
        // The game's copy already moved into the palm, so it is moved only once.
        private static GameObject _gripShifted;
        private static float _hideAt;
        private static readonly string[] HandMadeNames = { "Troll", "Troll_Summoned" };
        private static readonly List<Renderer> Hidden = new List<Renderer>();
        private static readonly List<Light> HiddenLights = new List<Light>();
        private static readonly string[] WeaponWords = { "sword", "staff", "club", "axe", "spear",
            "bow", "mace", "knife", "dagger", "weapon", "shield", "sheath", "scabbard", "quiver",
            "torch", "halberd", "pike", "claymore", "flail" };
        internal static int ToggledFrame = -1;
        private static readonly string[] Names = { "", "Hammer", "Hoe", "Cultivator" };
        public static string Label(ToolKind k)
        {
            switch (k)
            {
                case ToolKind.Hammer: return "Is using a build hammer";
                case ToolKind.Hoe: return "Is using a hoe";
                case ToolKind.Cultivator: return "Is using a cultivator";
                default: return "";
            }
        }

        // The live item for this prefab in the inventory (equipped or not), if any.
        private static ItemDrop.ItemData Find(Inventory inv, GameObject prefab)
        {
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (it != null && it.m_dropPrefab != null &&
                    (it.m_dropPrefab == prefab || it.m_dropPrefab.name == prefab.name))
                    return it;
            return null;
        }

        // Switch a tool on or off (off when it is the one already on). The tool is the player's
        // real item, taken from the inventory or made there and equipped; what the creature held
        // goes back when the tool is taken away.
        public static string Set(ToolKind k)
        {
            Player p = Player.m_localPlayer;
            Character mob = Actor.Mob;
            if (p == null || !Actor.Active || mob == null) return "Become a creature first, then switch a tool on.";
            if (Actor.Entry != null && Actor.Entry.Free) return "Visitors cannot use tools.";
            if (NoTools(mob)) return "This one has no way to hold a tool.";
            // Asking again for the tool already on switches it off.
            if (k == Mode) k = ToolKind.None;
            // Whatever was on before is undone first, so only one tool is ever set up at once.
            Reset();
            if (k == ToolKind.None) return null;
            try
            {
                GameObject prefab = ObjectDB.instance != null
                    ? ObjectDB.instance.GetItemPrefab(Names[(int)k]) : null;
                if (prefab == null) return "There is no " + Names[(int)k].ToLowerInvariant() + " in this version of the game.";
                Inventory inv = p.GetInventory();
                ItemDrop.ItemData item = Find(inv, prefab);
                if (item == null)
                {
                    item = p.PickupPrefab(prefab, 0, false);
                    // Only an item made here is recorded, so Reset removes that one and leaves a
                    // tool the player already owned.
                    _added = item;
                }
                if (item == null) return "Your character could not take the " + Names[(int)k].ToLowerInvariant() + ".";
                if (!p.IsItemEquiped(item)) p.EquipItem(item, false);
                // Equipping can fail in some states; Reset then gives back anything made above.
                if (!p.IsItemEquiped(item)) { Reset(); return "The tool could not be held right now (try again on the ground)."; }
                _held = item;
                // the hand holds only the tool: what it held goes back when the tool is taken
                Humanoid mh = mob as Humanoid;
                if (mh != null)
                {
                    _prevRight = mh.RightItem;
                    _prevLeft = mh.LeftItem;
                    // Their old items are kept so Reset can equip them again.
                    if (_prevRight != null) mh.UnequipItem(_prevRight, false);
                    if (_prevLeft != null) mh.UnequipItem(_prevLeft, false);
                }
                EmoteAnim anim = mob.GetComponent<EmoteAnim>();
                if (anim == null) anim = mob.gameObject.AddComponent<EmoteAnim>();
                // The emote's right hand is matched to the game's weapon hand so both place things
                // at the same bone.
                anim.MatchRightHand(GameHand(mh));
                _fitted = false;
                // The game shows its own copy of the tool in the hand where it can; otherwise
                // a copy of the prefab is put there.
                if (HandMade(mob) || !HoldWithGame(mh, prefab)) Attach(mob, prefab);
                Mode = k;
                return null;
            }
            catch (Exception e)
            {
                Plugin.Warn("Tools: " + e);
                Reset();
                return "The tool could not be switched on (see the log).";
            }
        }

        // How much taller than a player the creature is, from its collider, kept between 1 and 4.
        private static float SizeFactor(Character mob)
        {
            float height = 1.8f;
            Collider c = mob != null ? mob.GetComponent<Collider>() : null;
            if (c != null) height = c.bounds.size.y;
            // 1.8 m is taken as a player's height. Example: a 3.6 m collider gives 2; anything
            // shorter than a player gives 1, anything over 7.2 m gives 4.
            return Mathf.Clamp(height / 1.8f, 1f, 4f);
        }

        private static bool NoTools(Character mob)
        {
            return mob != null && mob.name.Replace("(Clone)", "").Trim() == "TrollFrost";
        }

        // Creature kinds that always get the copy of the prefab, put in their own weapon hand.
        private static bool HandMade(Character mob)
        {
            if (mob == null) return false;
            string trimmed = mob.name.Replace("(Clone)", "").Trim();
            foreach (string n in HandMadeNames) if (trimmed == n) return true;
            return false;
        }

        private static Transform GameHand(Humanoid h)
        {
            VisEquipment vis = h != null ? h.GetComponent<VisEquipment>() : null;
            return vis != null ? vis.m_rightHand : null;
        }

        // Gives the creature the tool as an item of its own and equips it, so the game shows it
        // in the creature's right hand.
        private static bool HoldWithGame(Humanoid h, GameObject prefab)
        {
            try
            {
                if (h == null || GameHand(h) == null) return false;
                Inventory inv = h.GetInventory();
                ItemDrop.ItemData item = Find(inv, prefab);
                if (item == null)
                {
                    // The item is added to the creature's own inventory only when it lacks one,
                    // and only that one is recorded to be removed.
                    if (!inv.AddItem(prefab, 1)) return false;
                    item = Find(inv, prefab);
                    _mobAdded = item;
                }
                if (item == null) return false;
                if (!h.EquipItem(item, false))
                {
                    // An item added but not equipped is taken away again.
                    DropMobItem(h);
                    return false;
                }
                _mobItem = item;
                Plugin.Dbg("The Paid Actor: the " + prefab.name + " is held with the creature's own hand (" + GameHand(h).name + ").");
                return true;
            }
            catch (Exception e)
            {
                Plugin.Warn("Tools: the creature could not hold the tool the way the game does: " + e.Message);
                DropMobItem(h);
                return false;
            }
        }

        private static void DropMobItem(Humanoid h)
        {
            try
            {
                if (h != null && _mobItem != null && h.IsItemEquiped(_mobItem)) h.UnequipItem(_mobItem, false);
                // Only an item added here is removed; one the creature already had stays.
                if (h != null && _mobAdded != null) h.GetInventory().RemoveItem(_mobAdded);
            }
            catch (Exception e) { Plugin.Warn("Tools: " + e.Message); }
            _mobItem = null;
            _mobAdded = null;
        }

        // The instance the game is showing in the creature's right hand.
        private static GameObject GameInstance()
        {
            Humanoid h = Actor.Mob as Humanoid;
            VisEquipment vis = h != null ? h.GetComponent<VisEquipment>() : null;
            if (vis == null) return null;
            // The field is looked up once by reflection and kept.
            if (_rightInst == null) _rightInst = typeof(VisEquipment)
                .GetField("m_rightItemInstance", BindingFlags.NonPublic | BindingFlags.Instance);
            return _rightInst != null ? _rightInst.GetValue(vis) as GameObject : null;
        }

        // The direction the tool's head points in its own space: the longest axis of the box
        // around its meshes, towards the end the box leans to.
        private static Vector3 HeadOf(GameObject g)
        {
            bool any = false;
            Vector3 mn = Vector3.zero, mx = Vector3.zero;
            foreach (Renderer r in g.GetComponentsInChildren<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                Mesh mesh = null;
                MeshFilter mf = r.GetComponent<MeshFilter>();
                if (mf != null) mesh = mf.sharedMesh;
                else if (r is SkinnedMeshRenderer sk) mesh = sk.sharedMesh;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = b.center + new Vector3(
                        (i & 1) == 0 ? -b.extents.x : b.extents.x,
                        (i & 2) == 0 ? -b.extents.y : b.extents.y,
                        (i & 4) == 0 ? -b.extents.z : b.extents.z);
                    // Corners are carried into the tool root's space, so child meshes with their
                    // own transforms all land in one box.
                    Vector3 p = g.transform.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any) { mn = mx = p; any = true; }
                    else { mn = Vector3.Min(mn, p); mx = Vector3.Max(mx, p); }
                }
            }
            // With no mesh to measure, up is taken as the head.
            if (!any) return Vector3.up;
            Vector3 size = mx - mn, mid = (mx + mn) * 0.5f;
            // Ties go to the earlier axis: x before y, y before z.
            int axis = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
            // A centre more than 3% of the box's length on the negative side of the origin makes
            // the head point that way; a box about centred counts as positive. Example: size 1.2
            // on y with centre -0.1 is beyond -0.036, so the head is -y.
            float sign = mid[axis] < -0.03f * size[axis] ? -1f : 1f;
            Vector3 dir = Vector3.zero;
            dir[axis] = sign;
            Plugin.Dbg("The Paid Actor: tool box " + size.ToString("0.00") + ", centre " + mid.ToString("0.00")
                + ": it points along axis " + axis + (sign < 0 ? " (negative)" : "") + ".");
            return dir;
        }

        // Once the hold animation has settled, turns the tool so its head points forward and up
        // from the creature. Where the game shows no tool in the creature's hand, the copy of the
        // prefab is put there instead.
        private static void Fit(Character mob)
        {
            EmoteAnim anim = mob != null ? mob.GetComponent<EmoteAnim>() : null;
            if (anim == null || anim.Current != "toolhold")
            {
                _fitted = false;
                return;
            }
            // The tool is turned only once per hold, and only after the hold animation has run
            // 0.45 s, so the hand has reached its pose before the direction is measured.
            if (_fitted || anim.Age < 0.45f) return;
            GameObject g = _visual != null ? _visual : GameInstance();
            if (g == null)
            {
                Humanoid h = mob as Humanoid;
                if (_mobItem != null && _visual == null && h != null)
                {
                    Plugin.Dbg("The Paid Actor: the game showed no tool in this creature's hand; it is put there by hand.");
                    DropMobItem(h);
                    // The tool's own prefab is tried first, then the one named for the current
                    // mode.
                    GameObject g2 = ObjectDB.instance != null && _held != null
                        ? ObjectDB.instance.GetItemPrefab(_held.m_dropPrefab != null ? _held.m_dropPrefab.name
                            : Names[(int)Mode]) : null;
                    if (g2 == null) g2 = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(Names[(int)Mode]) : null;
                    if (g2 != null) Attach(mob, g2);
                }
                // After a copy is attached, fitting waits for a later frame; when none could be
                // made, it stops trying.
                _fitted = _visual == null;
                return;
            }
            Vector3 head;
            if (_visual != null)
                head = _headLocal;
            else
                head = HeadOf(g);
            Vector3 dirWorld = g.transform.TransformDirection(head);
            // forward and up from the creature
            Vector3 want = (mob.transform.forward * 0.8f + mob.transform.up * 0.6f).normalized;
            float turn = Vector3.Angle(dirWorld, want);
            // The game's own copy is turned only when it is more than 35 degrees off, or for the
            // creature kinds named here; the copy of the prefab is always turned.
            bool fit = _visual != null || turn > 35f || mob.name.ToLowerInvariant().Contains("dverger") || GripCreature(mob);
            if (fit)
                g.transform.rotation = Quaternion.FromToRotation(dirWorld, want) * g.transform.rotation;
            if (fit && _visual != null && HandMade(mob))
            {
                Vector3 shift = PalmShift(GameHand(mob as Humanoid));
                // The twist axis is across both the head and the way into the palm, so the 40
                // degree turn leans the head over the palm.
                Vector3 twist = Vector3.Cross(g.transform.TransformDirection(_headLocal), shift);
                // Both vectors must be non-zero, or the axis would have no direction.
                if (shift.sqrMagnitude > 1e-6f && twist.sqrMagnitude > 1e-6f)
                    g.transform.rotation = Quaternion.AngleAxis(40f, twist.normalized) * g.transform.rotation;
            }
            // the game's own copy is moved into the palm for creatures that grip
            if (_visual == null && GripCreature(mob) && g != _gripShifted)
            {
                Vector3 shift = PalmShift(GameHand(mob as Humanoid));
                g.transform.position += shift;
                _gripShifted = g;
                Plugin.Dbg("The Paid Actor: the grip was moved " + shift.magnitude.ToString("0.00") + " m into the palm.");
            }
            Plugin.Dbg("The Paid Actor: the tool was " + turn.ToString("0") + " degrees away from pointing forward-up and was "
                + (fit ? "turned" : "left as the game holds it") + ".");
            _fitted = true;
        }

        // Creature kinds whose grip needs the tool moved into the palm.
        private static bool GripCreature(Character mob)
        {
            string n = mob != null ? mob.name.ToLowerInvariant() : "";
            return n.Contains("troll") || n.Contains("fenring") || n.Contains("cultist")
                || n.Contains("greydwarf");
        }

        // The way from the hand bone into the palm: half the average offset of the hand's other
        // children (the fingers), or a fifth of the bone from its parent when there are none,
        // at most 0.6 m.
        private static Vector3 PalmShift(Transform hand)
        {
            if (hand == null) return Vector3.zero;
            Vector3 fingers = Vector3.zero;
            int counted = 0;
            for (int i = 0; i < hand.childCount; i++)
            {
                Transform kid = hand.GetChild(i);
                string kn = kid.name.ToLowerInvariant();
                if (kn.Contains("attach") || kn.Contains("weapon") || kn.Contains("effect"))
                    continue;                         // attach points, weapons and effects
                if (kid == (_visual != null ? _visual.transform : null) || UnderTool(kid))
                    continue;                         // nor the tool itself
                fingers += kid.position - hand.position;
                counted++;
            }
            Vector3 shift = Vector3.zero;
            // Example: two fingers at (0.2,0,0) and (0,0.2,0) from the bone average (0.1,0.1,0);
            // half of that is (0.05,0.05,0).
            if (counted > 0) shift = fingers / counted * 0.5f;
            else if (hand.parent != null) shift = (hand.position - hand.parent.position) * 0.2f;
            // Long bones on large creatures could otherwise push the tool well out of the hand.
            if (shift.magnitude > 0.6f) shift = shift.normalized * 0.6f;
            return shift;
        }

        private static bool UnderTool(Transform t)
        {
            GameObject g = GameInstance();
            return (_visual != null && t.IsChildOf(_visual.transform))
                || (g != null && t.IsChildOf(g.transform));
        }

        // Twice a second, hides what the creature's hands hold besides the tool, its meshes with
        // weapon names and the lights in its hands; ShowHeld puts them back.
        private static void HideHeld(Character mob)
        {
            // Hiding runs at most every half second, since it walks every renderer of the
            // creature.
            if (Time.time < _hideAt) return;
            _hideAt = Time.time + 0.5f;
            List<Transform> hands = new List<Transform>();
            Humanoid h = mob as Humanoid;
            VisEquipment vis = h != null ? h.GetComponent<VisEquipment>() : null;
            if (vis != null)
            {
                if (vis.m_rightHand != null) hands.Add(vis.m_rightHand);
                if (vis.m_leftHand != null) hands.Add(vis.m_leftHand);
            }
            EmoteAnim anim = mob.GetComponent<EmoteAnim>();
            if (anim != null)
            {
                Transform a = anim.RightHand(), b = anim.LeftHand();
                if (a != null) hands.Add(a);
                if (b != null) hands.Add(b);
            }
            foreach (Transform hand in hands)
                foreach (Renderer r in hand.GetComponentsInChildren<Renderer>(true))
                    HideOne(r, true);
            bool handMade = HandMade(mob);
            foreach (Renderer r in mob.GetComponentsInChildren<MeshRenderer>(true))
            {
                string n = (r.name + " " + (r.transform.parent != null ? r.transform.parent.name : "")).ToLowerInvariant();
                // Names are matched on the renderer and its parent, so a weapon mesh under a named
                // holder is hidden too.
                foreach (string w in WeaponWords) if (n.Contains(w)) { HideOne(r, false); break; }
                // the logs and branches these creatures carry
                if (handMade && (n.Contains("log") || n.Contains("branch"))) HideOne(r, false);
            }
            // its lamp light in the hand would stay on
            foreach (Transform hand in hands)
                foreach (Light lt in hand.GetComponentsInChildren<Light>(true))
                    if (lt.enabled && !UnderTool(lt.transform)) { lt.enabled = false; HiddenLights.Add(lt); }
        }

        private static void HideOne(Renderer r, bool handJoint)
        {
            if (r == null || !r.enabled) return;
            // Skinned meshes are never hidden, as they are usually the creature's body.
            if (r is SkinnedMeshRenderer && handJoint) return;
            if (r is SkinnedMeshRenderer) return;
            if (UnderTool(r.transform)) return;
            r.enabled = false;
            // Everything hidden is kept so ShowHeld can turn exactly that back on.
            Hidden.Add(r);
        }

        private static void ShowHeld()
        {
            foreach (Renderer r in Hidden) if (r != null) r.enabled = true;
            foreach (Light lt in HiddenLights) if (lt != null) lt.enabled = true;
            Hidden.Clear();
            HiddenLights.Clear();
        }

        // Keeps the game's own copy of the tool in the creature's hand at the creature's size,
        // undoing the hand's scale.
        private static void FixGameScale()
        {
            if (_mobItem == null) return;
            Humanoid h = Actor.Mob as Humanoid;
            VisEquipment vis = h != null ? h.GetComponent<VisEquipment>() : null;
            if (vis == null || vis.m_rightHand == null) return;
            if (_rightInst == null) _rightInst = typeof(VisEquipment).GetField(
                "m_rightItemInstance", BindingFlags.NonPublic | BindingFlags.Instance);
            GameObject g = _rightInst != null ? _rightInst.GetValue(vis) as GameObject : null;
            if (g == null) return;
            Vector3 hs = vis.m_rightHand.lossyScale;
            float sf = SizeFactor(h);
            // Dividing by the hand's world scale cancels it, so the tool ends at the size factor
            // alone. Example: hand scale 0.5 and factor 2 give a local scale of 4. The 0.0001
            // floor keeps a zero scale from dividing by zero.
            Vector3 want = new Vector3(sf / Mathf.Max(0.0001f, Mathf.Abs(hs.x)),
                sf / Mathf.Max(0.0001f, Mathf.Abs(hs.y)), sf / Mathf.Max(0.0001f, Mathf.Abs(hs.z)));
            // The scale is written only when it has changed, since the game may reset it each
            // frame.
            if ((g.transform.localScale - want).sqrMagnitude > 1e-8f) g.transform.localScale = want;
        }

        private static void Attach(Character mob, GameObject prefab)
        {
            EmoteAnim anim = mob.GetComponent<EmoteAnim>();
            if (anim == null) anim = mob.gameObject.AddComponent<EmoteAnim>();
            // the right hand bone
            Transform hand = anim.RightHand();
            // these creatures hold the copy in the game's own weapon hand
            if (HandMade(mob) && GameHand(mob as Humanoid) != null) hand = GameHand(mob as Humanoid);
            if (hand == null) hand = mob.transform;
            // a copy of the prefab made for show only
            GameObject visual = VisualCopy(prefab, Vector3.zero, Quaternion.identity, Vector3.one);
            if (visual == null) return;
            // where the prefab has an "attach" child, that part is what the hand holds
            Transform slot = visual.transform.Find("attach");
            if (slot != null)
            {
                // The attach child is lifted out before its parent is destroyed, so it survives as
                // the shown tool.
                slot.SetParent(null, true);
                UnityEngine.Object.Destroy(visual);
                visual = slot.gameObject;
                visual.SetActive(true);
            }
            visual.name = "ContentToolsTool";
            // The copy is reset at the origin with no turn before measuring, so the head found is
            // in its own space.
            visual.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
            visual.transform.localScale = Vector3.one;
            Vector3 head = HeadOf(visual);
            _headLocal = head;
            Vector3 want = (mob.transform.forward * 0.8f + mob.transform.up * 0.6f).normalized;
            visual.transform.rotation = Quaternion.FromToRotation(head, want);
            // placed at the hand, moved into the palm for creatures that grip
            Vector3 lift = GripCreature(mob) ? PalmShift(hand) : Vector3.zero;
            // HandMade kinds are pushed 40% further into the palm.
            if (HandMade(mob) && lift.sqrMagnitude > 1e-6f) lift += lift * 0.4f;
            visual.transform.position = hand.position + lift;
            // It is parented keeping its world place, so it then follows the hand.
            visual.transform.SetParent(hand, true);
            // scaled with the creature, undoing the hand's own scale
            float sf = SizeFactor(mob);
            Vector3 hs = hand.lossyScale;
            visual.transform.localScale = new Vector3(sf / Mathf.Max(0.0001f, Mathf.Abs(hs.x)),
                sf / Mathf.Max(0.0001f, Mathf.Abs(hs.y)), sf / Mathf.Max(0.0001f, Mathf.Abs(hs.z)));
            foreach (Collider c in visual.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);                      // the copy rests without colliding with the world
            _visual = visual;
            Plugin.Dbg("The Paid Actor: the tool was put in the hand bone '" + hand.name
                + "' (size factor " + sf.ToString("0.0") + ", hand scale " + hs.ToString("0.000")
                + ", tool " + (visual.transform.position - hand.position).magnitude.ToString("0.00")
                + " m from the joint" + (HandMade(mob) ? ", done by hand for " + mob.name : "") + ").");
        }

        public static void Reset()
        {
            Mode = ToolKind.None;
            if (_visual != null) UnityEngine.Object.Destroy(_visual);
            _visual = null;
            ShowHeld();
            _fitted = false;
            try
            {
                EmoteAnim anim = Actor.Mob != null ? Actor.Mob.GetComponent<EmoteAnim>() : null;
                if (anim != null && anim.Current == "toolhold") anim.Stop();
            }
            catch { }
            // The creature's copy is dropped before its old items are equipped again, so they do
            // not fight for the hand.
            DropMobItem(Actor.Mob as Humanoid);
            Player p = Player.m_localPlayer;
            try
            {
                if (p != null && _held != null && p.IsItemEquiped(_held)) p.UnequipItem(_held, false);
                if (p != null && _added != null) p.GetInventory().RemoveItem(_added);
            }
            catch (Exception e) { Plugin.Warn("Tools: " + e.Message); }
            try
            {
                Humanoid h = Actor.Mob as Humanoid;
                if (h != null)
                {
                    // An old item is equipped again only if the creature still has it and does not
                    // already hold it.
                    if (_prevRight != null && h.GetInventory().ContainsItem(_prevRight) && !h.IsItemEquiped(_prevRight))
                        h.EquipItem(_prevRight, false);
                    if (_prevLeft != null && h.GetInventory().ContainsItem(_prevLeft) && !h.IsItemEquiped(_prevLeft))
                        h.EquipItem(_prevLeft, false);
                }
            }
            catch (Exception e) { Plugin.Warn("Tools: " + e.Message); }
            _prevRight = null;
            _prevLeft = null;
            _held = null;
            _added = null;
        }

        public static bool Building { get { return Mode == ToolKind.Hammer || Mode == ToolKind.Hoe || Mode == ToolKind.Cultivator; } }

        public static void Tick(Player p, Character mob, Vector3 look, Vector3 flat)
        {
            if (Mode == ToolKind.None) return;
            // If the player's tool was unequipped elsewhere, everything set up here is undone.
            if (p == null || mob == null || _held == null || !p.IsItemEquiped(_held))
            {
                Reset();
                return;
            }
            Humanoid h = mob as Humanoid;
            // Equipment is left alone mid attack so an attack is not cut short.
            if (h != null && !h.InAttack())
            {
                // a creature's own weapon items do not sit in its hand while the tool is in it
                if (h.RightItem != null && h.RightItem != _mobItem) h.UnequipItem(h.RightItem, false);
                if (h.LeftItem != null && h.LeftItem != _mobItem) h.UnequipItem(h.LeftItem, false);
                if (_mobItem != null && !h.IsItemEquiped(_mobItem)) h.EquipItem(_mobItem, false);
            }
            EmoteAnim anim = mob.GetComponent<EmoteAnim>();
            if (anim != null && !anim.Playing) anim.Play("toolhold", false, mob.GetHeight());
            // The player looks and faces the way the creature does.
            p.SetLookDir(look, 0f);
            if (flat.sqrMagnitude > 1e-4f) p.transform.rotation = Quaternion.LookRotation(flat);
            if (Hud.IsPieceSelectionVisible() || Hud.InRadial()) return;
            // A click on an open build menu does not swing.
            if (Input.GetMouseButtonDown(0)) Actor.Emote("toolswing", true);
        }

        public static void LateTick()
        {
            FixGameScale();
            if (Mode != ToolKind.None && Actor.Mob != null)
            {
                Fit(Actor.Mob);
                HideHeld(Actor.Mob);
            }
            if (!Building) return;
            if (Hud.instance == null || Hud.IsPieceSelectionVisible() || Hud.InRadial() || Dialog.Open) return;
            // ToggledFrame stops a second toggle in the frame where the selection was already
            // switched elsewhere.
            if (!Input.GetMouseButtonDown(1) || ToggledFrame == Time.frameCount) return;
            Player p = Player.m_localPlayer;
            if (p == null || !p.InPlaceMode()) return;
            Hud.instance.TogglePieceSelection();              // open the build piece selection
        }
    }
}
