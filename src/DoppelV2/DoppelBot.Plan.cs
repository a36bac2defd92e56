using UnityEngine;
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;

namespace DoppelV2
{
    /// The plan runner: a list of steps is carried out one step at a time.
    /// A step that needs a thing the hands do not hold gets a "take" step put before it.
    /// A step fails when it cannot begin, when it says so, or when it takes too long.
    public partial class DoppelBot
    {
        /// The props in its hands, by name - the right hand first.
        public List<string> HeldNames()
        {
            var names = new List<string>();
            for (int s = 1; s >= 0; s--)
                if (Moves.HeldProp(HandOf(s), out string name).Length > 0 && !names.Contains(name)) names.Add(name);
            return names;
        }

        public void RunPlan(TaskPlan p)
        {
            plan = p;
            for (int i = 0; i < plan.steps.Count; i++)
            {
                Step step = plan.steps[i];
                // These steps need a thing in hand; a "use" without a name means what is held, so
                // it gets no earlier thing.
                bool needsIt = step.what == "use" || step.what == "throw" || step.what == "bring" || step.what == "put" || step.what == "hold";
                string thing = step.thing.Length > 0 ? step.thing : step.what == "use" ? "" : LastThing(i);
                if (!needsIt || thing.Length == 0 || HeldNames().Contains(thing)) continue;
                // Skip when the step before already takes the same thing, so a plan is not given
                // two takes in a row.
                if (i > 0 && plan.steps[i - 1].what == "take" && plan.steps[i - 1].thing == thing) continue;
                if (BodyFor(thing) != null)
                {
                    // Insert before the step and move past it, so the loop goes on with the same
                    // step and does not revisit the take.
                    plan.steps.Insert(i, new Step { what = "take", thing = thing });
                    i++;
                }
            }
            planStep = 0;
            stepBegun = false;
            Log.Event("plan: " + string.Join(", ", plan.steps.ConvertAll(s => s.ToString())));
        }

        public void StopPlan()
        {
            if (plan != null) Log.Event("plan: stopped (told something else) at step " + (planStep + 1));
            plan = null;
        }

        /// The thing the nearest earlier step named.
        private string LastThing(int before)
        {
            for (int i = before - 1; i >= 0; i--)
                if (plan.steps[i].thing.Length > 0) return plan.steps[i].thing;
            return "";
        }

        /// The body a step names: "this"/"that"/"it" is the chosen one or the held one; otherwise a thing
        /// of the plan by its exact name, then by part of it, then what it holds by that name.
        private Rigidbody BodyFor(string name)
        {
            if (plan == null || string.IsNullOrEmpty(name)) return null;
            // "THIS" in any case, the others only in lower case.
            if (name.Equals("THIS", StringComparison.OrdinalIgnoreCase) || name == "that" || name == "this" || name == "it")
                return plan.chosen != null ? plan.chosen : HeldBody();
            if (plan.things != null)
                foreach (var kv in plan.things)
                    if (kv.Key.Equals(name, StringComparison.OrdinalIgnoreCase) && kv.Value != null) return kv.Value;
            // A partial match either way round: "gun" finds "old gun" and "old gun" finds "gun";
            // the first entry in the table's order wins.
            if (plan.things != null)
                foreach (var kv in plan.things)
                    if (kv.Value != null && (kv.Key.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0
                                             || name.IndexOf(kv.Key, StringComparison.OrdinalIgnoreCase) >= 0))
                        return kv.Value;
            // The hand that holds the thing by that name, the right first.
            for (int s = 1; s >= 0; s--)
                if (Moves.HeldProp(HandOf(s), out string n).Length > 0 && n.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return HandOf(s).m_CurrentAttachedGO.GetComponentInParent<Rigidbody>();
            return null;
        }

        /// Where a step means: the player, the pointed-at place, or a named thing.
        private bool PlaceFor(string name, out Vector3 at)
        {
            at = Vector3.zero;
            if (string.IsNullOrEmpty(name)) return false;
            string lower = name.ToLowerInvariant();
            if (lower == "me" || lower == "i" || lower == "you" || lower == "player")
                return BoneLib.Player.RigManager != null && Pose.Frame(BoneLib.Player.RigManager, out at, out float yaw);
            if (lower == "there" || lower == "here" || lower == "place")
            {
                at = plan.there;
                // A zero point counts as no pointed-at place.
                return at != Vector3.zero;
            }
            Rigidbody body = BodyFor(name);
            if (body == null) return false;
            at = body.position;
            return true;
        }

        private void PlanTick()
        {
            if (plan == null || state != State.On) return;
            if (planStep >= plan.steps.Count)
            {
                Log.Event("plan: done");
                plan = null;
                return;
            }
            Step step = plan.steps[planStep];

            // Any failure ends the whole plan, not just the step.
            void Failed(string why)
            {
                Log.Event("plan: step " + (planStep + 1) + " (" + step + ") failed: " + why);
                Mod.Say(Voice.NameOf(this) + ": could not " + step + " - " + why);
                plan = null;
            }

            if (!stepBegun)
            {
                stepBegun = true;
                stepAt = Time.time;
                stepBody = null;
                string cannot = BeginStep(step);
                if (cannot != null) { Failed(cannot); return; }
                Log.Event("plan: step " + (planStep + 1) + " (" + step + ")");
            }
            // While a kept body is being taken back, the step's clock stands still.
            if (keepBody != null && takeBody == keepBody)
            {
                stepAt += Time.deltaTime;
                return;
            }
            string fail = null;
            if (StepDone(step, Time.time - stepAt, ref fail))
            {
                planStep++;
                stepBegun = false;
                return;
            }
            // Every step but "wait", which ends on its own clock, fails after plan.step.for seconds.
            if (fail != null || (step.what != "wait" && Time.time - stepAt > Tuning.F("plan.step.for", 25f)))
                Failed(fail ?? "it took too long");
        }

        /// Starts a step; null when it began, else why it could not.
        private string BeginStep(Step s)
        {
            switch (s.what)
            {
                case "take":
                    stepBody = BodyFor(s.thing);
                    if (stepBody == null) return "no " + s.thing + " about";
                    // Already in a hand counts as begun with no grab.
                    if (HoldsBody(0, stepBody) || HoldsBody(1, stepBody)) return null;
                    return VoicePick(stepBody, HandOrder.Keep) ? null : "nothing on it to take hold of";
                case "use":
                    stepBody = BodyFor(s.thing) ?? HeldBody();
                    if (stepBody == null) return "no " + s.thing + " about";
                    if (s.on.Length > 0) Log.Event("plan: using it on " + s.on + " is not done yet - used as you showed");
                    if (HoldsBody(0, stepBody) || HoldsBody(1, stepBody))
                        return HeldOrder(HandOrder.Use) ? null : "could not use it";
                    return VoicePick(stepBody, HandOrder.Use) ? null : "could not get hold of it";
                case "throw":
                    if (!HoldsSomething) return "nothing in its hands";
                    return VoiceHeld(HandOrder.Toss) ? null : "could not throw it";
                case "bring":
                    if (!HoldsSomething) return "nothing in its hands";
                    return VoiceHeld(HandOrder.Bring) ? null : "could not bring it";
                case "put":
                    if (!HoldsSomething) return "nothing in its hands";
                    // A place is walked to first; the drop then comes from StepDone once it has
                    // stopped.
                    if (PlaceFor(s.at.Length > 0 ? s.at : s.to, out Vector3 spot)) VoiceStand(spot);
                    else VoiceHeld(HandOrder.Drop);
                    return null;
                case "hold":
                    holdPose = s.pose;
                    Cut();
                    cutFor = 0.8f;
                    // The pose is set and the clip cut even when nothing is held; the step then
                    // fails.
                    return HoldsSomething ? null : "nothing in its hands";
                case "follow":
                    VoiceFollow();
                    return null;
                case "go":
                    if (!PlaceFor(s.to.Length > 0 ? s.to : s.at.Length > 0 ? s.at : s.thing, out Vector3 goal))
                        return "does not know where " + s.to + " is";
                    VoiceStand(goal);
                    return null;
                case "stay":
                    VoiceStop(false);
                    return null;
                case "say":
                    Mod.Say(Voice.NameOf(this) + ": " + s.text);
                    return null;
                case "wait":
                    return null;
                default:
                    return "does not know how to " + s.what;
            }
        }

        /// Whether a step has done what it set out to, after t seconds; sets fail when it cannot.
        private bool StepDone(Step s, float t, ref string fail)
        {
            switch (s.what)
            {
                case "take":
                    // Holding it must last past 0.3 s so a grab that slips at once does not count.
                    if (stepBody != null && (HoldsBody(0, stepBody) || HoldsBody(1, stepBody))) return t > 0.3f;
                    // Fails only after a second with no take running.
                    if (t > 1f && takeBody == null) fail = "it did not get hold of it";
                    return false;
                case "use":
                    // Done once the use is over: no clip, no take, the use window 0.2 s past, and
                    // the use order given back.
                    return t > 1f && move == null && !Doing && takeBody == null && Time.time > useUntil + 0.2f && held != HandOrder.Use;
                case "throw":
                case "bring":
                    return !HoldsSomething && t > 0.5f;
                case "put":
                    // Drops again each frame it still holds after stopping, until the hands are
                    // empty.
                    if (HoldsSomething && mode == Mode.Stay && Time.time > dropUntil) VoiceHeld(HandOrder.Drop);
                    return !HoldsSomething && t > 0.5f;
                case "go":
                    return mode == Mode.Stay && t > 0.3f;
                case "wait":
                    // Seconds are held to 0 to 60.
                    return t >= Mathf.Clamp(s.seconds, 0f, 60f);
                default:
                    // Steps that have nothing to wait for end on the first check.
                    return true;
            }
        }
    }
}
