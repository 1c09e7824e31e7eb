/*
 * Lays procedural emote poses over a character every frame without a second animator. Bones are
 * found once, lazily, from their names and from where they sit relative to the root. Play picks a
 * named emote and its timing. Each LateUpdate advances time, blends a weight in and out, and asks
 * Make for the pose at that time. When limb bones exist, Apply turns them on top of the animated
 * pose; otherwise ApplyBody moves the root's visible children, captured at Play, as one figure.
 * Stop starts a 0.3 s fade, after which those captured children are put back.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Quariza.ContentTools;

/// <summary>Drives an emote's extra bone movement on top of the base animation, without a second animator:
/// the bones are turned in LateUpdate, after the animation has posed them.</summary>
internal sealed class EmoteAnim : MonoBehaviour
{
    /// <summary>
    /// Bone slots filled by FindBones; each keeps the first transform that matched and stays null
    /// when the rig has no such bone.
    /// </summary>
    private Transform _lHand, _rHand, _hips, _head, _lArm, _rArm, _lFore, _rFore;
    private Transform _lThigh, _rThigh, _lShin, _rShin;
    /// <summary>
    /// At most three spine or chest bones, in hierarchy order; Apply splits the spine angles evenly
    /// among them.
    /// </summary>
    private readonly List<Transform> _spine = new();
    /// <summary>
    /// Set at the start of FindBones, so the search runs once per component even when it finds
    /// nothing.
    /// </summary>
    private bool _found;
    private string _name;
    /// <summary>
    /// Seconds since Play; Make oscillates on it and the fade-in and one-shot end are measured
    /// against it.
    /// </summary>
    private float _t;
    private float _dur;
    /// <summary>
    /// True when the emote holds until Stop instead of ending at _dur.
    /// </summary>
    private bool _sustained;
    private bool _playing;
    /// <summary>
    /// Set by Stop; _endT then counts the seconds of the fade out.
    /// </summary>
    private bool _ending;
    private float _endT;
    /// <summary>
    /// Scale for Pose.Drop, which is a fraction of this height; Play keeps it at 0.5 or more.
    /// </summary>
    private float _height = 1.8f;
    /// <summary>
    /// True when FindBones found a head, spine, upper arm or thigh; otherwise emotes move the whole
    /// figure.
    /// </summary>
    private bool _limbs;
    // the whole figure, when the body carries no limb bones of its own
    private readonly List<Transform> _bodyParts = new();
    /// <summary>
    /// Local position and rotation of each captured part at capture time, index-aligned with
    /// _bodyParts.
    /// </summary>
    private readonly List<Vector3> _bodyPos = new();
    private readonly List<Quaternion> _bodyRot = new();

    /// <summary>
    /// Reduces a name to its last path segment in lower-case letters only, so digits, spaces and
    /// punctuation drop out: "Bip01 L UpperArm" becomes "biplupperarm".
    /// </summary>
    private static string Norm(string n)
    {
        int i = n.LastIndexOf('/');
        if (i >= 0) n = n[(i + 1)..];
        var sb = new StringBuilder();
        foreach (char ch in n.ToLowerInvariant()) if (ch >= 'a' && ch <= 'z') sb.Append(ch);
        return sb.ToString();
    }

    private Transform Root()
    {
        var c = GetComponent<Character>();
        return c != null ? c.transform : transform;
    }

    /// <summary>
    /// Fills a slot only while it is empty, so the first matching bone in hierarchy order wins.
    /// </summary>
    private static void Slot(ref Transform l, ref Transform r, Transform t, bool left)
    {
        if (left) { if (l == null) l = t; }
        else { if (r == null) r = t; }
    }

    private void FindBones()
    {
        _found = true;
        var root = Root();
        var rp = root.position;
        _spine.Clear();
        foreach (var t in GetComponentsInChildren<Transform>(true))
        {
            if (t == root) continue;
            string n = Norm(t.name);
            // Names from attachments, armour, weapons and effects are skipped, and so are names
            // with no letters left after Norm.
            if (n.Length == 0 || n.Contains("armature") || n.Contains("armor") || n.Contains("weapon")
                || n.Contains("attach") || n.Contains("effect")) continue;
            // The side comes from where the bone sits, not from its name: a bone on the negative
            // side of the root's right axis goes in the left slot.
            bool left = Vector3.Dot(t.position - rp, root.right) < 0f;
            // The order of these tests matters: "forearm" and "lowerarm" come before "arm",
            // fingers and thumbs before "hand", feet and toes before "leg", so "leftforearm" lands
            // in a forearm slot and "lefthandthumb" in none. A head must not contain "end" or
            // "top", which keeps tip bones out.
            if (n.Contains("head") && !n.Contains("end") && !n.Contains("top") && _head == null) _head = t;
            else if ((n == "hips" || n == "pelvis" || n == "hip" || n.Contains("pelvis")) && _hips == null) _hips = t;
            else if ((n.Contains("spine") || n.Contains("chest")) && _spine.Count < 3) _spine.Add(t);
            else if (n.Contains("forearm") || n.Contains("lowerarm")) Slot(ref _lFore, ref _rFore, t, left);
            else if (n.Contains("finger") || n.Contains("thumb")) continue;
            else if (n.Contains("hand")) Slot(ref _lHand, ref _rHand, t, left);
            else if (n.Contains("arm") || n.Contains("upperarm")) Slot(ref _lArm, ref _rArm, t, left);
            else if (n.Contains("thigh") || n.Contains("upleg") || n.Contains("upperleg")) Slot(ref _lThigh, ref _rThigh, t, left);
            else if (n.Contains("foot") || n.Contains("toe")) continue;
            else if (n.Contains("calf") || n.Contains("shin") || n.Contains("lowerleg") || n.Contains("leg"))
                Slot(ref _lShin, ref _rShin, t, left);
        }
        // Hands, forearms, hips and shins alone do not count, so a rig with only those is moved as
        // a whole body.
        _limbs = _lArm != null || _rArm != null || _lThigh != null || _rThigh != null || _head != null || _spine.Count > 0;
        Plugin.Dbg("Emotes: " + name + " bones: head " + (_head != null) + ", spine " + _spine.Count
            + ", arms " + (_lArm != null) + "/" + (_rArm != null) + ", forearms " + (_lFore != null) + "/" + (_rFore != null)
            + ", thighs " + (_lThigh != null) + "/" + (_rThigh != null) + ", shins " + (_lShin != null) + "/" + (_rShin != null)
            + (_limbs ? "" : " (whole body)"));
    }

    public Transform RightHand()
    {
        if (!_found) FindBones();
        // without a hand bone of its own, the tool follows the end of the arm chain instead
        return _rHand ?? ChainEnd(_rFore ?? _rArm);
    }

    /// <summary>Follow an arm down, at most four joints, while there is exactly one way on: children that are
    /// attachments, weapons, effects or armor do not count.</summary>
    private static Transform ChainEnd(Transform t)
    {
        // Example: an arm whose only child is the forearm, whose only child is the wrist, which
        // has five finger children, stops at the wrist. A null start returns null.
        for (int i = 0; t != null && i < 4; i++)
        {
            Transform only = null;
            int n = 0;
            for (int c = 0; c < t.childCount; c++)
            {
                string cn = Norm(t.GetChild(c).name);
                // Same exclusions as FindBones, so gear hanging off a joint does not end the walk.
                if (cn.Contains("attach") || cn.Contains("weapon") || cn.Contains("effect") || cn.Contains("armor")) continue;
                only = t.GetChild(c); n++;
            }
            // Zero or several remaining children end the walk at the current joint.
            if (n != 1) break;
            t = only;
        }
        return t;
    }

    public bool CanEmote()
    {
        if (!_found) FindBones();
        // every figure has a pose: the limb bones when there are any, otherwise the whole figure
        return true;
    }

    public bool Play(string emote, bool oneshot, float height)
    {
        // CanEmote is always true; the call makes sure bones are found before _limbs is read
        // below.
        if (!CanEmote()) return false;
        _height = Mathf.Max(0.5f, height);
        // Make at time zero only supplies the duration and the hold flag; an unknown name returns
        // false and leaves the current emote untouched.
        if (!Make(emote, 0f, out _, out float d, out bool sustain)) return false;
        _name = emote;
        _dur = d;
        // A request that is not one-shot holds any emote until Stop.
        _sustained = sustain || !oneshot;
        _t = 0f;
        // In whole-body mode a running emote is undone first, so the new capture stores the
        // resting pose rather than the moved one.
        if (!_limbs) { if (_playing) RestoreBody(); CaptureBody(); }
        _playing = true;
        _ending = false;
        return true;
    }

    public void Stop()
    {
        // A second Stop during the fade does not restart it.
        if (_playing && !_ending) { _ending = true; _endT = 0f; }
    }

    public bool Playing => _playing;

    /// <summary>
    /// Empty while fading out, although Playing stays true until the fade ends.
    /// </summary>
    public string Current => _playing && !_ending ? _name : "";

    public float Age => _t;

    /// <summary>
    /// True when t is a itself or any descendant of it.
    /// </summary>
    private static bool Under(Transform t, Transform a) => a != null && t != null && (t == a || t.IsChildOf(a));

    /// <summary>Some figures dress the two arms with bones of their own; if the grip bone ended up on the
    /// wrong one, the two are named the other way round.</summary>
    public void MatchRightHand(Transform joint)
    {
        if (!_found) FindBones();
        if (joint == null) return;
        bool onR = Under(joint, _rHand) || Under(joint, _rFore) || Under(joint, _rArm);
        bool onL = Under(joint, _lHand) || Under(joint, _lFore) || Under(joint, _lArm);
        // Swaps only when the joint lies under a left arm bone and under no right one; thighs and
        // shins keep their sides.
        if (!onL || onR) return;
        (_lArm, _rArm) = (_rArm, _lArm);
        (_lFore, _rFore) = (_rFore, _lFore);
        (_lHand, _rHand) = (_rHand, _lHand);
        Plugin.Dbg("Emotes: the arms were sorted the other way round for this creature; left and right were swapped to match the hand of the game.");
    }

    public Transform LeftHand()
    {
        if (!_found) FindBones();
        // Unlike RightHand, this takes the forearm or arm itself without following the chain to
        // its end.
        return _lHand ?? _lFore ?? _lArm;
    }

    /// <summary>
    /// Runs after the animator has posed the bones for the frame, so the rotations Apply adds land
    /// on freshly animated bones instead of piling up on last frame's.
    /// </summary>
    private void LateUpdate()
    {
        if (!_playing) return;
        float dt = Time.deltaTime;
        _t += dt;
        if (!Make(_name, _t, out var p, out _, out _)) { _playing = false; return; }
        // Weight k fades in over 0.3 s: at _t = 0.15 the clamp gives 0.5 and SmoothStep gives 0.5.
        // For a 2.5 s one-shot the fade out starts at 2.2 s, and at 2.35 s it caps k at 0.5.
        float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(_t / 0.3f));
        // near the end, drift back to nothing
        if (!_sustained && _t > _dur - 0.3f)
            k = Mathf.Min(k, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_dur - _t) / 0.3f)));
        // After Stop the cap falls linearly, so 0.15 s later k is at most 0.5.
        if (_ending) { _endT += dt; k = Mathf.Min(k, 1f - Mathf.Clamp01(_endT / 0.3f)); }
        // a one-shot emote stops at its end, a stopped one once it has faded out
        if ((!_sustained && _t >= _dur) || (_ending && _endT >= 0.3f)) { _playing = false; RestoreBody(); return; }
        // Limb mode adds deltas to animated bones; whole-body mode writes absolute poses from the
        // captured rest values.
        if (_limbs) Apply(p, k); else ApplyBody(p, k);
    }

    /// <summary>Keep where the whole figure stands, so it can be put back after a body emote.</summary>
    private void CaptureBody()
    {
        // Only direct children of the root are taken, each with its local pose.
        _bodyParts.Clear(); _bodyPos.Clear(); _bodyRot.Clear();
        var root = Root();
        for (int i = 0; i < root.childCount; i++)
        {
            var c = root.GetChild(i);
            if (c.name.EndsWith("(Clone)")) continue; // our own gear
            if (c.GetComponentInChildren<Renderer>(true) == null) continue; // nothing drawn under it
            _bodyParts.Add(c); _bodyPos.Add(c.localPosition); _bodyRot.Add(c.localRotation);
        }
    }

    private void RestoreBody()
    {
        // Parts destroyed since capture are skipped; with an empty list, as in limb mode, this
        // does nothing.
        for (int i = 0; i < _bodyParts.Count; i++)
            if (_bodyParts[i] != null) { _bodyParts[i].localPosition = _bodyPos[i]; _bodyParts[i].localRotation = _bodyRot[i]; }
    }

    /// <summary>Body level emote: the whole figure bends and bobs when it has nothing else to move.</summary>
    private void ApplyBody(Pose p, float k)
    {
        var root = Root();
        // Arm angles have no bones to move here, so they become a small sway and bob: cheer's two
        // 165° raises give 330 × 0.0005 = 0.165.
        float arm = (p.LRaise + p.RRaise + p.LFwd + p.RFwd) * 0.0005f;
        float twist = (p.HipsYaw + p.SpineYaw + p.HeadYaw * 0.5f) * k;
        float bow = (p.SpinePitch + p.HeadPitch * 0.4f) * k;
        // Uneven raises add a lean, and the arm term adds a wobble of up to arm × 8 degrees at 9
        // rad/s.
        float sway = (p.HeadRoll + p.SpineRoll + (p.LRaise - p.RRaise) * 0.04f) * k + arm * 8f * Mathf.Sin(_t * 9f) * k;
        // Sit's Drop of 0.25 at height 1.8 lowers the figure by 0.45 at full weight; negative
        // values lift it.
        float drop = (p.Drop * _height - arm * 0.1f * Mathf.Abs(Mathf.Sin(_t * 7f))) * k;
        // Twist turns about world up, sway about the root's forward axis and bow about its right
        // axis.
        var turn = Quaternion.AngleAxis(twist, Vector3.up) * Quaternion.AngleAxis(sway, root.forward)
            * Quaternion.AngleAxis(bow, root.right);
        for (int i = 0; i < _bodyParts.Count; i++)
        {
            var t = _bodyParts[i];
            if (t == null) continue;
            // Each part is rebuilt from its captured rest pose, turned about the root position and
            // lowered, so nothing accumulates from frame to frame.
            var pos = root.TransformPoint(_bodyPos[i]);
            var rot = root.rotation * _bodyRot[i];
            t.position = root.position + turn * (pos - root.position) - Vector3.up * drop;
            t.rotation = turn * rot;
        }
    }

    private void Apply(Pose p, float k)
    {
        Transform root = transform;
        var c = GetComponent<Character>();
        if (c != null) root = c.transform;
        var right = root.right;
        var fwd = root.forward;
        var up = Vector3.up;

        if (_hips != null)
        {
            // Hips are touched only for a noticeable yaw or drop.
            if (Mathf.Abs(p.HipsYaw) > 0.01f)
                _hips.rotation = Quaternion.AngleAxis(p.HipsYaw * k, up) * _hips.rotation;
            if (Mathf.Abs(p.Drop) > 0.001f)
                _hips.position -= up * (p.Drop * k * _height);
        }
        int n = _spine.Count;
        for (int i = 0; i < n; i++)
        {
            // Each spine bone gets k/n of the spine angles, so bow's 42° over three bones is 14°
            // each at full weight.
            float f = k / n;
            // World-space rotations pre-multiplied onto the current one: pitch applies first, then
            // roll, then yaw.
            _spine[i].rotation = Quaternion.AngleAxis(p.SpineYaw * f, up)
                * Quaternion.AngleAxis(p.SpineRoll * f, fwd)
                * Quaternion.AngleAxis(p.SpinePitch * f, right) * _spine[i].rotation;
        }
        if (_head != null)
            _head.rotation = Quaternion.AngleAxis(p.HeadYaw * k, up)
                * Quaternion.AngleAxis(p.HeadRoll * k, fwd)
                * Quaternion.AngleAxis(p.HeadPitch * k, right) * _head.rotation;

        // raise: positive lifts the arm to the side; fwd: positive swings it forward
        Arm(_lArm, -p.LRaise * k, p.LFwd * k, fwd, right);
        // The left raise is negated on the line before, mirroring the turn about the forward axis
        // so equal raises lift both arms outward.
        Arm(_rArm, p.RRaise * k, p.RFwd * k, fwd, right);
        // Forearms and thighs turn by a negative angle about the root's right axis, while shins
        // turn the other way.
        if (_lFore != null) _lFore.rotation = Quaternion.AngleAxis(-p.LBend * k, right) * _lFore.rotation;
        if (_rFore != null) _rFore.rotation = Quaternion.AngleAxis(-p.RBend * k, right) * _rFore.rotation;

        if (_lThigh != null) _lThigh.rotation = Quaternion.AngleAxis(-p.Thigh * k, right) * _lThigh.rotation;
        if (_rThigh != null) _rThigh.rotation = Quaternion.AngleAxis(-p.Thigh * k, right) * _rThigh.rotation;
        if (_lShin != null) _lShin.rotation = Quaternion.AngleAxis(p.Shin * k, right) * _lShin.rotation;
        if (_rShin != null) _rShin.rotation = Quaternion.AngleAxis(p.Shin * k, right) * _rShin.rotation;
    }

    private static void Arm(Transform a, float raise, float fwdSwing, Vector3 fwd, Vector3 right)
    {
        if (a == null) return;
        // The raise about the forward axis is applied first, then the forward swing about the
        // right axis, both in world space.
        a.rotation = Quaternion.AngleAxis(-fwdSwing, right) * Quaternion.AngleAxis(raise, fwd) * a.rotation;
    }

    /// <summary>
    /// Angles in degrees, all zero by default; Drop is a fraction of figure height, positive
    /// lowering; L and R fields are per arm.
    /// </summary>
    private struct Pose
    {
        public float HeadYaw, HeadPitch, HeadRoll;
        public float SpinePitch, SpineYaw, SpineRoll;
        public float HipsYaw, Drop;
        public float LRaise, RRaise, LFwd, RFwd, LBend, RBend;
        public float Thigh, Shin;
    }

    private static bool Make(string name, float t, out Pose p, out float dur, out bool sustain)
    {
        // Every call starts from a zero pose, a 2.5 s duration and no hold; each case overrides
        // only what it uses.
        p = new Pose();
        dur = 2.5f;
        sustain = false;
        // Shared 9 rad/s oscillation for cases that wave.
        float s = Mathf.Sin(t * 9f);
        switch (name)
        {
            case "toolhold": // holding a tool to the front: the right hand and arm are taken by it
                p.RFwd = 35f; p.RBend = 40f;
                sustain = true;
                break;
            case "toolswing": // a short swing, then back to holding it
                // sin(clamp(t / 0.6) × π) rises from 0 to 1 at 0.3 s and back to 0 at 0.6 s, after
                // which the arm rests on the hold values for the rest of the 0.9 s.
                p.RFwd = 35f + 75f * Mathf.Sin(Mathf.Clamp01(t / 0.6f) * Mathf.PI);
                p.RBend = 40f + 30f * Mathf.Sin(Mathf.Clamp01(t / 0.6f) * Mathf.PI);
                p.SpinePitch = 10f * Mathf.Sin(Mathf.Clamp01(t / 0.6f) * Mathf.PI);
                dur = 0.9f;
                break;
            case "wave": // raise the right hand and wave, head turned a little
                p.RRaise = 140f + 20f * s;
                p.RBend = 20f;
                p.HeadYaw = -8f;
                break;
            case "sit":
                p.Thigh = 85f; p.Shin = 90f; p.Drop = 0.25f;
                p.SpinePitch = -3f;
                sustain = true;
                break;
            case "challenge": // fists in front, leaning forward
                p.LRaise = 20f; p.RRaise = 20f; p.LFwd = 40f; p.RFwd = 40f;
                p.LBend = 80f; p.RBend = 80f;
                p.SpinePitch = -12f; p.HeadPitch = -8f;
                break;
            case "cheer":
                p.LRaise = 165f; p.RRaise = 165f;
                p.Drop = -Mathf.Abs(Mathf.Sin(t * 6f)) * 0.08f;
                p.HeadPitch = -15f;
                dur = 2.5f;
                break;
            case "nonono": // head and arm shake side to side
                p.HeadYaw = 30f * Mathf.Sin(t * 8f);
                p.SpineYaw = 6f * Mathf.Sin(t * 8f);
                p.RFwd = 70f; p.RBend = 60f;
                p.RRaise = 20f * Mathf.Sin(t * 8f);
                dur = 2f;
                break;
            case "thumbsup":
                p.RFwd = 70f; p.RBend = 85f;
                p.HeadPitch = 6f;
                dur = 2f;
                break;
            case "point": // arm straight out in front
                p.RFwd = 88f; p.RBend = 5f;
                p.HeadYaw = 6f; // towards the point
                break;
            case "blowkiss":
                // The bend stays at 130 until 1.2 s, then eases to 90 by 2.2 s.
                p.RFwd = 100f; p.RBend = 130f - 40f * Mathf.Clamp01(t - 1.2f);
                p.SpinePitch = 6f; p.HeadRoll = 8f;
                break;
            case "bow":
                p.SpinePitch = 42f; p.HeadPitch = 14f;
                p.LFwd = 15f; p.RFwd = 15f;
                dur = 2.6f;
                break;
            case "cower": // small, arms in
                p.SpinePitch = 30f; p.HeadPitch = 20f;
                p.LFwd = 80f; p.RFwd = 80f; p.LBend = 110f; p.RBend = 110f;
                p.Thigh = 55f; p.Shin = 70f; p.Drop = 0.18f;
                p.SpineRoll = 3f * Mathf.Sin(t * 22f); // a shiver
                dur = 3f;
                break;
            case "cry": // arms up over the face, shaking
                p.SpinePitch = 15f; p.HeadPitch = 28f;
                p.LFwd = 95f; p.RFwd = 95f; p.LBend = 135f; p.RBend = 135f;
                p.SpinePitch += 3f * Mathf.Sin(t * 14f);
                dur = 3f;
                break;
            case "despair": // slumped over, hands limp, looking down
                p.HeadPitch = 30f; p.SpinePitch = 20f;
                p.LFwd = 120f; p.RFwd = 120f; p.LBend = 130f; p.RBend = 130f;
                p.Thigh = 25f; p.Shin = 30f; p.Drop = 0.08f;
                dur = 3f;
                break;
            case "flex": // arms bent back, upper body firm
                p.LRaise = 90f; p.RRaise = 90f;
                p.LBend = 105f; p.RBend = 105f;
                p.SpinePitch = -6f; p.HeadPitch = -6f;
                p.LRaise += 5f * Mathf.Sin(t * 7f); p.RRaise += 5f * Mathf.Sin(t * 7f);
                dur = 3f;
                break;
            case "comehere": // the right hand curls towards the body, beckoning
                p.RFwd = 80f;
                p.RBend = 25f + 45f * Mathf.Abs(Mathf.Sin(t * 5f));
                p.HeadPitch = -4f;
                break;
            case "headbang":
                p.HeadPitch = 40f * Mathf.Sin(t * 10f);
                p.SpinePitch = 10f * Mathf.Sin(t * 10f);
                p.LFwd = 30f; p.RFwd = 30f; p.LBend = 90f; p.RBend = 90f; // arms held bent in front
                dur = 3f;
                break;
            case "kneel": // down low with the knees bent, waiting
                p.Thigh = 20f; p.Shin = 100f; p.Drop = 0.22f;
                p.SpinePitch = 12f; p.HeadPitch = 10f;
                sustain = true;
                break;
            case "laugh": // head back, upper body shaking
                p.SpinePitch = 8f * Mathf.Sin(t * 12f) - 6f;
                p.HeadPitch = -15f;
                p.LFwd = 50f; p.RFwd = 50f; p.LBend = 80f; p.RBend = 80f;
                break;
            case "roar":
                p.HeadPitch = -32f; p.SpinePitch = -14f;
                p.LRaise = 70f; p.RRaise = 70f; p.LBend = 40f; p.RBend = 40f;
                dur = 2f;
                break;
            case "shrug":
                p.LRaise = 25f; p.RRaise = 25f; p.LBend = 85f; p.RBend = 85f;
                p.HeadRoll = 10f;
                dur = 2f;
                break;
            case "dance":
                p.HipsYaw = 25f * Mathf.Sin(t * 4f);
                p.SpineYaw = -12f * Mathf.Sin(t * 4f);
                p.Drop = -Mathf.Abs(Mathf.Sin(t * 4f)) * 0.06f;
                p.LRaise = 100f + 40f * Mathf.Sin(t * 4f);
                p.RRaise = 100f - 40f * Mathf.Sin(t * 4f);
                p.HeadRoll = 8f * Mathf.Sin(t * 4f);
                dur = 5f;
                break;
            case "relax": // arms up behind, leaning back a little
                p.SpinePitch = -6f; p.HeadRoll = 6f;
                p.LRaise = 120f; p.RRaise = 120f; p.LBend = 140f; p.RBend = 140f;
                dur = 4f;
                break;
            case "toast": // one arm out in front, as if raising a drink
                p.RFwd = 75f; p.RBend = 80f;
                p.HeadPitch = -6f;
                break;
            case "rest": // sat down, more at ease
                p.Thigh = 85f; p.Shin = 90f; p.Drop = 0.25f;
                p.SpinePitch = -12f; p.HeadPitch = -10f;
                p.LRaise = 110f; p.RRaise = 110f; p.LBend = 130f; p.RBend = 130f;
                dur = 5f;
                break;
            case "vibe": // the head nods, the hips sway gently
                p.HeadPitch = 10f * Mathf.Sin(t * 5f);
                p.HipsYaw = 12f * Mathf.Sin(t * 2.5f);
                p.LFwd = 20f; p.RFwd = 20f; p.LBend = 40f; p.RBend = 40f;
                p.Drop = -Mathf.Abs(Mathf.Sin(t * 5f)) * 0.03f;
                dur = 4f;
                break;
            case "loveyou": // both arms curving in front, like a heart
                p.LFwd = 60f; p.RFwd = 60f; p.LBend = 115f; p.RBend = 115f;
                p.HeadRoll = 8f; p.SpinePitch = 5f;
                dur = 3f;
                break;
            default:
                // Unknown names give false, which Play uses to refuse the emote and LateUpdate to
                // stop playing.
                return false;
        }
        return true;
    }
}
