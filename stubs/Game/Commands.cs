// The stand-in game's typed commands (the host example reads them from standard input; tests send
// the same): the BoneMenu, frames, moving and aiming the player, spawning, boxes, hands, seats, buttons,
// sticks, shots, hits, level change. Each answers only what the command asks to see (menu, where).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;

namespace StandIn
{
    public static class Commands
    {
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static Vector3 V(string[] w, int i) => new Vector3(F(w[i]), F(w[i + 1]), F(w[i + 2]));
        static string S(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.00}, {1:0.00}, {2:0.00})", v.x, v.y, v.z);

        /// <summary>Runs one command line; returns what it answers (empty for most), or throws on a bad line.</summary>
        public static string Run(string line)
        {
            string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            string rest = line.Trim().Substring(w[0].Length).Trim();
            switch (w[0])
            {
                case "menu": return Menu(Page.Root, "");
                case "press": Element(rest).Press(); return "";
                case "set":
                {
                    int cut = rest.LastIndexOf(' ');
                    if (!Element(rest.Substring(0, cut)).SetValue(rest.Substring(cut + 1))) throw new ArgumentException("cannot set " + rest);
                    return "";
                }
                case "frames": Game.Frames(int.Parse(w[1])); return "";
                case "where": return Where();
                case "goto": Game.Player.Teleport(V(w, 1), true); Game.Player.ControllerRig.OnEarlyUpdate(); return "";
                case "look": Look(V(w, 1)); return "";
                case "hand": Device(w[1] == "left")._Position_k__BackingField = V(w, 2); return "";
                case "spawn": StandInSpawner.Spawn(w[1], V(w, 2), Quaternion.identity, Vector3.one, null); return "";
                case "box": Game.Box(V(w, 1), V(w, 4)); return "";
                case "grab": Grab(w[1] == "left", rest.Substring(w[1].Length).Trim()); return "";
                case "release": Device(w[1] == "left")._Grip_k__BackingField = 0f; HandOf(w[1] == "left").DetachObject(); return "";
                case "holster": Holster(w[1] == "left"); return "";
                case "sit": UnityEngine.Object.FindObjectsOfType<Seat>().OrderBy(s => (s.transform.position - Game.Player.physicsRig.feet.transform.position).sqrMagnitude).First().IngressRig(Game.Player); return "";
                case "button": Button(w[1] == "left", w[2], w[3] == "down"); return "";
                case "stick": Device(w[1] == "left")._Joystick2DAxis_k__BackingField = new Vector2(F(w[2]), F(w[3])); return "";
                case "fire": Fire(); return "";
                case "hit": Hit(int.Parse(w[1]), F(w[2]), w.Length > 3 ? w[3] : "Piercing", w.Length > 4 ? w[4] : "Chest"); return "";
                case "bump": Bump(int.Parse(w[1]), w[2], F(w[3]), w.Length > 4 ? w[4] : "Chest"); return "";
                case "unload": Game.Unload(); Game.Load("Stand-in level 2"); return "";
                case "quit": Loader.Quit(); return "";
                default: throw new ArgumentException("unknown command " + w[0]);
            }
        }

        static Element Element(string path) => Page.Root.Find(path) ?? throw new ArgumentException("no menu element " + path);

        static string Menu(Page page, string indent)
        {
            var s = new StringBuilder();
            foreach (Element e in page.Elements)
            {
                s.Append(indent).Append(e).Append('\n');
                if (e is PageLinkElement link && link.LinkedPage != null) s.Append(Menu(link.LinkedPage, indent + "  "));
            }
            return s.ToString();
        }

        /// <summary>Every rig in the level, the player's first: where its feet are and what each hand holds.</summary>
        public static RigManager[] Rigs() => UnityEngine.Object.FindObjectsOfType<RigManager>()
            .OrderBy(r => r == Game.Player ? 0 : 1).ThenBy(r => r.GetInstanceID()).ToArray();

        static string Where()
        {
            var s = new StringBuilder();
            foreach (RigManager r in Rigs())
            {
                string Held(Hand h) => h != null && h.m_CurrentAttachedGO != null ? h.m_CurrentAttachedGO.transform.root.name : "nothing";
                s.Append(r == Game.Player ? "player" : r.name).Append(' ')
                 .Append(S(r.physicsRig.feet.transform.position))
                 .Append(" left: ").Append(Held(r.physicsRig.leftHand))
                 .Append(", right: ").Append(Held(r.physicsRig.rightHand)).Append('\n');
            }
            return s.ToString();
        }

        static XRController Device(bool left) => left ? MarrowGame.xr.LeftController : MarrowGame.xr.RightController;
        static Hand HandOf(bool left) => left ? Game.Player.physicsRig.leftHand : Game.Player.physicsRig.rightHand;

        /// <summary>Puts a device at a world pose, through the player's vrRoot.</summary>
        static void Put(XRDevice d, Vector3 at, Quaternion rot)
        {
            Transform root = Game.Player.ControllerRig.vrRoot;
            d._Position_k__BackingField = root.InverseTransformPoint(at);
            d._Rotation_k__BackingField = Quaternion.Inverse(root.rotation) * rot;
        }

        /// <summary>Aims the head and the right hand at a point.</summary>
        static void Look(Vector3 at)
        {
            Transform head = Game.Player.ControllerRig.headset;
            Quaternion r = Quaternion.LookRotation(at - head.position);
            Put(MarrowGame.xr.HMD, head.position, r);
            Vector3 hand = head.position + Vector3.down * 0.3f + r * new Vector3(0.2f, 0f, 0.35f);
            Put(MarrowGame.xr.RightController, hand, Quaternion.LookRotation(at - hand));
            Game.Player.ControllerRig.OnEarlyUpdate();
        }

        /// <summary>The player's hand goes to the named thing's grip and closes on it.</summary>
        static void Grab(bool left, string name)
        {
            Grip grip = UnityEngine.Object.FindObjectsOfType<Grip>()
                .Where(g => g.transform.root.name == name || g.name == name)
                .OrderBy(g => (g.transform.position - HandOf(left).transform.position).sqrMagnitude).FirstOrDefault()
                ?? throw new ArgumentException("nothing to grab called " + name);
            XRController d = Device(left);
            // The hand closes on the grip's surface, on the side it comes from.
            Collider c = grip.GetComponent<Collider>();
            Put(d, c != null ? c.ClosestPoint(HandOf(left).transform.position) : grip.transform.position, Game.Player.ControllerRig.headset.rotation);
            d._Grip_k__BackingField = 1f;
            Game.Player.ControllerRig.OnEarlyUpdate();
            HandOf(left).AttachObject(grip);
        }

        /// <summary>The hand lets go of what it holds over the nearest free body slot, which takes it in.</summary>
        static void Holster(bool left)
        {
            Hand h = HandOf(left);
            InteractableHost host = h.AttachedReceiver != null ? h.AttachedReceiver.Host : null;
            if (host == null) throw new ArgumentException("nothing in the player's " + (left ? "left" : "right") + " hand");
            InventorySlotReceiver slot = Game.Player.inventory.bodySlots.Where(s => s._slottedWeapon == null)
                .OrderBy(s => (s.transform.position - h.transform.position).sqrMagnitude).FirstOrDefault()
                ?? throw new ArgumentException("no free body slot");
            Device(left)._Grip_k__BackingField = 0f;
            if (!slot.InsertInSlot(host)) throw new ArgumentException(host.transform.root.name + " does not go in a slot");
        }

        static void Button(bool left, string name, bool down)
        {
            XRController d = Device(left);
            switch (name)
            {
                case "grip": d._Grip_k__BackingField = down ? 1f : 0f; d._GripButton_k__BackingField = down; d._GripButtonDown_k__BackingField = down; d._GripButtonUp_k__BackingField = !down; break;
                case "trigger": d._Trigger_k__BackingField = down ? 1f : 0f; d._TriggerButton_k__BackingField = down; d._TriggerButtonDown_k__BackingField = down; d._TriggerButtonUp_k__BackingField = !down; break;
                case "a": d._AButton_k__BackingField = down; d._AButtonDown_k__BackingField = down; d._AButtonUp_k__BackingField = !down; break;
                case "b": d._BButton_k__BackingField = down; d._BButtonDown_k__BackingField = down; d._BButtonUp_k__BackingField = !down; break;
                case "stick": d._JoystickButton_k__BackingField = down; d._JoystickButtonDown_k__BackingField = down; d._JoystickButtonUp_k__BackingField = !down; break;
                case "menu": d._MenuButton_k__BackingField = down; d._MenuButtonDown_k__BackingField = down; d._MenuButtonUp_k__BackingField = !down; break;
                default: throw new ArgumentException("no button " + name);
            }
        }

        static void Fire()
        {
            foreach (Hand h in new[] { HandOf(false), HandOf(true) })
            {
                Gun g = h.m_CurrentAttachedGO != null ? h.m_CurrentAttachedGO.GetComponentInParent<Gun>() : null;
                if (g != null) { g.Fire(); return; }
            }
            throw new ArgumentException("no gun in the player's hands");
        }

        /// <summary>A loose thing flies into a body part of bot number n at a speed (m/s): the part's receiver feels the collision, as the game reports it.</summary>
        static void Bump(int n, string name, float speed, string part)
        {
            RigManager bot = Rigs().Where(r => r != Game.Player).ElementAtOrDefault(n - 1) ?? throw new ArgumentException("no bot " + n);
            var p = Enum.Parse<PlayerDamageReceiver.BodyPart>(part, true);
            PlayerDamageReceiver receiver = bot.GetComponentsInChildren<PlayerDamageReceiver>().FirstOrDefault(r => r.bodyPart == p)
                ?? throw new ArgumentException("no body part " + part);
            Rigidbody thing = UnityEngine.Object.FindObjectsOfType<Rigidbody>().Where(b => b.transform.root.name == name && b.GetComponentInParent<RigManager>() == null)
                .OrderBy(b => (b.position - receiver.transform.position).sqrMagnitude).FirstOrDefault() ?? throw new ArgumentException("nothing loose called " + name);
            Vector3 way = receiver.transform.position - thing.position;
            way = way.sqrMagnitude > 1e-6f ? way.normalized : Vector3.forward;
            // It arrives against the part, moving at the speed; the part's body is taken as still.
            thing.position = receiver.transform.position - way * 0.3f;
            thing.velocity = way * speed;
            // In Unity a Collision's collider, relative velocity and impulse are read-only and
            // filled in by the physics step, which also calls OnCollisionEnter itself; here the
            // command builds the Collision with those values set and calls the receiver's handler
            // directly. The relative velocity is the negated velocity of the thing, so for a 0.15
            // kg baseball sent at 10 m/s the impulse handed over is 1.5 along the way it flies.
            receiver.OnCollisionEnter(new Collision { collider = thing.GetComponentInChildren<Collider>(), relativeVelocity = -thing.velocity, impulse = thing.velocity * thing.mass });
            // It drops to the floor in front of the bot.
            Vector3 back = new Vector3(way.x, 0f, way.z).normalized;
            thing.position = bot.physicsRig.feet.transform.position - back * 0.5f + Vector3.up * 0.15f;
            thing.velocity = Vector3.zero;
        }

        /// <summary>An attack on bot number n (1 = the first rig after the player's) lands on a body part.</summary>
        static void Hit(int n, float damage, string kind, string part)
        {
            RigManager bot = Rigs().Where(r => r != Game.Player).ElementAtOrDefault(n - 1) ?? throw new ArgumentException("no bot " + n);
            var p = Enum.Parse<PlayerDamageReceiver.BodyPart>(part, true);
            PlayerDamageReceiver receiver = bot.GetComponentsInChildren<PlayerDamageReceiver>().FirstOrDefault(r => r.bodyPart == p)
                ?? bot.GetComponentsInChildren<PlayerDamageReceiver>().First();
            receiver.ReceiveAttack(new Attack
            {
                damage = damage, attackType = Enum.Parse<AttackType>(kind, true), collider = receiver.GetComponent<Collider>(),
                origin = receiver.transform.position, direction = (receiver.transform.position - Game.Player.ControllerRig.headset.position).normalized,
            });
        }
    }
}
