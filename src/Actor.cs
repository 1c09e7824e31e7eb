/*
 * Turns the local player into a spawned creature or a visual copy of an object, and drives that
 * form from the player's input every frame. Become builds the form through one of three builders,
 * then pockets the player: it saves and forces god and ghost mode, turns off gravity and
 * collisions, hides the player's renderers, widens the camera and registers an undo step. UnBecome
 * removes the form, puts the saved state back and places the player where the form stood. Tick
 * must run every frame to drive the form, keep the hidden player glued above it and re-hide newly
 * shown renderers, and LateTick glues again after movement. All state is static, so there is one
 * form at a time, and the Puppet ZDO key ties each spawned creature to the player ID that made it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Quariza.ContentTools
{
    // The Paid Actor.
    // Lets you take the form of a creature or a thing: each form has its own
    // action keys, its own movement and its own look.
    // While you are someone else, your own character is hidden and glued to
    // the puppet, so the camera follows it.
    internal static class Actor
    {
        /// <summary>
        /// The spawned creature being played. It stays null for object forms and when no form is
        /// active; Active, RecordRoot and Protected all read it.
        /// </summary>
        public static Character Mob;
        // set by our own removals, so our Harmony guard lets them through
        internal static bool Leaving;
        /// <summary>
        /// Unscaled time before which NoteBlocked stays silent, so it writes at most one report
        /// every 3 seconds.
        /// </summary>
        private static float _guardLog;

        // The ZDO key that marks a creature as someone's puppet.
        internal const string Puppet = "QuarizaCT_Puppet";

        /// <summary>
        /// True only for the current puppet's own GameObject, while a form is active and UnBecome
        /// is not removing it. A removal made while Leaving is set returns false here, so it is let
        /// through.
        /// </summary>
        internal static bool Protected(GameObject go)
        {
            return Active && !Leaving && Mob != null && go != null && go == Mob.gameObject;
        }

        internal static void NoteBlocked(string how)
        {
            // Rate limit: a second blocked removal within 3 seconds of the last report writes
            // nothing.
            if (Time.unscaledTime < _guardLog) return;
            _guardLog = Time.unscaledTime + 3f;
            string st = "";
            // Skipping two frames drops this method and its direct caller, so the trace starts
            // further up the chain of callers. If building the trace throws, it stays empty.
            try { st = new System.Diagnostics.StackTrace(2, false).ToString(); } catch { }
            // Long traces are cut to 900 characters to keep the log entry bounded.
            if (st.Length > 900) st = st.Substring(0, 900);
            Plugin.Dbg("The Paid Actor: something tried to remove your creature (" + how + ") and was stopped. Who asked:\n" + st);
        }
        public static GameObject ItemGo;  // The Paid Actor: a moving thing
        /// <summary>
        /// Prefab name of a spawned creature form. It is null for free and object forms, and when
        /// no form is active.
        /// </summary>
        public static string RecordPrefab;
        /// <summary>
        /// Set by Become, and true only when god was asked for and the form is a spawned creature.
        /// </summary>
        public static bool God;
        public static string FormName
        {
            // Falls back to the word "form" while no entry is chosen.
            get { return Entry == null ? "form" : Entry.Name; }
        }

        /// <summary>
        /// A Unity object that has been destroyed compares equal to null, so a creature or copy
        /// removed by other code also makes this false. Tick uses that change to restore the
        /// player.
        /// </summary>
        public static bool Active
        {
            get { return Mob != null || ItemGo != null; }
        }

        public static Transform RecordRoot
        {
            // The creature comes first, then the object, and the result is null when nothing is
            // active. Glue, UnBecome and the return position all use this transform.
            get { return Mob != null ? Mob.transform : (ItemGo != null ? ItemGo.transform : null); }
        }
        public static ActorEntry Entry;
        /// <summary>
        /// The current form's actions, in order. Become and ReloadKeys rebuild the list and
        /// UnBecome replaces it with an empty one. KeyOf, Attacks, Voices and WakeAndFly scan it
        /// front to back.
        /// </summary>
        private static List<ActorAction> _actions = new List<ActorAction>();
        /// <summary>
        /// Attack weapons read from the creature by Prepare. UnBecome clears the list.
        /// </summary>
        private static List<ItemDrop> _weapons = new List<ItemDrop>();
        /// <summary>
        /// Frames driven since Become. Prepare waits until this passes 2, so a fresh creature gets
        /// a few frames before it is armed.
        /// </summary>
        private static int _frames;
        /// <summary>
        /// The clamped size of the current form, between 0.25 and 4. Camera boost and movement
        /// speeds use its square root or its value.
        /// </summary>
        private static float _size = 1f;
        /// <summary>
        /// Time.time until which the creature faces the aim direction instead of its walking
        /// direction; Fire sets it 0.7 seconds ahead.
        /// </summary>
        private static float _aimUntil;
        /// <summary>
        /// Height added above the form's position when the hidden player is glued to it, so the
        /// camera sits higher for a taller form.
        /// </summary>
        private static float _cameraExtra;
        /// <summary>
        /// Countdown in real seconds to the next HidePlayer pass. Pocket sets it to 0, so the first
        /// pass comes on the next Tick.
        /// </summary>
        private static float _hideTimer;
        private static float _orphanTimer;
        /// <summary>
        /// True once Prepare has run for the current creature. A creature form is not driven until
        /// this is set.
        /// </summary>
        private static bool _prepared;
        /// <summary>
        /// Renderers hidden by HidePlayer, with a matching entry in HiddenWas at the same index.
        /// Unpocket walks both lists together.
        /// </summary>
        private static readonly List<Renderer> Hidden = new List<Renderer>();
        private static readonly List<bool> HiddenWas = new List<bool>();
        private static bool _wasActive;
        /// <summary>
        /// The player's god mode, ghost mode, gravity and collision settings as they were before
        /// Pocket. Unpocket puts them back.
        /// </summary>
        private static bool _godWas, _ghostWas, _gravWas, _collWas;
        /// <summary>
        /// The camera's maximum distance before Pocket; -1 means nothing is saved, and Unpocket
        /// skips the camera then.
        /// </summary>
        private static float _maxDistWas = -1f;
        /// <summary>
        /// Reflection handle to the camera's private current distance. If the field is not found
        /// this is null and Pocket leaves the distance alone.
        /// </summary>
        private static readonly FieldInfo CamDistance =
            AccessTools.Field(typeof(GameCamera), "m_distance");

        public static void ReloadKeys()
        {
            // Only rebuilds while an entry is set; with no entry the current list is kept.
            if (Entry != null) _actions = ActorActions.For(Entry);
        }

        /// <summary>
        /// Read-only view of the current form's actions.
        /// </summary>
        public static IList<ActorAction> Actions { get { return _actions; } }
        /// <summary>
        /// Handle to the player's private input gate, called through reflection by InputOk.
        /// </summary>
        private static readonly MethodInfo TakeInputM =
            AccessTools.Method(typeof(Player), "TakeInput");

        // Open dialogs and the game's own input blocks keep their keys.
        private static bool InputOk(Player p)
        {
            // An open dialog always blocks driving, and so does a missing player.
            if (p == null || Dialog.Open) return false;
            // If the method was not found, or calling it throws, input counts as allowed, so the
            // form can still be driven.
            try { return TakeInputM == null || (bool)TakeInputM.Invoke(p, null); }
            catch { return true; }
        }

        /// <summary>
        /// KeyCode.None marks an unbound action, which never counts as held or pressed.
        /// </summary>
        private static bool Hold(KeyCode k) { return k != KeyCode.None && Input.GetKey(k); }
        private static bool Down(KeyCode k) { return k != KeyCode.None && Input.GetKeyDown(k); }

        // The Paid Actor: your character is moved aside and can come back.
        public static string Become(ActorEntry e, int level, float size, bool god)
        {
            // Checks run in order, and the first one that fails returns its message without
            // changing any state.
            Player p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return "There is no character to become anything.";
            if (e == null || e.Go == null) return "Pick something from the list first.";
            // From here on the entry returned by Eff is the one built, named and stored.
            e = e.Eff;
            if (!Plugin.ActorOn.Value) return "The Paid Actor is switched off in the settings.";
            if (Admin.Deny()) return "Only admins can use The Paid Actor here.";
            if (ZNetScene.instance == null) return "The world is not ready yet.";
            // An active form is ended first, with its puff but no toast, so only one form ever
            // exists.
            if (Active) UnBecome(true, false);

            // For example, a size of 10 becomes 4, and 0.1 becomes 0.25.
            size = Mathf.Clamp(size, 0.25f, 4f);
            Vector3 at = p.transform.position;
            // Only the player's yaw is kept, so the form starts upright and facing the same way.
            Quaternion rot = Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f);
            string problem;
            try
            {
                // A free entry becomes a visual copy whatever its kind. Otherwise a creature entry
                // spawns a live creature, and any other kind becomes an object copy. Each builder
                // returns null on success or a message to show.
                problem = e.Free ? BecomeFree(p, e, size, at, rot)
                    : (e.Kind == ActorKind.Creature
                        ? BecomeCreature(p, e, level, size, god, at, rot)
                        : BecomeItem(p, e, size, at, rot));
            }
            catch (Exception ex)
            {
                Plugin.Warn("Become failed: " + ex);
                // A throw partway through may leave Mob or ItemGo set, and UnBecome removes them.
                // _wasActive is still false here, so the player is not unpocketed, because it was
                // never pocketed.
                UnBecome(false, false);
                return "Could not become " + e.Name + " (see the log).";
            }
            if (problem != null)
            {
                // Same cleanup when a builder reports a problem instead of throwing.
                UnBecome(false, false);
                return problem;
            }

            Entry = e;
            {
                // Captures this entry and creature, so the undo only ends this exact form. If the
                // player has become something else since, the undo does nothing.
                ActorEntry became = e;
                Character bm = Mob;
                Undo.Push("becoming " + e.Name, delegate
                {
                    if (Active && Entry == became && Mob == bm) UnBecome(true, true);
                });
            }
            // Only a live creature form records a prefab name; free and object forms leave it
            // null.
            RecordPrefab = e.Kind == ActorKind.Creature && !e.Free ? e.Prefab : null;
            God = god && e.Kind == ActorKind.Creature && !e.Free;
            _size = size;
            _actions = ActorActions.For(e);
            // Logs each action's id, label, key and, for weapon actions, the attack animation of
            // the primary or secondary attack.
            foreach (ActorAction a in _actions)
                Plugin.Dbg("The Paid Actor: " + e.Prefab + " action " + a.Id + " '" + a.Label
                    + "' key " + ActorActions.KeyText(a)
                    + (a.Weapon != null ? " item " + a.Weapon.name + " anim '"
                        + (a.Secondary ? a.Weapon.m_itemData.m_shared.m_secondaryAttack.m_attackAnimation
                            : a.Weapon.m_itemData.m_shared.m_attack.m_attackAnimation) + "'" : ""));
            // Resets the per-form counters, so Prepare runs again for the new creature after a few
            // frames.
            _frames = 0;
            _prepared = false;
            // Marks the player as pocketed. Tick and UnBecome only restore the player while this
            // is true.
            _wasActive = true;
            // Pocket runs after Mob and _size are set, because the camera boost is computed from
            // both.
            Pocket(p);
            PoofAt(at);
            return null;
        }

        private static string BecomeCreature(Player p, ActorEntry e, int level, float size, bool god,
            Vector3 at, Quaternion rot)
        {
            // Spawned 0.1 above the player's feet, facing the player's yaw.
            GameObject mobGo = UnityEngine.Object.Instantiate(e.Go, at + Vector3.up * 0.1f, rot);
            Character mob = mobGo.GetComponent<Character>();
            ZNetView nv = mobGo.GetComponent<ZNetView>();
            // Only a prefab with a Character and a valid network view can be a puppet. Anything
            // else is destroyed at once and reported.
            if (mob == null || nv == null || !nv.IsValid())
            {
                if (mobGo != null) UnityEngine.Object.Destroy(mobGo);
                return e.Name + " cannot be spawned here.";
            }
            // Set before the rest of the setup, so a later throw leaves the creature where
            // UnBecome will find and remove it.
            Mob = mob;
            // Lift the puppet a little by its height, capped, so it does not
            // start inside the ground.
            {
                // For example, a creature 2 tall at size 1 rises 0.4. One 15 tall would rise 3,
                // but is capped at 2, and very small lifts are skipped.
                float rise = Mathf.Clamp(mob.GetHeight() * 0.2f * size, 0f, 2f);
                if (rise > 0.01f)
                {
                    mobGo.transform.position += Vector3.up * rise;
                    Rigidbody rb0 = mobGo.GetComponent<Rigidbody>();
                    // The rigidbody's position is moved as well, so the physics body matches the
                    // raised transform.
                    if (rb0 != null) rb0.position = mobGo.transform.position;
                }
            }
            // a plain body - no taming, growing up, breeding or timed removal
            foreach (Tameable t in mobGo.GetComponents<Tameable>()) UnityEngine.Object.DestroyImmediate(t);
            // DestroyImmediate removes these components before this method returns, so none of
            // them is present for the rest of the setup.
            foreach (Growup g in mobGo.GetComponents<Growup>()) UnityEngine.Object.DestroyImmediate(g);
            foreach (Procreation pr in mobGo.GetComponents<Procreation>()) UnityEngine.Object.DestroyImmediate(pr);
            foreach (CharacterTimedDestruction td in mobGo.GetComponents<CharacterTimedDestruction>())
                UnityEngine.Object.DestroyImmediate(td);
            // Clearing these callbacks drops any handlers the prefab brought with it for damage
            // and death.
            mob.m_onDamaged = null;
            mob.m_onDeath = null;
            ZDO zdo = nv.GetZDO();
            // mark the puppet as ours
            zdo.Set(Puppet, p.GetPlayerID());
            zdo.Persistent = false;   // The Paid Actor never saves a world in a state that would spawn a creature again
            // Levels above 1 are clamped to 3, so level 5 becomes 3. Level 1 or less keeps the
            // prefab's own level.
            if (level > 1) mob.SetLevel(Mathf.Clamp(level, 1, 3));
            if (!Mathf.Approximately(size, 1f))
            {
                // The scale is the prefab's own scale times size. It is written to the transform
                // and to the ZDO's scale entry.
                Vector3 want = e.Go.transform.localScale * size;
                mobGo.transform.localScale = want;
                zdo.Set(ZDOVars.s_scaleHash, want);
            }
            // the camera sits higher for a tall creature
            _cameraExtra = Mathf.Max(0f, mob.GetHeight() * 0.85f - 1.7f);
            return null;
        }

        /// <summary>
        /// True while the free form walks on the ground instead of floating; DriveItem then hands
        /// control to DriveWalker.
        /// </summary>
        private static bool _walk;
        /// <summary>
        /// The walker's facing in degrees, its step cycle, and its current stepping strength from 0
        /// up to 1.6.
        /// </summary>
        private static float _walkYaw, _walkPhase, _walkAmt;

        // A thing that only looks like itself: a visual copy of the model.
        // One that walks stands on the ground; anything else floats.
        private static string BecomeFree(Player p, ActorEntry e, float size, Vector3 at, Quaternion rot)
        {
            float lift = 1.2f;            // standing height above the ground
            // Non-walkers keep the fixed lift of 1.2 above the player's feet.
            _walk = e.Walk;
            if (e.Walk)
            {
                float gy;
                // A walker's lift is the ground height minus the player's height, never negative.
                // Feet at 10 over ground at 10.3 give 0.3. If no ground is found the lift is 0.
                lift = ZoneSystem.instance != null
                    && ZoneSystem.instance.GetSolidHeight(at, out gy, 1000) ? Mathf.Max(0f, gy - at.y) : 0f;
                // The walker starts facing the player's yaw, standing still.
                _walkYaw = rot.eulerAngles.y;
                _walkPhase = 0f; _walkAmt = 0f;
            }
            // Scaled from the prefab's own scale times size. A null result ends Become with a
            // message.
            GameObject copy = LoopPieces.VisualCopy(e.Go, at + Vector3.up * lift, rot,
                e.Go.transform.localScale * size);
            if (copy == null) return e.Name + " cannot be shown here.";
            // Same name as an object form's copy.
            copy.name = "ContentToolsActorItem";
            ItemGo = copy;
            // For example, at size 2 the camera rides 1.8 above the copy.
            _cameraExtra = 0.9f * size;
            // A failure here only loses the raven adjustments; the copy stays as the form.
            try { FixVisitor(e.Go, copy, e.Name); }
            catch (Exception ex) { Plugin.Warn("Visitor setup failed: " + ex.Message); }
            return null;
        }

        // A visitor with more than one look to it - the ravens hold two
        // birds in one prefab. Keep the one asked for and hide the other.
        private static void FixVisitor(GameObject prefab, GameObject copy, string who)
        {
            // Only the exact name Munin asks for that bird; any other name is treated as asking
            // for the other one.
            bool wantMunin = who == "Munin";
            Raven[] all = prefab.GetComponentsInChildren<Raven>(true);
            Raven best = null;
            // Takes the first script that matches the wanted bird, or the first script of all when
            // none matches.
            foreach (Raven r in all) if (r.m_isMunin == wantMunin) { best = r; break; }
            if (best == null && all.Length > 0) best = all[0];
            string found = "";
            // Builds a debug listing of the ravens and of each renderer's materials.
            foreach (Raven r in all) found += r.name + (r.m_isMunin ? "(Munin) " : "(Hugin) ");
            string parts = "";
            foreach (Renderer rd in copy.GetComponentsInChildren<Renderer>(true))
            {
                string mats = "";
                foreach (Material m in rd.sharedMaterials)
                    mats += (m != null ? m.name : "none") + ",";
                parts += rd.name + "[" + mats.TrimEnd(',') + "] ";
            }
            Plugin.Dbg("The Paid Actor: " + prefab.name + " has " + all.Length + " raven script(s): " + found
                + "| parts: " + parts);
            // With several scripts, each other bird's object is found in the copy by its path
            // under the prefab root and switched off, and the chosen one is switched on.
            if (all.Length > 1 && best != null)
            {
                foreach (Raven r in all)
                {
                    if (r == best) continue;
                    Transform tr = copy.transform.Find(PathFrom(prefab.transform, r.transform));
                    // The check keeps the copy's root itself from ever being switched off.
                    if (tr != null && tr != copy.transform) tr.gameObject.SetActive(false);
                }
                Transform keep = copy.transform.Find(PathFrom(prefab.transform, best.transform));
                if (keep != null && keep != copy.transform) keep.gameObject.SetActive(true);
            }
            else if (all.Length == 1)
            {
                // one raven script for both birds - hide the other one by its name
                string other = wantMunin ? "hugin" : "munin";
                // For example, with Munin wanted, "Hugin_body" is hidden and "munin_wing" is
                // shown. A name containing both words is shown.
                string mine = wantMunin ? "munin" : "hugin";
                foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                {
                    string tn = t.name.ToLowerInvariant();
                    if (tn.Contains(other) && !tn.Contains(mine)) t.gameObject.SetActive(false);
                    else if (tn.Contains(mine)) t.gameObject.SetActive(true);
                }
            }
            // AlwaysAnimate keeps the animator updating even when its renderers are out of view.
            Animator anim = RavenAnimator(copy);
            if (anim != null)
            {
                anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                string pars = "";
                foreach (AnimatorControllerParameter pa in anim.parameters)
                    pars += pa.name + "(" + pa.type.ToString() + ") ";
                Plugin.Dbg("The Paid Actor: " + prefab.name + " animator parameters: " + pars);
            }
            // The chosen script's exclamation and visual objects are matched in the copy by name
            // only, so every child with that name is switched.
            if (best != null)
            {
                // the exclamation mark is off, the bird itself is on
                if (best.m_exclamation != null)
                    foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                        if (t.name == best.m_exclamation.name) t.gameObject.SetActive(false);
                if (best.m_visual != null)
                    foreach (Transform t in copy.GetComponentsInChildren<Transform>(true))
                        if (t.name == best.m_visual.name) t.gameObject.SetActive(true);
                // keep it in sight until told otherwise
                _ravenHold = true;
                // A next-check time of 0 lets RavenKeys run a visibility check on the next driven
                // frame.
                _ravenNext = 0f;
            }
        }

        /// <summary>
        /// Builds the slash-separated path of names from below root down to t, the form
        /// Transform.Find takes. For example, root/Body/Wing gives "Body/Wing", and t equal to root
        /// gives an empty string.
        /// </summary>
        private static string PathFrom(Transform root, Transform t)
        {
            if (t == root) return "";
            string s = t.name;
            for (Transform up = t.parent; up != null && up != root; up = up.parent)
                s = up.name + "/" + s;
            return s;
        }

        /// <summary>
        /// The first animator on an active object wins, so a hidden bird's animator is passed over.
        /// If none is active, the first one found is used, or null.
        /// </summary>
        private static Animator RavenAnimator(GameObject copy)
        {
            Animator[] all = copy.GetComponentsInChildren<Animator>(true);
            foreach (Animator a in all)
                if (a.gameObject.activeInHierarchy) return a;
            return all.Length > 0 ? all[0] : null;
        }

        private static bool _ravenHold;
        private static float _ravenNext;

        /// <summary>
        /// One key toggles holding the bird in sight, one forces it to appear, and while holding,
        /// an automatic check runs.
        /// </summary>
        private static void RavenKeys()
        {
            if (Down(KeyOf("keepvis"))) { _ravenHold = !_ravenHold; ActorUi.Info(_ravenHold ? "It will stay in sight." : "It is free to hide again."); }
            // A forced appear skips the automatic check for this frame.
            if (Down(KeyOf("appear"))) { RavenAppear(true); return; }
            // While holding, RavenAppear sets _ravenNext 1.5 seconds ahead, so the check runs at
            // most that often.
            if (_ravenHold && Time.unscaledTime >= _ravenNext) RavenAppear(false);
        }

        // Bring the bird back with the animator's own triggers when it is
        // not already showing.
        private static void RavenAppear(bool asked)
        {
            GameObject root = ItemGo;
            Animator a = root != null ? RavenAnimator(root) : null;
            if (a == null) { if (asked) ActorUi.Info("It has nothing to bring back."); return; }
            // Set before the visibility test, so even an automatic check that finds the bird
            // showing waits another 1.5 seconds.
            _ravenNext = Time.unscaledTime + 1.5f;
            // The bird counts as showing when its current or next state on layer 0 carries the tag
            // "visible". An animator that is not initialized counts as not showing.
            bool here = a.isInitialized &&
                (a.GetCurrentAnimatorStateInfo(0).IsTag("visible")
                 || a.GetNextAnimatorStateInfo(0).IsTag("visible"));
            // An automatic check stops here when the bird is showing; an asked one always goes on.
            if (here && !asked) return;
            // the bird's visual back on
            Raven best = null;
            if (Entry != null && Entry.Go != null)
                foreach (Raven r in Entry.Go.GetComponentsInChildren<Raven>(true))
                    if (best == null || r.m_isMunin == (Entry.Name == "Munin")) best = r;
            if (best != null && best.m_visual != null)
                foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == best.m_visual.name) t.gameObject.SetActive(true);
            // and the parts back on if something turned them off
            foreach (Renderer rd in root.GetComponentsInChildren<Renderer>(true)) rd.enabled = true;
            a.enabled = true;
            a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            // Any set "flyaway" or "poff" trigger is cleared, then one arrival trigger is set,
            // with "teleportin" taking precedence over "flyin". Parameters the controller lacks
            // are skipped.
            if (HasParam(a, "flyaway")) a.ResetTrigger("flyaway");
            if (HasParam(a, "poff")) a.ResetTrigger("poff");
            if (HasParam(a, "teleportin")) a.SetTrigger("teleportin");
            else if (HasParam(a, "flyin")) a.SetTrigger("flyin");
            if (asked) ActorUi.Info(here ? "It is already here." : "It appeared.");
        }

        // A copy of a piece or item, floated above the ground, with its
        // colliders removed.
        private static string BecomeItem(Player p, ActorEntry e, float size, Vector3 at, Quaternion rot)
        {
            // A LoopPiece spec with the entry's prefab, state 0 and the prefab's scale times size
            // is handed to the copy builder, placed 1.2 above the player's feet.
            LoopPiece spec = new LoopPiece();
            spec.Prefab = e.Prefab;
            spec.State = 0;
            spec.Scale = e.Go.transform.localScale * size;
            GameObject go = LoopPieces.Copy(spec, at + Vector3.up * 1.2f, rot, true);
            if (go == null) return e.Name + " cannot be shown here.";
            // With every collider removed, the floating copy moves through terrain and other
            // objects without touching them.
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);
            go.name = "ContentToolsActorItem";
            ItemGo = go;
            // For example, at size 2 the camera rides 1.2 above the copy.
            _cameraExtra = 0.6f * size;
            return null;
        }

        // ---- pocket and come back ----
        private static void Pocket(Player p)
        {
            // Both modes are saved before they are forced on; Unpocket sets the saved values back.
            _godWas = p.InGodMode();
            _ghostWas = p.InGhostMode();
            p.SetGodMode(true);
            p.SetGhostMode(true);
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                // Saved only when a rigidbody exists, which is also the only case in which
                // Unpocket restores them.
                _gravWas = rb.useGravity;
                _collWas = rb.detectCollisions;
                rb.useGravity = false;
                rb.detectCollisions = false;
            }
            // Every control input is zeroed, so the hidden player does not keep moving with input
            // it already had.
            p.SetControls(Vector3.zero, false, false, false, false, false, false, false,
                false, false, false, false);
            // Any earlier list was already restored and cleared by Unpocket, so this starts empty.
            Hidden.Clear();
            HiddenWas.Clear();
            // A timer of 0 makes Tick run another hide pass on its first frame.
            _hideTimer = 0f;
            HidePlayer(p);
            if (GameCamera.instance != null)
            {
                _maxDistWas = GameCamera.instance.m_maxDistance;
                // a whole-body view for a giant
                float boost = Mathf.Clamp(_size
                    * (Mob != null ? Mathf.Max(1f, Mob.GetHeight() / 1.8f) : 1f), 1f, 8f);
                // For example, at size 1 a creature 5.4 tall gives a boost of 3, so a maximum of 6
                // becomes 18. An object form uses its size alone, and the boost always stays
                // between 1 and 8.
                GameCamera.instance.m_maxDistance = _maxDistWas * boost;
                if (CamDistance != null)
                {
                    try
                    {
                        // Raises the current distance to at least 4 times the boost, with the
                        // boost capped at 4 here. A boost of 3 asks for at least 12. A farther
                        // camera is left as it is, and errors are ignored.
                        CamDistance.SetValue(GameCamera.instance,
                            Mathf.Max((float)CamDistance.GetValue(GameCamera.instance),
                                4f * Mathf.Min(boost, 4f)));
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Disables every currently enabled renderer on the player and records it, including
        /// inactive children.
        /// </summary>
        private static void HidePlayer(Player p)
        {
            foreach (Renderer r in p.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers that are already disabled are skipped, so repeated passes add only
                // ones that have been shown again since. HiddenWas therefore only ever holds true.
                if (r == null || !r.enabled) continue;
                Hidden.Add(r);
                HiddenWas.Add(true);
                r.enabled = false;
            }
        }

        /// <summary>
        /// Shows the recorded renderers again and restores the modes, physics and camera saved by
        /// Pocket, placing the player at the given spot.
        /// </summary>
        private static void Unpocket(Player p, Vector3 at)
        {
            // Renderers destroyed in the meantime are skipped.
            for (int i = 0; i < Hidden.Count; i++)
                if (Hidden[i] != null) Hidden[i].enabled = HiddenWas[i];
            Hidden.Clear();
            HiddenWas.Clear();
            // With no player only the renderer lists are reset; the saved camera distance stays in
            // place.
            if (p == null) return;
            p.SetGodMode(_godWas);
            p.SetGhostMode(_ghostWas);
            Rigidbody rb = p.GetComponent<Rigidbody>();
            // The transform and the rigidbody are both moved and the velocity cleared, so the
            // player lands exactly at the form's spot.
            p.transform.position = at;
            if (rb != null)
            {
                rb.position = at;
                rb.linearVelocity = Vector3.zero;
                rb.useGravity = _gravWas;
                rb.detectCollisions = _collWas;
            }
            // Only restored when Pocket saved a value; the sentinel is set again afterwards.
            if (GameCamera.instance != null && _maxDistWas > 0f)
                GameCamera.instance.m_maxDistance = _maxDistWas;
            _maxDistWas = -1f;
        }

        // Back to being yourself, at the spot where the form was.
        public static void UnBecome(bool poof, bool toast)
        {
            Player p = Player.m_localPlayer;
            Transform r = RecordRoot;
            // The return spot is the form's position, else the player's own, else the world
            // origin.
            Vector3 at = r != null ? r.position :
                (p != null ? p.transform.position : Vector3.zero);
            if (poof && r != null) PoofAt(at);
            // Leaving lets this removal through Protected, and the finally resets it even if the
            // destroy throws.
            if (Mob != null)
            {
                Leaving = true;
                try
                {
                    // The creature is removed through the network scene when one exists, otherwise
                    // with a plain Unity destroy.
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(Mob.gameObject);
                    else UnityEngine.Object.Destroy(Mob.gameObject);
                }
                finally { Leaving = false; }
            }
            if (ItemGo != null) UnityEngine.Object.Destroy(ItemGo);
            // Runs on every call, whether or not a form was active.
            ActorTools.Reset();
            // Effect cleanup only follows a creature form that had actually started.
            if (_wasActive && Entry != null && Entry.Kind == ActorKind.Creature)
            {
                int ec = Cleanup.ClearTracked();
                if (ec > 0) Plugin.Dbg("The Paid Actor: removed " + ec + " effect object(s) of " + Entry.Prefab + ".");
                // effects may still spawn shortly after the puppet is gone
                Cleanup.Linger(8f);
            }
            // Read before the fields are cleared, so restoring and the toast only happen for a
            // form that had started. The failure paths in Become call this while it is false.
            bool wasOn = _wasActive;
            Mob = null;
            ItemGo = null;
            _walk = false;
            RecordPrefab = null;
            Entry = null;
            _actions = new List<ActorAction>();
            _weapons.Clear();
            _wasActive = false;
            // The player gets the form's last position, so it reappears where the form stood.
            if (wasOn) Unpocket(p, at);
            if (toast && wasOn) Plugin.Toast("You are yourself again");
        }

        /// <summary>
        /// Ends the form with its puff, then shows a toast and a message.
        /// </summary>
        public static void OnMobDied()
        {
            Plugin.Toast("Your creature died");
            UnBecome(true, false);
            ActorUi.Info("The creature you were became too hurt. You are yourself again.");
        }

        /// <summary>
        /// Plays the puff at the spot and notes the crow-death effect, plus the configured sound
        /// when that setting exists, with the recorder at that spot.
        /// </summary>
        private static void PoofAt(Vector3 at)
        {
            Fx.Poof(at, true);
            Recorder.NoteEffect("vfx_crow_death", at);
            if (Plugin.PoofSoundPrefab != null)
                Recorder.NoteEffect(Plugin.PoofSoundPrefab.Value, at);
        }

        // ---- per-frame ----
        public static void Tick()
        {
            // Cleanup ticks every frame, whether or not a form is active.
            Cleanup.Tick();
            Player p = Player.m_localPlayer;
            // With the local player gone, a started form is torn down.
            if (p == null) { if (_wasActive) UnBecome(false, false); return; }
            if (!Active)
            {
                // The form vanished without going through UnBecome, for example because it was
                // destroyed elsewhere. The player is restored where it stands.
                if (_wasActive)
                {
                    _wasActive = false;
                    Unpocket(p, p.transform.position);
                    ActorUi.Info("The creature is gone. You are yourself again.");
                }
                // Leftover puppets are only looked for while no form is active.
                CleanOrphans(p);
                return;
            }
            // A dead player ends the form without a puff.
            if (p.IsDead())
            {
                UnBecome(false, false);
                return;
            }
            _frames++;
            Transform root = RecordRoot;
            // The creature is prepared on its third driven frame, when _frames reaches 3.
            if (!_prepared && Mob != null && _frames > 2) Prepare();
            // Until prepared, a creature form is not driven but is still followed by the player.
            if (_prepared || ItemGo != null)
            {
                if (Mob != null) DriveCreature(p, Mob);
                else DriveItem(p, ItemGo.transform);
            }
            Glue(p, root);
            _hideTimer -= Time.unscaledDeltaTime;
            // Every 0.5 seconds of real time, renderers that have become visible again, such as
            // newly equipped gear, are hidden once more.
            if (_hideTimer <= 0f)
            {
                _hideTimer = 0.5f;
                HidePlayer(p);   // armour, extra cloaks and skinned parts
            }
        }

        /// <summary>
        /// Glues the player again after the frame's movement, so it sits over the form's final
        /// position for the frame.
        /// </summary>
        public static void LateTick()
        {
            if (!Active) return;
            Player p = Player.m_localPlayer;
            Transform root = RecordRoot;
            if (p != null && root != null) Glue(p, root);
            ActorTools.LateTick();
        }

        /// <summary>
        /// For example, with an extra of 0.85 and the form at height 20, the player is placed at
        /// 20.85. Both velocities are zeroed, so physics does not carry it off the form.
        /// </summary>
        private static void Glue(Player p, Transform root)
        {
            Vector3 at = root.position + Vector3.up * _cameraExtra;
            p.transform.position = at;
            Rigidbody rb = p.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = at;
                rb.linearVelocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
            }
        }

        // Weapons are given once. Each attack weapon is matched to an item
        // already in the inventory, or picked up if there is none.
        private static void Prepare()
        {
            // Set first, so this runs once per form even when the creature is not a Humanoid.
            _prepared = true;
            Humanoid h = Mob as Humanoid;
            if (h == null) return;
            _weapons = ActorActions.Weapons(h);
            _itemOf.Clear();
            // Each inventory item may serve only one weapon. Two attacks with the same prefab need
            // two matching items, or a second one is picked up.
            HashSet<ItemDrop.ItemData> claimed = new HashSet<ItemDrop.ItemData>();
            foreach (ItemDrop w in _weapons)
            {
                // The unarmed attack uses its own item data and claims nothing.
                if (w == h.m_unarmedWeapon) { _itemOf[w] = w.m_itemData; continue; }
                ItemDrop.ItemData have = null;
                // An item matches by drop prefab object, by drop prefab name, or by sharing the
                // same shared data.
                foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
                    if (!claimed.Contains(it) && ((it.m_dropPrefab != null
                            && (it.m_dropPrefab == w.gameObject || it.m_dropPrefab.name == w.name))
                        || it.m_shared == w.m_itemData.m_shared)) { have = it; break; }
                if (have == null)
                {
                    // No matching item: the weapon prefab is picked up into the creature's
                    // inventory. A throw is logged and leaves the attack without an item.
                    try { have = h.PickupPrefab(w.gameObject, 0, false); }
                    catch (Exception e) { Plugin.Warn("Attack item " + w.name + " could not be given: " + e.Message); }
                }
                if (have != null) { claimed.Add(have); _itemOf[w] = have; }
                else Plugin.Warn("The Paid Actor: no item for the attack " + w.name + ".");
            }
        }

        /// <summary>
        /// Returns the item mapped by Prepare, or the weapon's own data for the unarmed attack.
        /// Null means the attack cannot fire.
        /// </summary>
        private static ItemDrop.ItemData FindItem(Humanoid h, ItemDrop weapon)
        {
            if (weapon == null) return null;
            if (weapon == h.m_unarmedWeapon) return weapon.m_itemData;
            ItemDrop.ItemData it;
            return _itemOf.TryGetValue(weapon, out it) ? it : null;
        }

        /// <summary>
        /// Maps each attack weapon prefab to the inventory item it fires with. It is rebuilt by
        /// each Prepare.
        /// </summary>
        private static readonly Dictionary<ItemDrop, ItemDrop.ItemData> _itemOf
            = new Dictionary<ItemDrop, ItemDrop.ItemData>();

        private static float _radialUntil;

        private static void DriveCreature(Player p, Character c)
        {
            // Input stays off for 0.4 seconds after the radial menu was last open, so keys used in
            // the menu do not also drive the creature once it closes.
            if (Hud.InRadial()) _radialUntil = Time.time + 0.4f;
            bool drive = InputOk(p) && Time.time > _radialUntil;
            Vector3 look = p.GetLookDir();
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            // When looking straight up or down, the flat direction falls back to the player's
            // forward.
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            flat.Normalize();

            Vector3 local = Vector3.zero;
            bool run = false, jump = false, wantFly = false, wantSink = false;
            if (drive)
            {
                if (ZInput.GetButton("Forward")) local.z += 1f;
                if (ZInput.GetButton("Backward")) local.z -= 1f;
                if (ZInput.GetButton("Left")) local.x -= 1f;
                if (ZInput.GetButton("Right")) local.x += 1f;
                Vector2 stick = ZInput.GetJoyLeftStick();
                local.x += stick.x;
                local.z += stick.y;
                // Diagonals are scaled down. Forward plus right gives length 1.41, which becomes
                // 1.
                if (local.magnitude > 1f) local.Normalize();
                run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                jump = ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump");
                // A jump press is a jump on the ground; holding jump is a climb in flight.
                wantFly = ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump");
                wantSink = Plugin.KeyHeld(Plugin.FlyDownKey.Value);
            }
            Vector3 world;
            // The wake and fly keys are read before the flying state, so a take-off this frame
            // already counts.
            if (drive) WakeAndFly(c);
            bool flying = c.m_flying || c.IsFlying();
            if (flying)
            {
                // In flight the move follows the full look direction, so moving forward while
                // looking up climbs.
                world = Quaternion.LookRotation(look.sqrMagnitude > 0.0001f ? look : flat) * local;
                if (wantFly) world.y += 1f;
                if (wantSink) world.y -= 1f;
                if (world.magnitude > 1f) world.Normalize();
            }
            else world = Quaternion.LookRotation(flat) * local;
            // Run is set only when the fast speed beats the normal one by more than 0.05. Speed 2
            // with a run speed of 2 stays at walking.
            bool runnable = flying ? c.m_flyFastSpeed > c.m_flySlowSpeed + 0.05f
                : c.m_runSpeed > c.m_speed + 0.05f;
            c.SetRun(run && runnable);
            c.SetMoveDir(world);
            if (jump && !flying) c.Jump(false);

            // During an attack, or within 0.7 seconds of firing, the creature keeps facing where
            // the player looks.
            bool busy = c.InAttack() || Time.time < _aimUntil;
            // While moving and not busy, the creature faces its move direction, level on the
            // ground and tilted in flight. Otherwise it faces the look direction.
            Vector3 aim = (local.sqrMagnitude > 0.01f && !busy)
                ? new Vector3(world.x, flying ? world.y : 0f, world.z)
                : look;
            if (aim.sqrMagnitude < 0.0001f) aim = flat;
            c.SetLookDir(aim, 0f);
            // Any real stick or key movement (length above 0.2), an attack or a jump stops a
            // playing EmoteAnim gesture.
            if (local.sqrMagnitude > 0.04f || busy || jump)
            {
                var emote = c.GetComponent<EmoteAnim>();
                if (emote != null && emote.Playing) emote.Stop();
            }
            // A training dummy does not move by itself - it is moved here.
            if (c.m_faction == Character.Faction.TrainingDummy && local.sqrMagnitude > 0.0004f)
                MoveDummy(c, world, run, aim);

            // Tools get input first. Attacks only run while no tool mode is set, and sounds run
            // last.
            if (drive) ActorTools.Tick(p, c, look, flat);
            if (drive && ActorTools.Mode == ToolKind.None) Attacks(p, c as Humanoid, look);
            if (drive) Voices(c);
        }

        // Moves a creature directly: walk or run speed, kept on the ground,
        // turned toward where it faces.
        private static void MoveDummy(Character c, Vector3 dir, bool run, Vector3 face)
        {
            float dt = Time.deltaTime;
            // Moves at 3.5 walking or 7 running, times at least 1. Size 4 doubles this (the square
            // root of 4 is 2), and size 0.25 keeps 1.
            Vector3 at = c.transform.position + new Vector3(dir.x, 0f, dir.z)
                * (run ? 7f : 3.5f) * Mathf.Max(1f, Mathf.Sqrt(_size)) * dt;
            float gy;
            // Ground is probed from 2 above the new spot, and height is eased toward it at 14 per
            // second, clamped to a full step.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(
                    new Vector3(at.x, at.y + 2f, at.z), out gy, 1000))
                at.y = Mathf.Lerp(at.y, gy, Mathf.Clamp01(14f * dt));
            c.transform.position = at;
            Rigidbody rb = c.GetComponent<Rigidbody>();
            if (rb != null)
            {
                rb.position = at;
                rb.linearVelocity = Vector3.zero;
            }
            // turn toward the way you walk, or (standing) where you look
            Vector3 f = new Vector3(face.x, 0f, face.z);
            // Turns at most 540 degrees per second toward the facing, and only when the facing has
            // a horizontal part.
            if (f.sqrMagnitude > 0.0001f)
                c.transform.rotation = Quaternion.RotateTowards(c.transform.rotation,
                    Quaternion.LookRotation(f), 540f * dt);
        }

        // A sleeping creature's AI waits to be woken; one key wakes it.
        private static readonly MethodInfo WakeM = AccessTools.Method(typeof(MonsterAI), "Wakeup");
        /// <summary>
        /// Time of the last single fly press; -10 means no recent press.
        /// </summary>
        private static float _flyTap = -10f;

        /// <summary>
        /// Name of the looping emote currently held on the animator, or empty. Emote turns it off
        /// before starting another.
        /// </summary>
        private static string _emoteState = "";

        // The scroll-wheel flight-speed multiplier.
        private static float _flyMul = 1f;

        // Only while flying an item - the speed keys held, without alt.
        public static bool SpeedHeld
        {
            get
            {
                // A free walker never counts, so the scroll wheel only changes speed for floating
                // forms.
                return ItemGo != null && !_walk && Plugin.KeysHeld(Plugin.FlySpeedKeys.Value)
                    && !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt);
            }
        }

        private static void SpeedWheel()
        {
            // For example, each notch multiplies or divides the speed by 1.2 regardless of its
            // size, within 0.1 to 20: 1 becomes 1.2, then 1.44.
            if (!SpeedHeld) return;
            float scr = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scr) < 0.01f) return;
            _flyMul = Mathf.Clamp(_flyMul * Mathf.Pow(1.2f, Mathf.Sign(scr)), 0.1f, 20f);
            Plugin.Toast("Flight speed x" + _flyMul.ToString("0.0#"));
        }

        // A thing that walks: the ground is its floor, it bobs as it steps,
        // the way you move is the way it faces. Run is your run button.
        private static void DriveWalker(Player p, Transform t)
        {
            // Like DriveCreature's input, but only ground movement and run; there is no jump or
            // climb.
            bool drive = InputOk(p);
            Vector3 look = p.GetLookDir();
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            flat.Normalize();
            Vector3 local = Vector3.zero;
            bool run = false;
            if (drive)
            {
                if (ZInput.GetButton("Forward")) local.z += 1f;
                if (ZInput.GetButton("Backward")) local.z -= 1f;
                if (ZInput.GetButton("Left")) local.x -= 1f;
                if (ZInput.GetButton("Right")) local.x += 1f;
                Vector2 stick = ZInput.GetJoyLeftStick();
                local.x += stick.x;
                local.z += stick.y;
                if (local.magnitude > 1f) local.Normalize();
                run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            }
            float dt = Time.deltaTime;
            Vector3 world = Quaternion.LookRotation(flat) * local;
            // The stepping strength follows the stick amount; a half-pushed stick gives a slower
            // bob.
            float mag = Mathf.Clamp01(local.magnitude);
            float speed = (run ? 7f : 3.5f) * Mathf.Max(1f, Mathf.Sqrt(_size));
            Vector3 at = t.position + world * speed * dt;
            // The facing only turns while moving, at most 540 degrees per second, toward the move
            // direction.
            if (mag > 0.05f) _walkYaw = Mathf.MoveTowardsAngle(_walkYaw,
                Mathf.Atan2(world.x, world.z) * Mathf.Rad2Deg, 540f * dt);
            float gy;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(
                    new Vector3(at.x, at.y + 2f, at.z), out gy, 1000))
                at.y = Mathf.Lerp(at.y, gy, Mathf.Clamp01(14f * dt));
            // The stepping strength eases toward 1 when walking or 1.6 when running, at 6 per
            // second, and back to 0 when stopped.
            _walkAmt = Mathf.MoveTowards(_walkAmt, mag * (run ? 1.6f : 1f), 6f * dt);
            // The step cycle runs 7 radians per second per unit of strength walking, or 10
            // running.
            _walkPhase += _walkAmt * (run ? 10f : 7f) * dt;
            float bob = Mathf.Min(_walkAmt, 1.6f);
            // At full run the copy lifts up to 0.07 × 1.6 = 0.112 above the ground line on each
            // step.
            at.y += Mathf.Abs(Mathf.Sin(_walkPhase)) * 0.07f * bob;
            t.position = at;
            // Leans forward by up to 6 × 1.6 degrees and rocks side to side with the step cycle.
            t.rotation = Quaternion.Euler(6f * bob, _walkYaw, Mathf.Sin(_walkPhase) * 4f * bob);
        }

        private static void DriveItem(Player p, Transform t)
        {
            // Walkers are driven on the ground; everything else floats.
            if (_walk) { DriveWalker(p, t); return; }
            bool drive = InputOk(p);
            Vector3 look = p.GetLookDir();
            Vector3 flat = new Vector3(look.x, 0f, look.z);
            if (flat.sqrMagnitude < 0.0001f) flat = p.transform.forward;
            flat.Normalize();
            Vector3 local = Vector3.zero;
            bool run = false;
            float vert = 0f;
            if (drive)
            {
                if (ZInput.GetButton("Forward")) local.z += 1f;
                if (ZInput.GetButton("Backward")) local.z -= 1f;
                if (ZInput.GetButton("Left")) local.x -= 1f;
                if (ZInput.GetButton("Right")) local.x += 1f;
                Vector2 stick = ZInput.GetJoyLeftStick();
                local.x += stick.x;
                local.z += stick.y;
                if (local.magnitude > 1f) local.Normalize();
                run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
                if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) vert += 1f;
                if (Plugin.KeyHeld(Plugin.FlyDownKey.Value)) vert -= 1f;
                // rotate while the key is held
                float rot = 0f;
                if (Hold(KeyOf("rotr"))) rot += 1f;
                if (Hold(KeyOf("rotl"))) rot -= 1f;
                // Turns 90 degrees per second about the world's up axis, in either direction.
                if (rot != 0f) t.Rotate(0f, rot * 90f * Time.deltaTime, 0f, Space.World);
                // the raven's keys, only for a raven
                if (Entry != null && Entry.Free && ItemGo != null && Entry.Go != null
                    && Entry.Go.GetComponentInChildren<Raven>(true) != null) RavenKeys();
            }
            // Horizontal input follows the flat look direction. Jump and the fly-down key add
            // straight up or down, and these are not normalized together.
            Vector3 move = Quaternion.LookRotation(flat) * local + Vector3.up * vert;
            SpeedWheel();
            // For example, a piece speed of 5, a multiplier of 1.2, running and size 4 give 5 ×
            // 1.2 × 2.5 × 2 = 30 per second.
            float spd = Plugin.PieceSpeed.Value * _flyMul
                * (run ? 2.5f : 1f) * Mathf.Max(1f, Mathf.Sqrt(_size));
            t.position += move * spd * Time.deltaTime;
        }

        // ---- creature actions ----
        private static KeyCode KeyOf(string id)
        {
            // The first action with the id decides the key; None if there is none.
            foreach (ActorAction a in _actions) if (a.Id == id) return a.Key;
            return KeyCode.None;
        }

        // 'wake' wakes a sleeping creature (not while the sound key is held);
        // two presses of 'fly' within 0.35s take off or land.
        private static void WakeAndFly(Character c)
        {
            foreach (ActorAction a in _actions)
            {
                // Holding the sound key leaves the wake key free for its sound.
                if (a.Id == "wake" && Down(a.Key) && !Hold(KeyOf("sndmod")))
                {
                    MonsterAI mai = c.GetComponent<MonsterAI>();
                    if (mai != null && mai.IsSleeping() && WakeM != null)
                    {
                        try { WakeM.Invoke(mai, null); ActorUi.Info("Woke up."); }
                        catch (Exception e) { Plugin.Warn("Wake up failed: " + e.Message); }
                    }
                    else ActorUi.Info("It is not asleep.");
                }
                else if (a.Id == "fly" && Down(a.Key))
                {
                    // A second press within 0.35 seconds lands a flying creature or lifts off a
                    // grounded one. A slower press starts a new pair.
                    if (Time.unscaledTime - _flyTap < 0.35f)
                    {
                        // Cleared so that a third quick press starts a new pair instead of
                        // toggling again.
                        _flyTap = -10f;
                        if (c.IsFlying()) c.Land();
                        else c.TakeOff();
                    }
                    else _flyTap = Time.unscaledTime;
                }
            }
        }

        private static void Attacks(Player p, Humanoid h, Vector3 look)
        {
            if (h == null) return;
            // Special actions fire with the gamepad button held (or alone);
            // normal actions fire on their key or mouse button without it.
            bool gp = ZInput.GetButton("GP");
            bool gpDown = ZInput.GetButtonDown("GP");
            // While the sound key is held, action keys play sounds instead of attacking.
            if (Hold(KeyOf("sndmod"))) return;

            foreach (ActorAction a in _actions)
            {
                if (a.Weapon == null) continue;
                bool fire;
                // A special action fires on its key pressed with the pad button held, or on the
                // pad button alone if so marked. A normal action fires while its key is held and
                // the pad button is not.
                if (a.Special) fire = a.GpAlone ? gpDown : (gp && Down(a.Key));
                else fire = !gp && Hold(a.Key);
                if (!a.Special && !gp)
                {
                    // The first three normal weapon actions also fire while mouse buttons 0, 1 and
                    // 2 are held.
                    int button = NormalIndex(a);
                    if (button >= 0 && button <= 2 && Input.GetMouseButton(button)) fire = true;
                }
                // The first action that fires wins, so at most one attack starts per frame.
                if (fire) { Fire(h, a, look); return; }
            }
        }

        // Which mouse button a normal action reads: the first three normal
        // slots are 0, 1 and 2, in the order they show.
        private static int NormalIndex(ActorAction a)
        {
            // Counts only normal weapon actions. With actions [special, normal A, sound-only,
            // normal B], B gets 1. Anything else gives -1.
            int n = 0;
            foreach (ActorAction x in _actions)
            {
                if (x.Special || x.Weapon == null) continue;
                if (x == a) return n;
                n++;
            }
            return -1;
        }

        private static void Fire(Humanoid h, ActorAction a, Vector3 look)
        {
            // Nothing happens while an attack is still running, so held keys do not queue up
            // attacks.
            if (h.InAttack()) return;
            ItemDrop.ItemData item = FindItem(h, a.Weapon);
            if (item == null) return;

            // look where you aim
            h.SetLookDir(look, 0f);
            // Keeps facing the aim for 0.7 seconds, so movement does not turn the creature
            // mid-attack.
            _aimUntil = Time.time + 0.7f;

            // The unarmed attack needs empty hands, so the right item and a left-hand weapon are
            // put away.
            if (a.Weapon == h.m_unarmedWeapon)
            {
                if (h.RightItem != null) h.UnequipItem(h.RightItem, false);
                if (h.LeftItem != null && h.LeftItem.IsWeapon()) h.UnequipItem(h.LeftItem, false);
            }
            else if (h.GetCurrentWeapon() != item)
            {
                h.EquipItem(item, false);
                if (h.GetCurrentWeapon() != item)
                {
                    // equip refused: the current weapon would be the wrong
                    // one, so the attack is skipped.
                    Plugin.Warn("The Paid Actor: " + a.Weapon.name + " could not be held; its attack is skipped.");
                    return;
                }
            }
            // Starts the primary or secondary attack of the held weapon.
            h.StartAttack(null, a.Secondary);
        }

        // Sounds play while the sound key is held together with the action's key.
        private static void Voices(Character c)
        {
            // Plays the sound of the first action whose key is pressed while the sound key is
            // held, one per frame.
            if (!Hold(KeyOf("sndmod"))) return;
            foreach (ActorAction a in _actions)
            {
                if (a.Sound != null && Down(a.Key))
                {
                    try
                    {
                        // Created at the creature's position and rotation with no parent.
                        a.Sound.Create(c.transform.position, c.transform.rotation, null, 1f, -1, ZDOID.None);
                    }
                    catch (Exception e) { Plugin.Warn("Sound failed: " + e.Message); }
                    ActorUi.Info(a.Label + ".");
                    return;
                }
            }
        }

        private static bool HasParam(Animator a, string name)
        {
            foreach (AnimatorControllerParameter p in a.parameters)
                if (p.name == name) return true;
            return false;
        }

        // Plays an emote on the creature. A creature without the emote's own
        // animator parameter plays it through EmoteAnim instead.
        public static bool Emote(string emote, bool oneshot)
        {
            // With no creature, an object form reports success without doing anything, and no form
            // reports false.
            Character c = Mob;
            if (c == null) return ItemGo != null;
            try
            {
                Plugin.Dbg("Emote asked for: " + emote + " (oneshot " + oneshot + ") by " + c.name);
                Animator a = c.GetComponentInChildren<Animator>();
                // An empty emote name does nothing but still succeeds.
                if (String.IsNullOrEmpty(emote)) return true;
                // A body with no animator plays the emote through an EmoteAnim, added if it lacks
                // one.
                if (a == null)
                {
                    EmoteAnim ea0 = c.GetComponent<EmoteAnim>();
                    if (ea0 == null) ea0 = c.gameObject.AddComponent<EmoteAnim>();
                    ea0.Play(emote, oneshot, c.GetHeight());
                    return true;
                }
                // The animator parameter looked for is the emote name with the prefix "emote_".
                string p = "emote_" + emote;
                ZSyncAnimation sync = c.GetComponent<ZSyncAnimation>();
                if (!HasParam(a, p))
                {
                    // no such parameter for this body: played by EmoteAnim
                    EmoteAnim ea = c.GetComponent<EmoteAnim>();
                    if (ea == null) ea = c.gameObject.AddComponent<EmoteAnim>();
                    // EmoteAnim returns false when it cannot play the emote, and a toast says so;
                    // the call still succeeds.
                    if (!ea.Play(emote, oneshot, c.GetHeight()))
                        Plugin.Toast(c.m_name + " cannot do '" + emote + "'");
                    return true;
                }
                // leave the previous gesture early
                if (!String.IsNullOrEmpty(_emoteState) && HasParam(a, "emote_" + _emoteState))
                    a.SetBool("emote_" + _emoteState, false);
                // Cleared here and set again only for a looping emote, so a one-shot leaves
                // nothing to turn off.
                _emoteState = "";
                // A one-shot is a trigger, sent through ZSyncAnimation when the creature has one.
                if (oneshot)
                {
                    // through the synced animation when there is one
                    if (sync != null) sync.SetTrigger(p);
                    else a.SetTrigger(p);
                }
                else
                {
                    // A looping emote stays on as a bool until the next emote call turns it off.
                    _emoteState = emote;
                    a.SetBool(p, true);
                }
            }
            catch (Exception e) { Plugin.Warn("Emote failed: " + e.Message); }
            // Returns true even when an exception was caught and logged.
            return true;
        }

        // Removes creatures marked as our puppet that were left over from an
        // earlier session, every few seconds.
        private static void CleanOrphans(Player p)
        {
            // Does nothing when the setting is missing or off.
            if (Plugin.CleanOrphans == null || !Plugin.CleanOrphans.Value) return;
            _orphanTimer -= Time.unscaledDeltaTime;
            if (_orphanTimer > 0f) return;
            // Runs at most once every 6 seconds of real time.
            _orphanTimer = 6f;
            try
            {
                long me = p.GetPlayerID();
                // A copy of the list is walked, because destroying creatures changes the live
                // list.
                foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                {
                    if (c == null || c == Mob || c.IsPlayer()) continue;
                    ZNetView itsNv = c.GetComponent<ZNetView>();
                    // Only creatures this client owns are removed.
                    if (itsNv == null || !itsNv.IsValid() || !itsNv.IsOwner()) continue;
                    // Only puppets marked with this player's ID count; the active creature was
                    // skipped above.
                    if (itsNv.GetZDO().GetLong(Puppet, 0L) != me) continue;
                    Plugin.Dbg("The Paid Actor: removed a creature left over from an earlier session (" + c.name + ").");
                    ZNetScene.instance.Destroy(c.gameObject);
                }
            }
            catch (Exception e) { Plugin.Warn("Orphan check failed: " + e.Message); }
        }

        // Whether an object is anyone's puppet. The answer is cached per
        // object for 1.5 seconds; the cache is cleared past 2000 entries.
        internal static bool IsPuppet(UnityEngine.Object owner, ZNetView nv)
        {
            // Reads the marker from the ZDO, with the result kept per instance id for 1.5 seconds
            // of game time.
            if (owner == null || nv == null) return false;
            int k = owner.GetInstanceID();
            KeyValuePair<float, bool> hit;
            if (PuppetCache.TryGetValue(k, out hit) && hit.Key > Time.time) return hit.Value;
            bool r = false;
            // Any nonzero marker counts, whichever player set it. An error reads as not a puppet.
            try { r = nv.IsValid() && nv.GetZDO().GetLong(Puppet, 0L) != 0L; } catch { }
            // Past 2000 entries the whole cache is dropped at once, not trimmed, and the new
            // answer is added after.
            if (PuppetCache.Count > 2000) PuppetCache.Clear();
            PuppetCache[k] = new KeyValuePair<float, bool>(Time.time + 1.5f, r);
            return r;
        }

        /// <summary>
        /// Keyed by instance id, holding the expiry time and the cached answer.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<float, bool>> PuppetCache
            = new Dictionary<int, KeyValuePair<float, bool>>();
    }
}
