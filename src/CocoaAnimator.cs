/*
 * Procedurally animates a dog-like boss model each LateUpdate, with no animation clips. Callers
 * pick a pose through SetPose and steer it through public fields such as flying, spinSpeed,
 * beamCharge, rise, humanoid and assemble; Bark starts a short pulse that some poses read. Each
 * frame first computes target angles, offsets and scales from the pose, elapsed pose time and a
 * horizontal speed measured from the object's own movement, then eases the bound part transforms
 * toward them. When humanoid is set, ApplyHumanoid then overwrites most of those transforms
 * directly with a separate, noise-driven form staged by assemble. Bind must supply the parts
 * before EnsureInit can capture rest values; until then nothing animates.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CocoaBoss
{
    public class CocoaAnimator : MonoBehaviour
    {
        /// <summary>
        /// Each value selects a case in LateUpdate's switch; Idle, Assemble, Pounce, PounceFly,
        /// Swipe and Telekinesis have no case there and keep the walking or flying defaults, and
        /// Pounce, PounceFly, Swipe and Telekinesis are handled only in ApplyHumanoid's formed
        /// branch.
        /// </summary>
        public enum Pose
        {
            Idle,
            Bite,
            Lick,
            Bark,
            Sit,
            Dead,
            Spin,
            Beam,
            Cough,
            GrabCharge,
            Hold,
            Dazed,
            DeathRise,
            Divine,
            Assemble,
            Pounce,
            PounceFly,
            Swipe,
            Telekinesis,
            AuraFarm,
        }

        /// <summary>
        /// When true, ApplyHumanoid runs after the normal pass each frame; clearing it makes the
        /// next frame restore the scales that form changed, through wasHumanoid.
        /// </summary>
        public bool humanoid;
        /// <summary>
        /// Read only by DeathRise, which negates it into drop, so a larger value raises the pose
        /// root.
        /// </summary>
        public float rise;
        private Transform dazeStars;
        /// <summary>
        /// Replaces the walking bob, leg swing and tail values with speed-scaled flight motion.
        /// </summary>
        public bool flying;
        /// <summary>
        /// Degrees per second added to spinAngle; the Spin pose also scales leg splay by it,
        /// saturating at 900.
        /// </summary>
        public float spinSpeed;
        /// <summary>
        /// Scales every Beam pose term, so 0 leaves the head almost at rest.
        /// </summary>
        public float beamCharge;
        private float spinAngle;

        public Transform poseRoot;
        public Transform torso;
        public Transform head;
        public Transform jaw;
        public Transform tongue;
        public Transform earL;
        public Transform earR;
        public Transform eyeL;
        public Transform eyeR;
        public Transform tail;
        public Transform legFL;
        public Transform legFR;
        public Transform legBL;
        public Transform legBR;

        private Pose pose = Pose.Idle;
        private float poseTime;
        private float poseDuration = 1f;
        /// <summary>
        /// Given in seconds like poseDuration; poses divide it by poseDuration to get the fraction
        /// of the pose where the beat falls.
        /// </summary>
        private float hitTime = 0.5f; // when the action beat lands
        /// <summary>
        /// Advances every frame even when standing still, at 2 rad/s plus 0.55 per unit/s of
        /// smoothed speed.
        /// </summary>
        private float walkPhase;
        private float speedSmoothed;
        private float barkPulse;
        private Vector3 lastPos;
        private Vector3 headRestPos;
        private Vector3 tongueRestScale;
        private Vector3 eyeRestScale;
        private Quaternion modelRest;
        private bool initialized;
        /// <summary>
        /// Last frame's humanoid value, used to detect the switch back to the quadruped form.
        /// </summary>
        private bool wasHumanoid;
        /// <summary>
        /// Read only by ApplyHumanoid, which clamps it to 0..1.
        /// </summary>
        public float assemble = 1f; // 1 = formed, 0 = scattered organs

        /// <summary>
        /// Returns false until poseRoot, head, tongue and eyeL exist, so LateUpdate skips frames
        /// before Bind; once it succeeds the rest values are captured once and never refreshed.
        /// </summary>
        private bool EnsureInit()
        {
            if (initialized) return true;
            if (!poseRoot || !head || !tongue || !eyeL) return false;
            initialized = true;
            headRestPos = head.localPosition;
            tongueRestScale = tongue.localScale;
            eyeRestScale = eyeL.localScale;
            modelRest = poseRoot.localRotation;
            // Seeding lastPos here keeps the first measured speed from being a jump from the world
            // origin.
            lastPos = transform.position;
            return true;
        }

        /// <summary>
        /// Copies the builder's part transforms by key; rest values are taken from whatever parts
        /// are bound when EnsureInit first succeeds, and later Bind calls do not recapture them.
        /// </summary>
        internal void Bind(CocoaModelBuilder.Result r)
        {
            poseRoot = r.parts[CocoaModelData.P.Root];
            torso = r.parts[CocoaModelData.P.Torso];
            head = r.parts[CocoaModelData.P.Head];
            jaw = r.parts[CocoaModelData.P.Jaw];
            tongue = r.parts[CocoaModelData.P.Tongue];
            earL = r.parts[CocoaModelData.P.EarL];
            earR = r.parts[CocoaModelData.P.EarR];
            eyeL = r.parts[CocoaModelData.P.EyeL];
            eyeR = r.parts[CocoaModelData.P.EyeR];
            tail = r.parts[CocoaModelData.P.Tail];
            legFL = r.parts[CocoaModelData.P.LegFL];
            legFR = r.parts[CocoaModelData.P.LegFR];
            legBL = r.parts[CocoaModelData.P.LegBL];
            legBR = r.parts[CocoaModelData.P.LegBR];
        }

        /// <summary>
        /// Restarts pose time; the 0.01 floor keeps the divisions by poseDuration finite. Example:
        /// duration 0.8 and hit 0.4 put the beat at half the pose.
        /// </summary>
        public void SetPose(Pose p, float duration = 1.0f, float hit = 0.5f)
        {
            pose = p;
            poseTime = 0f;
            poseDuration = Mathf.Max(0.01f, duration);
            hitTime = hit;
        }

        /// <summary>
        /// The pulse decays at 3.5 per second, so it reaches 0 about 0.29 s later; Bark and
        /// AuraFarm read it, which lets repeated calls retrigger while those poses are held.
        /// </summary>
        public void Bark() { barkPulse = 1f; }

        private void LateUpdate()
        {
            float dt = Time.deltaTime;
            // A zero delta time, as when paused, would make the speed division below undefined, so
            // the frame is skipped.
            if (dt <= 0f || !EnsureInit()) return;
            poseTime += dt;
            // Normalized progress that stops at 1 once the duration is over, so a pose's end state
            // is held until SetPose is called again.
            float u = Mathf.Clamp01(poseTime / poseDuration);

            Vector3 delta = transform.position - lastPos;
            // Vertical motion is dropped so rising, falling or flying height changes do not count
            // as walking speed.
            delta.y = 0f;
            lastPos = transform.position;
            float speed = delta.magnitude / dt;
            // Frame-rate-independent smoothing: at 60 fps the weight is 1 - e^(-8/60), about 0.125
            // per frame.
            speedSmoothed = Mathf.Lerp(speedSmoothed, speed, 1f - Mathf.Exp(-8f * dt));
            // Walk intensity reaches 1 at 6 units/s; 3 units/s gives 0.5.
            float moving = Mathf.Clamp01(speedSmoothed / 6f);
            walkPhase += dt * (2f + speedSmoothed * 0.55f);
            barkPulse = Mathf.MoveTowards(barkPulse, 0f, dt * 3.5f);

            // Baseline walking values; each pose case below overrides or adds to them.
            float bob = Mathf.Sin(walkPhase * 2f) * 1.2f * moving;
            float headNoise = Mathf.Sin(Time.time * 1.3f) * 2f; // dog head-tilt wander
            float headPitchPose = headNoise;
            float jawPose = 0f;
            float legWave = Mathf.Sin(walkPhase * 2f) * 6f * moving;
            float tailFreq = 7f;
            float tailRange = 18f;
            Vector3 headScatter = Vector3.zero;
            float yaw = 0f;
            // Legs swing up to 28 degrees at the walk phase, while the bob and ear wave run at
            // twice that rate.
            float pitchFwd = Mathf.Sin(walkPhase) * 28f * moving;
            float sitAmount = 0f;
            float tongueOut = 0f;
            float eyeSquint = 0f;

            float roll = 0f;
            // Positive drop lowers the pose root, negative drop lifts it.
            float drop = 0f;

            if (flying)
            {
                // Rises with speed: 0 when hovering still, 1 at 18 units/s,
                // which tilts the body forward into the flight.
                float flightSpeed = Mathf.Clamp01(speedSmoothed / 18f);
                // At 18 units/s or more the body pitches to about -16 degrees and the ears flap at
                // 32 plus or minus 4; hovering still leaves only the slow idle sines.
                pitchFwd = -16f * flightSpeed + Mathf.Sin(Time.time * 3.1f) * 4f;
                bob = 7f * flightSpeed + Mathf.Sin(Time.time * 2.2f) * 1.5f;
                legWave = 10f + 22f * flightSpeed + Mathf.Sin(Time.time * 9f) * 4f * flightSpeed;
                // A vertical hover oscillation of plus or minus 0.35 on the pose root.
                drop = Mathf.Sin(Time.time * 2.2f) * 0.35f;
                tailFreq = 10f;
                tailRange = 22f;
            }

            switch (pose)
            {
                case Pose.Bite:
                {
                    // snapP winds back from 0 to -0.3 before the beat, jumps to 1 at it and decays
                    // to 0. Example with duration 1 and hit 0.5: at u 0.25 snapP is -0.15 and the
                    // head pitches -4.5; at u 0.5 it moves 2.2 forward, 0.6 down and pitches +18.
                    float pt = hitTime / poseDuration;
                    float snapP = u < pt ? -0.3f * (u / pt) : Mathf.Lerp(1f, 0f, (u - pt) / (1f - pt));
                    headScatter = new Vector3(0f, -0.6f * Mathf.Max(0f, snapP), 2.2f * snapP);
                    headPitchPose += 18f * Mathf.Max(0f, snapP) - 10f * Mathf.Max(0f, -snapP) * 3f;
                    // The jaw opens to 32 degrees by the beat and shuts within one twelfth of the
                    // duration after it.
                    jawPose = u < pt ? Mathf.Lerp(0f, 32f, u / pt) : Mathf.Lerp(32f, 0f, Mathf.Clamp01((u - pt) * 12f));
                    tailRange = 8f;
                    break;
                }
                case Pose.Lick:
                {
                    float pt = hitTime / poseDuration;
                    // The tongue extends over the first 60% of the beat fraction, stays out, then
                    // retracts over the final 15% of the pose.
                    tongueOut = u < pt * 0.6f ? (u / (pt * 0.6f)) : u > 0.85f ? Mathf.Lerp(1f, 0f, (u - 0.85f) / 0.15f) : 1f;
                    jawPose = 22f * tongueOut;
                    float sweep = Mathf.Clamp01((u - pt * 0.5f) / (1f - pt * 0.5f));
                    // The head sweeps from -22.5 to 22.5 degrees of yaw, starting at half the beat
                    // fraction, scaled by how far the tongue is out.
                    yaw = Mathf.Lerp(-22.5f, 22.5f, Mathf.SmoothStep(0f, 1f, sweep)) * tongueOut;
                    headPitchPose += 12f * tongueOut;
                    headScatter = new Vector3(0f, -0.4f, 0.8f) * tongueOut;
                    break;
                }
                case Pose.Bark:
                {
                    // Driven by barkPulse instead of pose time, with a constant 6-degree upward
                    // tilt between barks.
                    headPitchPose += -18f * barkPulse - 6f;
                    jawPose = 30f * barkPulse;
                    legWave += 20f * barkPulse;
                    bob += -3f * barkPulse;
                    tailRange = 25f;
                    tailFreq = 12f;
                    break;
                }
                case Pose.Sit:
                {
                    // The sit eases in over a third of a second from the start of the pose.
                    sitAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(poseTime * 3f));
                    tongueOut = sitAmount;
                    jawPose = 18f * sitAmount;
                    eyeSquint = sitAmount;
                    headPitchPose += -8f * sitAmount + Mathf.Sin(Time.time * 6f) * 3f; // alert at his people
                    yaw = Mathf.Sin(Time.time * 2.2f) * 10f;
                    tailRange = 35f;
                    tailFreq = 18f;
                    pitchFwd = 0f;
                    break;
                }
                case Pose.Spin:
                {
                    // Saturates at 900 degrees per second, giving ear splay from 25 to 80.
                    float s = Mathf.Clamp01(spinSpeed / 900f);
                    legWave = 25f + 55f * s;
                    pitchFwd = 0f;
                    jawPose = 10f + 12f * s; // little screamer's mouth always open
                    headPitchPose += -10f; // head points at the ground, sorta
                    sitAmount = 0f;
                    tailRange = 10f;
                    tailFreq = 3f;
                    bob = 0f;
                    break;
                }
                case Pose.Beam:
                {
                    // A 70 rad/s tremor whose amplitude grows with beamCharge.
                    float jitter = Mathf.Sin(Time.time * 70f) * 1.5f * beamCharge;
                    headPitchPose += 10f * beamCharge + jitter;
                    headScatter = new Vector3(jitter * 0.05f, -0.3f * beamCharge, 0.6f * beamCharge);
                    legWave = -25f * beamCharge;
                    pitchFwd = 0f;
                    tailRange = 4f;
                    jawPose = 2f;
                    bob += jitter * 0.5f;
                    break;
                }
                case Pose.Cough:
                {
                    // before ramps 0 to 1 up to the beat; after jumps to 1 there and falls to 0 by
                    // the end, so at the beat the head term is +28 and the jaw opens to 40.
                    float pt = hitTime / poseDuration;
                    float before = Mathf.Clamp01(u / pt);
                    float after = u < pt ? 0f : Mathf.Clamp01(1f - (u - pt) / (1f - pt));
                    headPitchPose += -20f * before * (1f - after) + 28f * after + Mathf.Sin(Time.time * 40f) * 3f * after;
                    headScatter = new Vector3(0f, -0.5f * after, 1.8f * after);
                    jawPose = 6f * before + 34f * after;
                    tongueOut = 0.4f * after;
                    bob += -6f * before + 8f * after;
                    pitchFwd = 0f;
                    legWave = 12f * after;
                    break;
                }
                case Pose.GrabCharge:
                {
                    // Every term ramps in over the first quarter of the pose and then holds.
                    float k = Mathf.Clamp01(u / 0.25f);
                    float shake = Mathf.Sin(Time.time * 55f) * 2f * k;
                    bob += 10f * k + shake;
                    headPitchPose += 14f * k - shake;
                    headScatter = new Vector3(0f, -0.8f * k, 0.5f * k);
                    jawPose = 26f * k;
                    legWave = -30f * k;
                    pitchFwd = -12f * k;
                    tailRange = 2f;
                    drop = 0.8f * k;
                    break;
                }
                case Pose.Hold:
                {
                    jawPose = 9f;
                    headPitchPose += 6f;
                    legWave = 35f;
                    // A fast 18 rad/s swing of plus or minus 25 degrees on the leg pairs.
                    pitchFwd = Mathf.Sin(Time.time * 18f) * 25f;
                    tailRange = 30f;
                    tailFreq = 16f;
                    break;
                }
                case Pose.Dazed:
                {
                    // Sits over half a second; the star ring below is shown only while this pose
                    // is active.
                    sitAmount = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(poseTime * 2f));
                    yaw = Mathf.Sin(Time.time * 2.6f) * 18f;
                    headPitchPose += Mathf.Cos(Time.time * 2.6f) * 10f + 6f;
                    eyeSquint = 0.7f;
                    tongueOut = 0.6f;
                    jawPose = 14f;
                    tailRange = 4f;
                    pitchFwd = 0f;
                    break;
                }
                case Pose.DeathRise:
                {
                    // The shake and ear splay grow with pose progress, and drop is replaced by the
                    // negated rise.
                    roll = Mathf.Sin(Time.time * 47f) * 6f * u;
                    drop = -rise;
                    headPitchPose += Mathf.Sin(Time.time * 39f) * 8f * u - 12f; // chin up toward the sky
                    jawPose = 25f;
                    legWave = 40f * u;
                    pitchFwd = 0f;
                    tailRange = 0f;
                    break;
                }

                case Pose.Divine:
                {
                    pitchFwd = 0f;
                    bob = -6f;
                    headPitchPose += -14f;
                    legWave = 18f + Mathf.Sin(Time.time * 1.5f) * 4f;
                    tailRange = 8f;
                    tailFreq = 3f;
                    sitAmount = 0f;
                    eyeSquint = 0.35f;
                    break;
                }

                // A bark pulse fades out the idle sway and squint while opening the jaw; drop
                // stays negative, lifting the root by 0.25 to 0.75.
                case Pose.AuraFarm:
                {
                    pitchFwd = 0f;
                    sitAmount = 0f;
                    bob = -5f + Mathf.Sin(Time.time * 1.2f) * 1f;
                    headPitchPose += -16f - 14f * barkPulse;
                    yaw = Mathf.Sin(Time.time * 0.7f) * 12f * (1f - barkPulse);
                    legWave = 24f + Mathf.Sin(Time.time * 6f) * 6f + 20f * barkPulse;
                    eyeSquint = 0.45f * (1f - barkPulse);
                    jawPose = 32f * barkPulse;
                    tailRange = 10f;
                    tailFreq = 2.5f;
                    drop = -0.5f - Mathf.Sin(Time.time * 1.6f) * 0.25f;
                    break;
                }

                case Pose.Dead:
                {
                    // Eases over a fixed 1.2 s regardless of the pose duration, rolling 82 degrees
                    // onto the side and lowering 2.6.
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(poseTime / 1.2f));
                    roll = 82f * k;
                    drop = 2.6f * k;
                    eyeSquint = k;
                    tongueOut = 0.35f * k;
                    jawPose = 8f * k;
                    tailRange = Mathf.Lerp(18f, 0f, k);
                    pitchFwd = 0f;
                    bob = 0f;
                    break;
                }
            }

            // ---- apply smoothed transforms ----
            {
                // Frame-rate-independent easing weight, about 0.21 at 60 fps; the jaw uses 1.5
                // times it to react faster.
                float k = 1f - Mathf.Exp(-14f * dt);
                if (pose == Pose.Dazed)
                {
                    // The stars are built on the first dazed frame, parented to the head, and
                    // afterwards only toggled.
                    if (!dazeStars) dazeStars = BuildStars();
                    dazeStars.gameObject.SetActive(true);
                    dazeStars.localRotation = Quaternion.Euler(0f, Time.time * 200f, 0f);
                }
                else if (dazeStars) dazeStars.gameObject.SetActive(false);

                // Wraps the accumulated angle at 360 while spinning; once spinSpeed falls to 0.01
                // or less it turns back to 0 at 720 degrees per second.
                spinAngle = spinSpeed > 0.01f ? (spinAngle + spinSpeed * dt) % 360f
                                              : Mathf.MoveTowardsAngle(spinAngle, 0f, 720f * dt);
                // While spinning the weight is 1 so the root takes the exact angle each frame
                // instead of lagging behind.
                poseRoot.localRotation = Quaternion.Slerp(poseRoot.localRotation, modelRest * Quaternion.Euler(0f, spinAngle, roll), spinSpeed > 0.01f ? 1f : k);
                poseRoot.localPosition = Vector3.Lerp(poseRoot.localPosition, new Vector3(0f, -drop, 0f), k);
                torso.localRotation = Quaternion.Slerp(torso.localRotation, Quaternion.Euler(bob - 28f * sitAmount, 0f, 0f), k);
                head.localPosition = Vector3.Lerp(head.localPosition, headRestPos + headScatter, k);
                head.localRotation = Quaternion.Slerp(head.localRotation, Quaternion.Euler(headPitchPose + 26f * sitAmount, yaw, 0f), k);
                jaw.localRotation = Quaternion.Slerp(jaw.localRotation, Quaternion.Euler(jawPose, 0f, 0f), k * 1.5f);
                // Stretches the tongue up to 4.5 times its rest depth; at tongueOut 0.01 or less
                // the target shrinks to 0.001 of rest, hiding it.
                tongue.localScale = Vector3.Lerp(tongue.localScale, Vector3.Scale(tongueRestScale, new Vector3(1f, 1f, 1f + 3.5f * tongueOut)) * (tongueOut > 0.01f ? 1f : 0.001f), k);
                // At 1 the vertical scale is 18% of rest, for a squint or closed-eye look.
                Vector3 eyeTarget = Vector3.Scale(eyeRestScale, new Vector3(1f, Mathf.Lerp(1f, 0.18f, eyeSquint), 1f));
                eyeL.localScale = Vector3.Lerp(eyeL.localScale, eyeTarget, k);
                eyeR.localScale = Vector3.Lerp(eyeR.localScale, eyeTarget, k);
                earL.localRotation = Quaternion.Slerp(earL.localRotation, Quaternion.Euler(legWave * 0.4f, 0f, -legWave), k);
                earR.localRotation = Quaternion.Slerp(earR.localRotation, Quaternion.Euler(legWave * 0.4f, 0f, legWave), k);
                // The tail is set directly without easing, so a change of tailRange or tailFreq
                // shows at once.
                float wag = Mathf.Sin(Time.time * tailFreq) * tailRange;
                tail.localRotation = Quaternion.Euler(0f, wag, wag * 0.3f);

                // FL and BR share +pitchFwd and FR and BL share -pitchFwd, so diagonal legs swing
                // together; sitting tips front legs +28 and back legs -55.
                legFL.localRotation = Quaternion.Slerp(legFL.localRotation, Quaternion.Euler(pitchFwd + 28f * sitAmount, 0f, 0f), k);
                legBR.localRotation = Quaternion.Slerp(legBR.localRotation, Quaternion.Euler(pitchFwd - 55f * sitAmount, 0f, 0f), k);
                legFR.localRotation = Quaternion.Slerp(legFR.localRotation, Quaternion.Euler(-pitchFwd + 28f * sitAmount, 0f, 0f), k);
                legBL.localRotation = Quaternion.Slerp(legBL.localRotation, Quaternion.Euler(-pitchFwd - 55f * sitAmount, 0f, 0f), k);
            }

            if (humanoid)
            {
                // Runs after the eased pass and overwrites the transforms it sets, so in this form
                // the values eased above are replaced.
                ApplyHumanoid(u, drop, headPitchPose, jawPose);
            }
            else if (wasHumanoid)
            {
                // Restores scales once on the frame humanoid turns off; rotations then ease back
                // through the pass above.
                ResetHumanoidShape();
            }
            wasHumanoid = humanoid;
        }

        /// <summary>
        /// Undoes only the scales ApplyHumanoid sets on the legs, torso and eyes; rotations are
        /// left to LateUpdate's easing.
        /// </summary>
        private void ResetHumanoidShape()
        {
            foreach (var t in new[] { legFL, legFR, legBL, legBR, torso })
                if (t) t.localScale = Vector3.one;
            if (eyeL) eyeL.localScale = eyeRestScale;
            if (eyeR) eyeR.localScale = eyeRestScale;
        }

        /// <summary>
        /// Returns the driving fields to quadruped defaults without changing the current pose; the
        /// scale reset waits for initialization because eyeRestScale is unset before it.
        /// </summary>
        public void ResetForm()
        {
            humanoid = false;
            assemble = 1f;
            spinSpeed = 0f;
            rise = 0f;
            flying = false;
            beamCharge = 0f;
            if (initialized) ResetHumanoidShape();
            if (poseRoot) poseRoot.localScale = Vector3.one;
        }

        /// <summary>
        /// Perlin noise sampled along time, with seed as the second coordinate so different seeds
        /// give independent channels, remapped from about 0..1 to about -1..1.
        /// </summary>
        private static float Noise(float speed, float seed) => (Mathf.PerlinNoise(Time.time * speed, seed) - 0.5f) * 2f;

        // integer hash -> 0..1
        private static float Hash(int w, int salt)
        {
            // Multiply and xor-shift mixing; masking to 16 bits keeps the result in 0..1, and
            // equal inputs give equal outputs, so hashing a floored time gives a value that holds
            // for that time slot.
            int h = w * 374761393 + salt * 668265263;
            h = (h ^ (h >> 13)) * 1274126177;
            return ((h ^ (h >> 16)) & 0xFFFF) / 65535f;
        }

        // stepped easing: each step moves during its first 30% (cubic overshoot), then holds
        private static float Jerk(float t, int steps)
        {
            t = Mathf.Clamp01(t);
            // Returning 1 here keeps t of 1 from landing on segment index steps.
            if (t >= 1f) return 1f;
            float seg = t * steps;
            int i = Mathf.FloorToInt(seg);
            float f = seg - i;
            float eased = f < 0.3f ? f / 0.3f : 1f;
            // Cubic overshoot: f 0 gives 0 and f 0.3 or more gives 1; in between, with 4 steps and
            // t 0.3, f is 0.2, eased becomes about 1.089 and the result is about 0.522, just past
            // the 0.5 step.
            eased = 1f + 2.7f * Mathf.Pow(eased - 1f, 3f) + 1.7f * Mathf.Pow(eased - 1f, 2f);
            return Mathf.Clamp01((i + eased) / steps);
        }

        private bool WantsCrawl()
        {
            // With no living player-team body, nearest stays at float.MaxValue and the method
            // returns true.
            if (pose != Pose.Idle) return false; // only the resting pose crawls; combat overrides it
            float nearest = float.MaxValue;
            foreach (var member in TeamComponent.GetTeamMembers(TeamIndex.Player))
            {
                var b = member ? member.body : null;
                if (!b || !b.healthComponent || !b.healthComponent.alive) continue;
                var d = b.corePosition - transform.position;
                d.y = 0f;
                nearest = Mathf.Min(nearest, d.magnitude);
            }
            return nearest > CocoaPhaseController.CrawlDistance;
        }

        /// <summary>
        /// Moves toward its target at 2.2 per second, so a full crouch or stand takes about 0.45 s.
        /// </summary>
        private float crawlS; // 0..1 current weight — eased so crouching/standing always transitions
        private float nextCreepSound;

        /// <summary>
        /// t is the normalized pose progress from LateUpdate; unlike the quadruped pass, every
        /// transform here is set directly with no easing.
        /// </summary>
        private void ApplyHumanoid(float t, float drop, float headPitchPose, float jawPose)
        {
            float dt = Time.deltaTime;
            // 0 = a pile of scattered organs, 1 = formed (feet running on the ground)
            float a = Mathf.Clamp01(assemble);
            bool scattered = a < 1f;
            // Assembly stages by assemble: torso folding over 0.06 to 0.30 in 4 jerks, back limbs
            // 0.30 to 0.52 in 5, front limbs 0.50 to 0.70 in 4. Example: assemble 0.41 gives 0.5
            // into stage B, and Jerk(0.5, 5) returns 0.6.
            float extA = Jerk(Mathf.InverseLerp(0.06f, 0.30f, a), 4);
            float extB = Jerk(Mathf.InverseLerp(0.30f, 0.52f, a), 5);
            float extC = Jerk(Mathf.InverseLerp(0.50f, 0.70f, a), 4);
            float twinkle = Mathf.InverseLerp(0.70f, 0.9f, a);
            // The head rolls up to 150 degrees as twinkle reaches 0.8, then snaps back to 0 by
            // 0.85, at assemble 0.87.
            float strayYaw = twinkle < 0.80f ? 150f * Mathf.SmoothStep(0f, 1f, twinkle / 0.8f)
                                             : 150f * (1f - Mathf.Clamp01((twinkle - 0.8f) / 0.05f));
            // Scales all the fine noise jitter below: full while scattered, 0.35 once formed.
            float aliveness = scattered ? 1f : 0.35f;

            int instant = Mathf.FloorToInt(Time.time * (scattered ? 7f : 2.3f));
            // Time is cut into slots of 7 per second while scattered, 2.3 once formed; about 30%
            // or 18% of slots get a held twitch of up to 15 or 9 degrees.
            float organ = Hash(instant, 3) > (scattered ? 0.70f : 0.82f) ? (Hash(instant, 5) - 0.5f) * (scattered ? 30f : 18f) : 0f;
            float speedA = Mathf.Clamp01(speedSmoothed / 8f);

            // resting & walking: melt into a quadruped crawl. Interruptible — if something near-ish shows
            // up mid-crawl, he's standing and biting again before you could barely walk to him.
            crawlS = Mathf.MoveTowards(crawlS, !scattered && WantsCrawl() ? 1f : 0f, dt * 2.2f);

            float torsoPitch = -80f * extA;
            float torsoRoll = 0f;
            float rootLift = 5.76f * extB;
            float legSpread = 0f;
            float legFRPitch = 0f, legBackB = 0f;
            float headRoll = strayYaw, headYaw = 0f, headPitch = 0f;
            float legBRPitch = 0f;
            float huddle = 0f;
            // Starts from the quadruped pass's jaw angle so pose-driven jaw motion still shows.
            float jawOut = Mathf.Max(jawPose, 0f);
            float bulk = 0f;
            float backS = 0f;

            if (!scattered)
            {
                // Outstretched run. Slow body beats and sway make a ~2-second cadence from
                // motion that reads like muscle (ring oscillator, not a strobe)
                float cadence = walkPhase * 0.8f;
                // The 0.45 power keeps the sign but flattens the sine toward a square wave,
                // holding each stride longer.
                float stride = Mathf.Sign(Mathf.Sin(cadence)) * Mathf.Pow(Mathf.Abs(Mathf.Sin(cadence)), 0.45f); // sluggish
                float gather = Mathf.Sin(cadence - 1.1f);                                                        // trails the stride
                legBackB = stride * 36f * speedA;
                legBRPitch = -gather * 24f * speedA;
                torsoRoll = Mathf.Sin(cadence) * 8f * speedA + organ * 0.5f;
                torsoPitch = -64f + Noise(2f, 11f) * 5f; // leaning into his chase
                backS = 0.35f;
                legSpread = Mathf.Sin(Time.time * 2.1f + Mathf.Sin(cadence) * 0.6f) * 28f - stride * 10f * speedA;
                legFRPitch = gather * 16f * speedA + Noise(1.5f, 4f) * 6f;
                // The random head pose changes about every 1.8 s. The hashed offset of up
                // to 0.5 jitters the boundaries so the changes are not evenly spaced.
                int rnd = Mathf.FloorToInt(Time.time * 0.55f + Hash(Mathf.FloorToInt(Time.time * 0.55f), 2) * 0.5f);
                // About 15% of hashed slots roll the head nearly upside down at 168 degrees; the
                // rest pick a roll within plus or minus 105.
                headRoll = Hash(rnd, 9) < 0.15f ? 168f : (Hash(rnd, 7) - 0.5f) * 210f;
                headYaw = (Hash(rnd, 13) - 0.5f) * 80f;
                headPitch = (Hash(rnd, 17) - 0.5f) * 30f;
                jawOut = Mathf.Max(jawOut, 6f + Mathf.Abs(Mathf.Sin(Time.time * 31f)) * 9f);
                // ...and every few seconds he rears up into a threat display
                int big = Mathf.FloorToInt(Time.time / 7f);
                // Each 7-second window holds one rear-up starting 0 to 4 s in, by hash, lasting
                // 0.9 s as a sine hump. Example: window 2 with hash 0.5 starts at 16 s and peaks
                // at 16.45 s.
                float pd = Time.time - big * 7f - Hash(big, 21) * 4f;
                float rear = pd > 0f && pd < 0.9f ? Mathf.Sin(pd / 0.9f * Mathf.PI) : 0f;
                torsoPitch -= 38f * rear;
                headPitch -= 45f * rear;
                jawOut = Mathf.Max(jawOut, 35f * rear);
                legSpread += 60f * rear;
                legFRPitch += 70f * rear;
                // A non-negative swell that widens the torso by up to about 6%.
                bulk = Mathf.Max(0f, Mathf.Sin(Time.time * 1.7f) + Noise(0.8f, 30f) * 0.6f);
                // crawling on the ground: the fore limbs join the pair, he's a heavy dog again
                if (crawlS > 0.001f)
                {
                    // Each channel blends toward the crawl value by the crawl weight, so a partial
                    // crawl mixes both gaits.
                    float c = crawlS;
                    float amble = Mathf.Sin(walkPhase * 1.1f);
                    torsoPitch = Mathf.Lerp(torsoPitch, -14f + Mathf.Sin(walkPhase * 2.2f) * 4f, c);
                    legSpread = Mathf.Lerp(legSpread, -60f + amble * 30f * speedA, c);
                    legFRPitch = Mathf.Lerp(legFRPitch, -60f - amble * 30f * speedA, c);
                    legBackB = Mathf.Lerp(legBackB, 35f - amble * 28f * speedA, c);
                    legBRPitch = Mathf.Lerp(legBRPitch, 35f + amble * 28f * speedA, c);
                    // Lowers the root by up to 45% of rootLift while crawling.
                    huddle = Mathf.Lerp(huddle, rootLift * 0.45f, c);
                    torsoRoll = Mathf.Lerp(torsoRoll, Mathf.Sin(walkPhase * 1.1f) * 5f, c);
                    headRoll = Mathf.Lerp(headRoll, headRoll * 0.4f, c);
                }
                // These poses replace the run or crawl values and apply only in the formed state.
                switch (pose)
                {
                    case Pose.Pounce:
                    {
                        // Pounce crouch ramps in over the first quarter of the pose.
                        float k = Mathf.Clamp01(t * 4f);
                        torsoPitch = Mathf.Lerp(torsoPitch, -30f, k);
                        huddle = 3.6f * k;
                        torsoRoll = Noise(30f, 3f) * 4f * k;
                        legSpread = legFRPitch = 75f * k + Noise(40f, 1f) * 10f * k;
                        legBackB = legBRPitch = -24f * k;
                        jawOut = 40f * k;
                        headYaw = 0f;
                        headRoll = Noise(30f, 2f) * 14f * k;
                        headPitch = -25f * k;
                        break;
                    }
                    case Pose.PounceFly:
                    {
                        torsoPitch = -10f;
                        legSpread = legFRPitch = -100f;
                        legBackB = 40f;
                        legBRPitch = 52f;
                        headYaw = 0f;
                        headRoll = 0f;
                        headPitch = -15f;
                        jawOut = 45f;
                        torsoRoll = 0f;
                        break;
                    }
                    case Pose.Swipe:
                    {
                        // The limb winds up to 150 degrees by the beat, then slams to -75 within
                        // 15% of the duration after it.
                        float pt = Mathf.Clamp01(hitTime / poseDuration);
                        float before = t < pt ? t / pt : 1f;
                        float after = t < pt ? 0f : Mathf.Clamp01((t - pt) / 0.15f);
                        legFRPitch = Mathf.Lerp(Mathf.Lerp(0f, 150f, before), -75f, after) + Noise(30f, 7f) * 8f * (1f - after);
                        legSpread = -15f;
                        torsoPitch = -56f;
                        torsoRoll = -10f * before + 20f * after;
                        headYaw = -20f * before;
                        headRoll = 0f;
                        jawOut = 20f + 25f * after;
                        break;
                    }
                    case Pose.Telekinesis:
                    {
                        // arms thrown wide horizontally, gesturing at what he's doing
                        torsoPitch = -95f + Noise(3f, 4f) * 4f;
                        legSpread = legFRPitch = -125f + Noise(18f, 5f) * 7f;
                        legBackB = 10f + Noise(2f, 8f) * 6f;
                        legBRPitch = -8f + Noise(2.2f, 9f) * 6f;
                        headPitch = -35f;
                        headYaw = 0f;
                        headRoll = Noise(4f, 6f) * 15f;
                        torsoRoll = Noise(1.5f, 2f) * 6f;
                        jawOut = 30f;
                        break;
                    }
                }
            }
            else
            {
                // Front limbs lie flat at -90 until the front-limb stage raises them.
                legSpread = legFRPitch = Mathf.Lerp(-90f, 0f, extC);      // organ splatters flat to the floor
                // 25 times extB times (1 - extB) times 4 peaks at 25 degrees when extB is 0.5 and
                // returns to 0 at both ends, plus the organ twitch.
                legBackB = Mathf.Lerp(0f, 25f, extB) * (1f - extB) * 4f + organ * 0.5f;
                legBRPitch = -legBackB * 0.7f;
                headPitch = organ;
                torsoRoll = organ * 0.3f;
                jawOut = Mathf.Max(jawOut, twinkle > 0.75f ? 38f : 12f * Mathf.Abs(Noise(10f, 9f))); // mouths happen
            }

            torsoPitch += organ * 0.4f + Noise(25f, 1f) * 2f * aliveness;
            // The pose root rises up to 5.76 as the back limbs extend.
            poseRoot.localPosition = new Vector3(Noise(30f, 21f) * 0.05f * aliveness, rootLift - huddle - drop, 0f);
            torso.localRotation = Quaternion.Euler(torsoPitch, Noise(20f, 2f) * 3f * aliveness, torsoRoll + Noise(23f, 8f) * 3f * aliveness);
            torso.localScale = new Vector3(1f + bulk * 0.06f, 1f, 1f + bulk * 0.04f);

            // Subtracts torsoPitch to counter-rotate the head against the torso's pitch, then adds
            // the quadruped head pitch and this form's own pitch.
            head.localRotation = Quaternion.Euler(-torsoPitch + headPitchPose + headPitch + Noise(35f, 3f) * 3f * aliveness, headYaw, headRoll);
            jawOut = Mathf.Clamp(jawOut, 0f, 48f);
            jaw.localRotation = Quaternion.Euler(jawOut, 0f, 0f);

            // Limb width thins to 0.7 as the limbs extend.
            float stable = Mathf.Lerp(1f, 0.7f, Mathf.Max(extC, extB * 0.5f));
            legFL.localRotation = Quaternion.Euler(legSpread - torsoPitch + Noise(28f, 4f) * 4f * aliveness, 0f, -8f * extC - 6f * backS);
            legFR.localRotation = Quaternion.Euler(legFRPitch - torsoPitch + Noise(27f, 6f) * 4f * aliveness, 0f, 8f * extC);
            // Front limbs lengthen to 2.3 times rest, the left to 2.65 when formed because backS
            // is then 0.35.
            legFL.localScale = new Vector3(stable, 1f + (1.3f + backS) * extC, stable);
            legFR.localScale = new Vector3(stable, 1f + 1.3f * extC, stable);
            float backS2 = Mathf.Lerp(1f, 0.75f, extB);
            legBL.localRotation = Quaternion.Euler(legBackB, 0f, 0f);
            legBR.localRotation = Quaternion.Euler(legBRPitch, 0f, 0f);
            // Back limbs lengthen to 2.6 times rest while thinning to 0.75.
            legBL.localScale = legBR.localScale = new Vector3(backS2, 1f + 1.6f * extB, backS2);

            tail.localRotation = Quaternion.Euler(Noise(9f, 40f) * 25f, Noise(7f, 41f) * 30f, 0f);

            // The left eye grows up to 1.6 times rest while the right shrinks by the same amount,
            // floored at 0.35.
            float eyeOut = 1f + Mathf.Max(0f, Noise(1.3f, 50f)) * 0.6f;
            eyeL.localScale = eyeRestScale * eyeOut;
            eyeR.localScale = eyeRestScale * Mathf.Max(0.35f, 2f - eyeOut);

            // ---- the humanoid form is pure dread: occasional whisper-grumbling from somewhere in the dark ----
            var body = GetComponentInParent<CharacterBody>();
            // Ambient sounds stop once the body is dead or the finale's banished flag is set.
            bool aware = body && body.healthComponent && body.healthComponent.alive && !CocoaFinale.Banished;
            if (!scattered && aware && Time.time >= nextCreepSound)
            {
                // Waits 3 to 7 s between sounds; half pick a quiet distant bark, the rest a sound
                // event.
                nextCreepSound = Time.time + UnityEngine.Random.Range(3f, 7f);
                if (UnityEngine.Random.value < 0.5f) // a Cocoa bark, just far away and too quiet
                    CocoaAudio.Bark(transform.position, 0.55f, UnityEngine.Random.Range(0, 3), UnityEngine.Random.Range(0.4f, 0.5f), false, false);
                else
                    Util.PlaySound("Play_beetle_queen_attack1", gameObject);
            }
        }

        // ---------- daze: a ring of stars ----------
        private Transform BuildStars()
        {
            // Five flattened ellipsoids 72 degrees apart on a radius-3 ring, each turned to follow
            // the ring, spawned under the head at 5.2 up and 1.2 forward; LateUpdate spins the
            // ring at 200 degrees per second.
            var mat = Assets.Mat("DazeStar", new Color(1f, 0.9f, 0.3f), 0.6f, new Color(1f, 0.85f, 0.2f), 3f);
            var mb = new MeshBuilder();
            for (int i = 0; i < 5; i++)
            {
                float ang = i * Mathf.PI * 2f / 5f;
                mb.Ellipsoid(new Vector3(Mathf.Cos(ang) * 3f, 0f, Mathf.Sin(ang) * 3f), new Vector3(0.6f, 0.6f, 0.25f),
                    Quaternion.Euler(0f, -ang * Mathf.Rad2Deg, 0f), mat, 6, 8);
            }
            var go = mb.Spawn("DazeStars", head);
            go.transform.localPosition = new Vector3(0f, 5.2f, 1.2f);
            return go.transform;
        }
    }
}
