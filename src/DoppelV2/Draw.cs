/*
 * Draws a Pose as a simple figure. The constructor builds colliderless primitives and line
 * renderers under one root object, and each Show call moves them to the pose, placed at a point
 * and turned to a facing. Every Draw makes four coloured materials copied from a single static
 * base material, which is found once and shared. Shown hides or shows the whole figure through its
 * root, and Destroy removes the root together with the four materials.
 */
using MelonLoader;
using UnityEngine;

namespace DoppelV2
{
    // Draws a pose as a dummy: a head with a line out of it where it looks, a pair of shoulders with an
    // arm to each hand, and a mark on the floor where it stands. A hand's colour follows its grip.
    public class Draw
    {
        /// <summary>
        /// Lengths in metres. Upper arm plus forearm, 0.58, is the longest arm the elbow solver
        /// allows.
        /// </summary>
        const float UpperArm = 0.3f, Forearm = 0.28f, ShoulderDown = 0.22f, ShoulderSide = 0.18f;
        readonly GameObject root, head, leftHand, rightHand;
        readonly LineRenderer look, shoulders, leftArm, rightArm, ground;
        readonly Material white, green, red, blue;
        /// <summary>
        /// Static, so the shader search runs once for all Draws; Destroy leaves it in place.
        /// </summary>
        static Material basis;
        /// <summary>
        /// The root has to exist before Shape and Line run, since both parent to it, and the
        /// colours have to exist before they are handed out.
        /// </summary>
        public Draw(string name)
        {
            root = new GameObject(name);
            white = Mat(new Color(1f, 1f, 1f));
            green = Mat(new Color(0.2f, 1f, 0.3f));
            red = Mat(new Color(1f, 0.25f, 0.2f));
            blue = Mat(new Color(0.3f, 0.7f, 1f));
            head = Shape(PrimitiveType.Sphere, new Vector3(0.16f, 0.18f, 0.18f), white);
            leftHand = Shape(PrimitiveType.Cube, new Vector3(0.06f, 0.035f, 0.1f), white);
            rightHand = Shape(PrimitiveType.Cube, new Vector3(0.06f, 0.035f, 0.1f), white);
            // These point counts are only a start: Set resets positionCount to however many points
            // it is given.
            look = Line(blue, 0.012f, 2);
            shoulders = Line(white, 0.02f, 2);
            leftArm = Line(white, 0.02f, 3);
            rightArm = Line(white, 0.02f, 3);
            ground = Line(blue, 0.02f, 4);
        }

        public bool Shown
        {
            // After Destroy, Unity's overloaded null check makes root compare equal to null, so
            // this reads false.
            get { return root != null && root.activeSelf; }
            set { if (root != null) root.SetActive(value); }
        }

        public void Destroy()
        {
            if (root != null) Object.Destroy(root);
            // The four colours are this Draw's own copies, so they go with it.
            Object.Destroy(white); Object.Destroy(green); Object.Destroy(red); Object.Destroy(blue);
        }

        public void Show(Pose p, Vector3 at, Quaternion facing)
        {
            if (p == null || root == null) return;
            // 'at' is where the body will stand (feet on the floor); the pose is in its own space,
            // with feet at zero, so take it to that point turned with the bot
            Vector3 W(Vector3 local) { return at + facing * local; }
            Vector3 hd = W(p.head);
            Quaternion hdRot = facing * p.headRot;
            head.transform.SetPositionAndRotation(hd, hdRot);
            Set(look, hd, hd + hdRot * Vector3.forward * 0.45f);
            // shoulders off the horizontal of the head's own turning
            Vector3 flat = Vector3.ProjectOnPlane(hdRot * Vector3.forward, Vector3.up);
            Quaternion body = flat.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(flat, Vector3.up) : facing;
            // The chest sits 0.22 below the head and 0.06 behind it, and each shoulder is 0.18 to
            // one side of it.
            Vector3 chest = hd - Vector3.up * ShoulderDown - body * Vector3.forward * 0.06f;
            Vector3 sL = chest - body * Vector3.right * ShoulderSide, sR = chest + body * Vector3.right * ShoulderSide;
            Set(shoulders, sL, sR);
            Vector3 hL = W(p.left), hR = W(p.right);
            Quaternion rotL = facing * p.leftRot, rotR = facing * p.rightRot;
            leftHand.transform.SetPositionAndRotation(hL, rotL);
            rightHand.transform.SetPositionAndRotation(hR, rotR);
            // The pole points down, outward and back in the body's frame, which picks the side the
            // elbow bends toward.
            Set(leftArm, sL, Elbow(sL, hL, body * (Vector3.down + Vector3.left * 0.6f + Vector3.back * UpperArm)), hL);
            Set(rightArm, sR, Elbow(sR, hR, body * (Vector3.down + Vector3.right * 0.6f + Vector3.back * UpperArm)), hR);
            leftHand.GetComponent<Renderer>().material = StateMat(p.leftHand);
            rightHand.GetComponent<Renderer>().material = StateMat(p.rightHand);
            // The floor mark is a T: a 0.3 m bar across the stance and a 0.3 m line forward along
            // the facing.
            Vector3 up = facing * Vector3.forward * UpperArm, aside = facing * Vector3.right * 0.15f;
            Set(ground, at - aside, at + aside, at, at + up);
        }

        /// <summary>
        /// A value above 0.6 in slot 1 turns the hand red, ahead of slot 0, the value MoveCheck
        /// logs as grip fed, which turns it green.
        /// </summary>
        Material StateMat(float[] h)
        {
            if (h[1] > 0.6f) return red;
            if (h[0] > 0.6f) return green;
            return white;
        }

        static Vector3 Elbow(Vector3 s, Vector3 h, Vector3 pole)
        {
            Vector3 along = h - s;
            // The clamp keeps the division below away from zero. A hand out of reach still gets an
            // elbow solved at full reach, and the forearm line then stretches on to the real hand.
            float span = Mathf.Clamp(along.magnitude, 0.01f, UpperArm + Forearm - 0.001f);
            Vector3 axis = along.normalized;
            // By the law of cosines this is the distance from the shoulder, along the arm line, to
            // the point under the elbow. With a span of 0.4, at = 0.2145 and across = about 0.21.
            float at = (UpperArm * UpperArm - Forearm * Forearm + span * span) / (2f * span);
            // Max guards against a small negative value from rounding when the arm is nearly
            // straight.
            float across = Mathf.Sqrt(Mathf.Max(0f, UpperArm * UpperArm - at * at));
            Vector3 along2 = Vector3.ProjectOnPlane(pole, axis);
            // When the pole lies along the arm, its projection vanishes, so straight down is used
            // instead; if that also lies along the arm, the elbow stays on the arm line.
            if (along2.sqrMagnitude < 1e-6f) along2 = Vector3.ProjectOnPlane(Vector3.down, axis);
            return s + axis * at + along2.normalized * across;
        }

        GameObject Shape(PrimitiveType type, Vector3 size, Material m)
        {
            GameObject o = GameObject.CreatePrimitive(type);
            // The collider is removed so the figure takes no part in physics.
            Object.Destroy(o.GetComponent<Collider>());
            o.transform.SetParent(root.transform, false);
            o.transform.localScale = size;
            o.GetComponent<Renderer>().material = m;
            return o;
        }

        LineRenderer Line(Material m, float width, int points)
        {
            var o = new GameObject("line");
            o.transform.SetParent(root.transform, false);
            var lr = o.AddComponent<LineRenderer>();
            lr.material = m;
            lr.startWidth = lr.endWidth = width;
            lr.positionCount = points;
            // Positions are world points, so parenting to root only groups the lines for hiding
            // and destroying; it does not move them.
            lr.useWorldSpace = true;
            return lr;
        }

        static void Set(LineRenderer lr, params Vector3[] pts)
        {
            lr.positionCount = pts.Length;
            for (int i = 0; i < pts.Length; i++) lr.SetPosition(i, pts[i]);
        }

        static Material Mat(Color c)
        {
            if (basis == null)
            {
                // The first shader name found becomes the base. If none is found, a copy of a
                // temporary cube's material is used instead.
                foreach (var n in new[] { "Universal Render Pipeline/Unlit", "Universal Render Pipeline/Lit",
                    "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "Unlit/Color" })
                {
                    Shader s = Shader.Find(n);
                    if (s != null)
                    {
                        basis = new Material(s);
                        MelonLogger.Msg("Doppel v2: drawn with the shader " + n);
                        break;
                    }
                }
                if (basis == null)
                {
                    GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Renderer fromPrimitive = cube.GetComponent<Renderer>();
                    basis = fromPrimitive != null && fromPrimitive.sharedMaterial != null ? new Material(fromPrimitive.sharedMaterial) : null;
                    Object.Destroy(cube);
                    MelonLogger.Msg("Doppel v2: drawn with the primitive's material " + (basis != null ? basis.shader.name : "(none!)"));
                }
            }
            Material m = new Material(basis);
            // Both colour names are set so the colour takes effect whichever of the two the shader
            // uses.
            m.SetColor("_BaseColor", c);
            m.SetColor("_Color", c);
            return m;
        }
    }
}
