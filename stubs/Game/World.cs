// Host-control API (not part of the game): builds the small world in code and gives the host its verbs (walk, place, hit, save...).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StandIn
{
    public static class World
    {
        static readonly List<GameObject> Prefabs = new List<GameObject>(), Items = new List<GameObject>();
        static Mesh _cube;
        static Material _mat;

        // ---- building blocks ----
        static GameObject Prefab(string name, string layer = null)
        {
            GameObject g = Host.AsPrefab(new GameObject(name));
            if (layer != null) g.layer = LayerMask.NameToLayer(layer);
            Prefabs.Add(g);
            return g;
        }

        static GameObject Part(GameObject parent, string name, Vector3 pos, params Type[] comps)
        {
            // When RectTransform is among the requested components it goes into the constructor,
            // so it replaces the plain Transform from the start; the loop then adds every other
            // type and skips it.
            GameObject g = new GameObject(name, comps.Contains(typeof(RectTransform)) ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            g.transform.SetParent(parent.transform, false);
            g.transform.localPosition = pos;
            foreach (Type t in comps) if (t != typeof(RectTransform)) g.AddComponent(t);
            return g;
        }

        // A box of the size standing on pos, drawn with a mesh.
        static GameObject Box(GameObject parent, string name, Vector3 pos, Vector3 size)
        {
            // The unit cube runs from -0.5 to 0.5, so it is raised half its height to rest its
            // base on pos: a 2 m tall wall at y 0 gets its centre at y 1.
            GameObject g = Part(parent, name, pos + Vector3.up * size.y * 0.5f, typeof(MeshFilter), typeof(MeshRenderer));
            g.transform.localScale = size;
            g.GetComponent<MeshFilter>().sharedMesh = _cube;
            g.GetComponent<MeshRenderer>().sharedMaterial = _mat;
            return g;
        }

        static EffectList Fx(params GameObject[] prefabs) =>
            new EffectList { m_effectPrefabs = prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray() };

        // A sound: a short falling tone of real samples.
        static GameObject Sfx(string name, float hz)
        {
            GameObject g = Prefab(name);
            // 8820 samples at 44100 Hz on one channel last 0.2 seconds; the loop fades the
            // amplitude linearly from 0.5 towards zero at the last sample.
            AudioClip clip = AudioClip.Create(name, 8820, 1, 44100, false);
            float[] d = new float[8820];
            for (int i = 0; i < d.Length; i++) d[i] = 0.5f * Mathf.Sin(2f * Mathf.PI * hz * i / 44100f) * (1f - i / (float)d.Length);
            clip.SetData(d, 0);
            g.AddComponent<AudioSource>();
            g.AddComponent<ZSFX>().m_audioClips = new[] { clip };
            g.AddComponent<TimedDestruction>().m_timeout = 1f;
            return g;
        }

        static GameObject Vfx(string name)
        {
            GameObject g = Prefab(name);
            g.AddComponent<ParticleSystem>();
            g.AddComponent<TimedDestruction>().m_timeout = 2f;
            return g;
        }

        static Attack Swing(string anim, float range, Attack.AttackType type = Attack.AttackType.Horizontal) =>
            new Attack { m_attackAnimation = anim, m_attackRange = range, m_attackType = type };

        static ItemDrop Item(string name, string display, ItemDrop.ItemData.ItemType type, Attack attack, float damage)
        {
            GameObject g = Prefab(name, "item");
            g.AddComponent<ZNetView>();
            g.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.8f);
            Box(g, "attach", Vector3.zero, new Vector3(0.1f, 0.1f, 0.7f));
            ItemDrop d = g.AddComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData s = d.m_itemData.m_shared;
            s.m_name = display; s.m_itemType = type; s.m_attack = attack; s.m_secondaryAttack = new Attack();
            s.m_damages.m_blunt = damage;
            d.m_itemData.m_dropPrefab = g;
            Items.Add(g);
            return d;
        }

        // A build piece: networked, solid, worn by hits, with snap points on its corners.
        static GameObject Building(string name, string display, Vector3 size, EffectList place, EffectList destroy)
        {
            GameObject g = Prefab(name, "piece");
            g.AddComponent<ZNetView>().m_persistent = true;
            BoxCollider c = g.AddComponent<BoxCollider>();
            c.size = size; c.center = Vector3.up * size.y * 0.5f;
            g.AddComponent<MeshRenderer>().sharedMaterial = _mat;
            Piece p = g.AddComponent<Piece>();
            p.m_name = display; p.m_placeEffect = place; p.m_destroyEffect = destroy;
            WearNTear w = g.AddComponent<WearNTear>();
            w.m_new = Box(g, "new", Vector3.zero, size);
            w.m_worn = Box(g, "worn", Vector3.zero, size * 0.95f);
            w.m_broken = Box(g, "broken", Vector3.zero, size * 0.8f);
            w.m_destroyedEffect = destroy;
            // The corners are scaled by the piece size, so a 2 x 2 x 0.2 wall gets snap points at
            // (-1, 0, 0), (1, 0, 0), (-1, 2, 0) and (1, 2, 0).
            foreach (Vector3 k in new[] { new Vector3(-0.5f, 0f, 0f), new Vector3(0.5f, 0f, 0f), new Vector3(-0.5f, 1f, 0f), new Vector3(0.5f, 1f, 0f) })
                Part(g, "_snappoint", Vector3.Scale(k, size)).tag = "snappoint";
            return g;
        }

        // A creature: networked body with eyes, a drawn model under an Animator, and its AI.
        static T Body<T>(string name, string display, Character.Faction f, float height, ItemDrop unarmed) where T : Humanoid
        {
            GameObject g = Prefab(name, "character");
            g.AddComponent<ZNetView>();
            g.AddComponent<Rigidbody>();
            CapsuleCollider c = g.AddComponent<CapsuleCollider>();
            // The radius is 30 percent of the height, capped at 0.5: the 0.6 m bat gets 0.18, and
            // the 1.8 m player gets 0.5 instead of 0.54.
            c.height = height; c.center = Vector3.up * height * 0.5f; c.radius = Mathf.Min(0.5f, height * 0.3f);
            Part(g, "EyePos", Vector3.up * height * 0.9f);
            GameObject vis = Part(g, "Visual", Vector3.zero, typeof(Animator));
            Box(vis, "body", Vector3.zero, new Vector3(height * 0.4f, height, height * 0.3f));
            g.AddComponent<ZSyncAnimation>();
            T h = g.AddComponent<T>();
            h.m_name = display; h.m_faction = f; h.m_unarmedWeapon = unarmed;
            h.m_hitEffects = Fx(Prefabs.Find(p => p.name == "vfx_smoke"));
            return h;
        }

        static Humanoid Creature(string name, string display, Character.Faction f, float height, ItemDrop unarmed, GameObject voice)
        {
            Humanoid h = Body<Humanoid>(name, display, f, height, unarmed);
            h.m_health = 30f;
            MonsterAI ai = h.gameObject.AddComponent<MonsterAI>();
            ai.m_idleSound = Fx(voice);
            ai.m_alertedEffects = Fx(voice);
            return h;
        }

        // A visitor that is no creature: a drawn model under an Animator with the given animator triggers.
        static GameObject Visitor(GameObject parent, string name, params string[] triggers)
        {
            GameObject vis = Part(parent, name, Vector3.zero, typeof(Animator));
            Box(vis, "model", Vector3.zero, new Vector3(0.4f, 0.5f, 0.6f));
            foreach (string t in triggers) vis.GetComponent<Animator>().ResetTrigger(t);
            vis.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = name };
            return vis;
        }

        static void Equip(Player p, GameObject item)
        {
            // Reuses an inventory item with this drop prefab if there is one, and otherwise picks
            // one up first, so repeated calls do not stack copies.
            ItemDrop.ItemData it = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab == item) ?? p.PickupPrefab(item, 1, false);
            p.EquipItem(it);
        }

        // ---- the world ----
        public static Player Player => Player.m_localPlayer;

        // Builds the prefabs, starts the game's systems, then puts the player (hammer in hand) and the creatures in the world.
        // Call it after the plug-ins are loaded, as the game loads a world after its mods (so ZNetScene.Awake's patches run).
        public static Player Boot()
        {
            _cube = new Mesh { name = "cube" };
            Vector3[] v = new Vector3[8];
            // The low three bits of i pick x, y and z of each corner: i = 5 (binary 101) gives
            // (0.5, -0.5, 0.5); the 36 indices below join these corners into twelve triangles.
            for (int i = 0; i < 8; i++) v[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
            _cube.vertices = v;
            _cube.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            _cube.RecalculateBounds();
            _cube.RecalculateNormals();
            _mat = new Material(Shader.Find("Standard")) { name = "standin" };
            GameObject smoke = Vfx("vfx_smoke"), crow = Vfx("vfx_crow_death"), poof = Sfx("sfx_raven_poof", 880f);
            GameObject build = Sfx("sfx_build_hammer_wood", 220f), doorFx = Sfx("sfx_door_open", 330f), voice = Sfx("sfx_creature", 110f);
            EffectList place = Fx(build, smoke), destroy = Fx(smoke);

            PieceTable table = Host.AsPrefab(new GameObject("_HammerPieceTable")).AddComponent<PieceTable>();
            table.m_pieces.Add(Building("wood_wall", "Wood wall", new Vector3(2f, 2f, 0.2f), place, destroy));
            GameObject door = Building("wood_door", "Wood door", new Vector3(1.2f, 2f, 0.2f), place, destroy);
            Door dr = door.AddComponent<Door>();
            dr.m_name = "Wood door"; dr.m_openEffects = Fx(doorFx); dr.m_closeEffects = Fx(doorFx);
            Part(door, "hinge", Vector3.zero, typeof(Animator));
            table.m_pieces.Add(door);
            GameObject fire = Building("fire_pit", "Campfire", new Vector3(1.5f, 0.4f, 1.5f), place, destroy);
            fire.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
            GameObject flame = Part(fire, "_enabled", Vector3.zero, typeof(ParticleSystem), typeof(Light));
            flame.SetActive(false);
            fire.AddComponent<Fireplace>().m_enabledObject = flame;
            table.m_pieces.Add(fire);
            GameObject sign = Building("sign", "Sign", new Vector3(1f, 1f, 0.1f), place, destroy);
            sign.GetComponent<Piece>().m_category = Piece.PieceCategory.Furniture;
            sign.AddComponent<Sign>().m_textWidget = Part(sign, "Text", new Vector3(0f, 0.7f, -0.06f), typeof(RectTransform), typeof(TMPro.TextMeshProUGUI)).GetComponent<TMPro.TMP_Text>();
            table.m_pieces.Add(sign);

            ItemDrop hammer = Item("Hammer", "$item_hammer", ItemDrop.ItemData.ItemType.Tool, Swing("swing_hammer", 2f), 2f);
            hammer.m_itemData.m_shared.m_buildPieces = table;
            foreach (string t in new[] { "Hoe", "Cultivator" })   // the other build tools, each with its own (here empty) piece table
                Item(t, "$item_" + t.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Tool, Swing("swing_hammer", 2f), 2f).m_itemData.m_shared.m_buildPieces = Host.AsPrefab(new GameObject("_" + t + "PieceTable")).AddComponent<PieceTable>();
            Item("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, Swing("swing_club", 2.2f), 12f)
                .m_itemData.m_shared.m_secondaryAttack = Swing("club_slam", 2.5f, Attack.AttackType.Area);
            ItemDrop fists = Item("PlayerUnarmed", "Fists", ItemDrop.ItemData.ItemType.OneHandedWeapon, Swing("punch", 2f), 6f);
            ItemDrop tusks = Item("boar_base_attack", "Tusks", ItemDrop.ItemData.ItemType.OneHandedWeapon, Swing("attack", 1.8f), 8f);
            tusks.m_itemData.m_shared.m_attack.m_attackHeight = 0.5f;   // a low body strikes low
            GameObject aoe = Prefab("bat_spit_aoe");
            aoe.AddComponent<Aoe>().m_damage.m_poison = 4f;
            GameObject spit = Prefab("bat_spit_projectile");
            Projectile pr = spit.AddComponent<Projectile>();
            pr.m_spawnOnHit = aoe; pr.m_hitEffects = Fx(smoke);
            Attack spitAttack = Swing("spit", 12f, Attack.AttackType.Projectile);
            spitAttack.m_attackProjectile = spit;
            ItemDrop bite = Item("bat_spit", "Spit", ItemDrop.ItemData.ItemType.OneHandedWeapon, spitAttack, 3f);

            Player pl = Body<Player>("Player", "Human", Character.Faction.Players, 1.8f, fists);
            pl.m_health = 100f;
            GameObject vis = pl.transform.Find("Visual").gameObject;
            vis.GetComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
            {
                name = "player",
                Clips = new[] { "Idle", "Walk New", "Jog New", "Jog New Fast", "Run New" }.Select(n => new AnimationClip { name = n }).ToArray()
            };
            GameObject hips = Part(vis, "Armature", Vector3.zero), spine = Part(Part(hips, "Hips", Vector3.up * 0.95f), "Spine", Vector3.up * 0.3f);
            Part(spine, "Head", Vector3.up * 0.5f);
            VisEquipment ve = pl.gameObject.AddComponent<VisEquipment>();
            ve.m_rightHand = Part(spine, "RightHand", new Vector3(0.35f, 0f, 0.2f)).transform;
            ve.m_leftHand = Part(spine, "LeftHand", new Vector3(-0.35f, 0f, 0.2f)).transform;
            SkinnedMeshRenderer skin = Part(vis, "body_skin", Vector3.zero, typeof(SkinnedMeshRenderer)).GetComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = _cube; skin.rootBone = hips.transform; skin.bones = hips.GetComponentsInChildren<Transform>(true); skin.sharedMaterial = _mat;
            pl.gameObject.AddComponent<PlayerController>();

            Humanoid boar = Creature("Boar", "Boar", Character.Faction.ForestMonsters, 1f, tusks, voice);
            boar.m_speed = 3f; boar.m_runSpeed = 5f;
            Humanoid bat = Creature("Bat", "Bat", Character.Faction.PlainsMonsters, 0.6f, bite, voice);
            bat.m_flying = true;
            bat.GetComponent<MonsterAI>().m_randomFly = true;
            Creature("Skeleton", "Skeleton", Character.Faction.Undead, 1.9f, fists, voice).GetComponent<MonsterAI>().m_sleeping = true;   // sleeps till woken; not spawned
            GameObject odin = Prefab("odin");
            odin.AddComponent<ZNetView>();
            odin.AddComponent<Odin>();
            Visitor(odin, "Visual");
            GameObject raven = Prefab("Raven");
            foreach (string n in new[] { "Hugin", "Munin" })
            {
                GameObject bird = Part(raven, n, Vector3.zero);
                Raven r = bird.AddComponent<Raven>();
                r.m_isMunin = n == "Munin";
                r.m_visual = Visitor(bird, "visual", "flyaway", "poff", "teleportin", "flyin");
                r.m_exclamation = Box(bird, "exclamation", Vector3.up, new Vector3(0.1f, 0.3f, 0.1f));
                r.m_despawnEffect = Fx(crow, poof);
            }
            GameObject valk = Prefab("Valkyrie");
            valk.AddComponent<ZNetView>();
            valk.AddComponent<Valkyrie>();
            Visitor(valk, "Visual", "fly");

            GameSystems.Boot(Prefabs, Items, raven);
            GameObject ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("terrain") };
            BoxCollider gc = ground.AddComponent<BoxCollider>();
            gc.size = new Vector3(2000f, 1f, 2000f); gc.center = Vector3.down * 0.5f;

            // Spawn looks the prefab up through ZNetScene, so this only works after
            // GameSystems.Boot has registered the prefab list.
            Player p = Spawn("Player", Vector3.zero).GetComponent<Player>();
            Player.m_localPlayer = p;
            p.m_playerID = 1001L;
            p.m_playerName = Game.instance.GetPlayerProfile().GetName();
            foreach (GameObject g in table.m_pieces) p.GetKnownRecipes().Add(g.GetComponent<Piece>().m_name);
            p.SetLookDir(new Vector3(0f, -0.3f, 1f));
            Equip(p, hammer.gameObject);
            Spawn("Boar", new Vector3(12f, 0f, -12f));
            Spawn("Bat", new Vector3(-25f, 4f, 25f));
            Host.Frame();
            return p;
        }

        public static GameObject Spawn(string name, Vector3 pos)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            return prefab != null ? UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity) : null;
        }

        // Walks the player by (x, z) metres: it turns that way and holds the forward key until it has gone that far.
        public static void Walk(float x, float z)
        {
            Player p = Player;
            Vector3 d = new Vector3(x, 0f, z), from = p.transform.position;
            if (d.magnitude < 0.01f) return;
            p.SetLookDir(d.normalized + Vector3.down * 0.3f);
            Host.KeyDown(KeyCode.W);
            // The frame cap is 60 frames per metre plus two metres' worth: Walk(3, 4) covers 5 m,
            // so it allows 420 frames. It stops early once the flat distance along d reaches 4.95
            // m.
            for (int i = 0; i < 60 * (int)(d.magnitude + 2f); i++)
            {
                Host.Frame();
                Vector3 went = p.transform.position - from;
                if (Vector3.Dot(new Vector3(went.x, 0f, went.z), d.normalized) >= d.magnitude - 0.05f) break;
            }
            Host.KeyUp(KeyCode.W);
            Host.Frame();
        }

        // Turns the player to look along (x, z), slightly down as the game's camera does.
        public static void Look(float x, float z) => Player.SetLookDir(new Vector3(x, 0f, z).normalized + Vector3.down * 0.3f);

        // Takes the item (by prefab name) in hand; an empty name puts the right hand's item away.
        public static void Equip(string item)
        {
            if (string.IsNullOrEmpty(item)) Player.UnequipItem(Player.RightItem);
            else Equip(Player, ObjectDB.instance.GetItemPrefab(item));
            Host.Frame();
        }

        // Chooses the piece (prefab or piece name) on the hammer's table and builds it where the ghost stands.
        public static bool Place(string pieceName)
        {
            Player p = Player;
            if (!p.InPlaceMode()) Equip("Hammer");
            PieceTable t = p.GetBuildTool();
            p.UpdateAvailablePiecesList();
            Piece piece = t.GetPiecesInSelectedCategory().Find(x => x.gameObject.name == pieceName || x.m_name == pieceName);
            if (piece == null || !t.SetSelected(piece)) { System.Console.WriteLine("[world] no piece '" + pieceName + "' on the hammer"); return false; }
            // This frame lets Player.Update see that the selected prefab changed, rebuild the
            // ghost for it and move it to the aim point before its position and rotation are read.
            Host.Frame();
            GameObject ghost = p.GetPlacementGhost();
            p.PlacePiece(piece, ghost.transform.position, ghost.transform.rotation);
            Host.Frame();
            return true;
        }

        // The hammer's remove button on what the player aims at.
        public static void Remove()
        {
            Host.MouseDown(2);
            Host.Frame();
            Host.MouseUp(2);
            Host.Frame();
        }

        // Strikes with what the player holds (bare hands when it is no weapon) at what is in front of it.
        public static void Hit(bool secondary = false)
        {
            if (!Player.StartAttack(null, secondary)) return;
            // Waits at most 120 frames for the attack to finish.
            for (int i = 0; i < 120 && Player.InAttack(); i++) Host.Frame();
        }

        // Picks an emote on the emote wheel.
        public static void Emote(string name, bool oneshot = true) { Player.StartEmote(name, oneshot); Host.Frame(); }

        public static void SaveWorld() { ZNet.instance.Save(true); Host.Frame(); }

        public static void Console(string line) { global::Console.instance.TryRunCommand(line); Host.Frame(); }

        public static void MakeClient(bool admin) => ZNet.instance.MakeClient(admin);

        public static ZNetPeer AddPeer(long uid, string name, bool admin = false) => ZNet.instance.AddPeer(uid, name, admin);
    }
}
