/*
 * Drives a target skeleton from a separately animated source skeleton each frame and layers
 * procedural posing on top, for both an in-game character and a character-select display
 * mannequin. Initialize pairs source and target bones through a fixed name map and stores a
 * constant rotation offset per pair, plus a pelvis-to-hips position offset. LateUpdate then pins
 * the hips, copies rotations through those offsets and curls the fingers. The gameplay path adds
 * velocity-smoothed torso, leg, arm and coat adjustments and buff visuals. The display path adds
 * an idle pose, an intro, periodic flourishes, lighting and emission, and pins the feet to a floor
 * height. SetPose arms a timed pose that UpdateAndApplyPoseOverride applies last, blended in and
 * out against the pose it replaces, and most procedural steps start from the rest local rotations
 * captured at initialization.
 */
using System;
using System.Collections.Generic;
using BondrewdMod;
using HG;
using RoR2;
using RoR2.SurvivorMannequins;
using UnityEngine;
using UnityEngine.Networking;

namespace BondrewdMod {
    /// <summary>
    /// Unity runs this component's event methods, LateUpdate included, before those of components
    /// left at the default order of 0.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    public class BondrewdBoneSync : MonoBehaviour {
        /// <summary>
        /// Source skeleton bone names paired with target rig bone names. Source names are matched
        /// case-insensitively in Initialize, and a pair whose source or target bone is absent is
        /// dropped. The pelvis pair also decides which hips carry position.
        /// </summary>
        private static readonly (string Source, string Target)[] BoneMap = new (string, string)[] {
            ("pelvis", "Hips"),
            ("stomach", "Spine"),
            ("chest", "Chest"),
            ("neck", "Neck"),
            ("head", "Head"),
            ("clavicle.l", "Shoulder.L"),
            ("upper_arm.l", "UpperArm.L"),
            ("lower_arm.l", "LowerArm.L"),
            ("hand.l", "Hand.L"),
            ("clavicle.r", "Shoulder.R"),
            ("upper_arm.r", "UpperArm.R"),
            ("lower_arm.r", "LowerArm.R"),
            ("hand.r", "Hand.R"),
            ("thigh.l", "UpperLeg.L"),
            ("calf.l", "LowerLeg.L"),
            ("foot.l", "Foot.L"),
            ("toe.l", "Toes.L"),
            ("thigh.r", "UpperLeg.R"),
            ("calf.r", "LowerLeg.R"),
            ("foot.r", "Foot.R"),
            ("toe.r", "Toes.R")
        };

        /// <summary>
        /// One mapped bone pair. RestOffset is chosen so that Target.rotation = Source.rotation *
        /// RestOffset, the relation LateUpdate reapplies every frame.
        /// </summary>
        private struct BonePair {
            public string TargetName;
            public Transform Source;
            public Transform Target;
            public Quaternion RestOffset;
        }

        /// <summary>
        /// Awake reads this to choose between caching display references and creating the aura
        /// light, and LateUpdate reads it every frame to pick the display or gameplay path.
        /// </summary>
        [SerializeField] private bool _isDisplay;
        /// <summary>
        /// Horns object toggled by the buff visuals and by the display presentation; its
        /// SkinnedMeshRenderer receives the horn emission block.
        /// </summary>
        [SerializeField] private GameObject _hornsObject;
        // Bindpose offset between the source pelvis and the target hips, serialized so a
        // reloaded model keeps the relation captured at build time.
        [SerializeField] private Vector3 _serializedHipsPosOffset;
        /// <summary>
        /// Set once Initialize has written the serialized offsets. While it is true and no bindpose
        /// data is passed, later initializations reuse the stored offsets rather than capturing new
        /// ones.
        /// </summary>
        [SerializeField] private bool _hasSerializedOffsets;
        /// <summary>
        /// Renderers tinted by the buff emission and scanned for visor materials on the display
        /// model; supplied through ConfigureExtras.
        /// </summary>
        [SerializeField] private SkinnedMeshRenderer[] _bodyRenderers = Array.Empty<SkinnedMeshRenderer>();
        /// <summary>
        /// Parallel to _serializedRestOffsets: entry i is the target bone name for rest offset i.
        /// Initialize reads only up to the shorter of the two lengths.
        /// </summary>
        [SerializeField] private string[] _serializedTargetNames = Array.Empty<string>();
        [SerializeField] private Quaternion[] _serializedRestOffsets = Array.Empty<Quaternion>();

        private Animator _animator;
        private CharacterBody _body;
        private CharacterMotor _motor;
        /// <summary>
        /// Mapped pairs built by Initialize. Empty until then, and LateUpdate also returns early
        /// while _animator is null.
        /// </summary>
        private BonePair[] _pairs = Array.Empty<BonePair>();
        /// <summary>
        /// All target bones by exact name, including bones outside BoneMap such as fingers, coat
        /// panels and the whistle, which the procedural code addresses directly. A later bone with
        /// a duplicate name replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, Transform> _targetByName = new Dictionary<string, Transform>(StringComparer.Ordinal);
        // Local rotations of the target bones captured at initialization; used to restore
        // a clean pose before additive adjustments are applied.
        private readonly Dictionary<string, Quaternion> _restLocalRotations = new Dictionary<string, Quaternion>(StringComparer.Ordinal);
        /// <summary>
        /// Set from the pelvis pair. LateUpdate and the pose override use them to place the target
        /// hips, and both stay null when that pair is missing.
        /// </summary>
        private Transform _sourceHips;
        private Transform _targetHips;
        /// <summary>
        /// Added to the source pelvis position to place the target hips. Example: a source pelvis
        /// at (0, 1, 0) with offset (0, 0.05, 0) puts the hips at (0, 1.05, 0).
        /// </summary>
        private Vector3 _hipsPosOffset;
        /// <summary>
        /// 0..1 grounded blend; starting at 1 means the first frames are treated as grounded.
        /// </summary>
        private float _smoothGrounded = 1f;
        /// <summary>
        /// Facing from the previous frame, used to derive the turn rate. Awake seeds it with the
        /// current facing so the first frame reads little or no turn.
        /// </summary>
        private Vector3 _prevForward = Vector3.forward;
        /// <summary>
        /// Vertical drop from ankle to heel per foot. These defaults are replaced by measured,
        /// clamped values on the first display frame that finds all four foot bones.
        /// </summary>
        private float _heelDropL = 0.06f;
        private float _heelDropR = 0.06f;
        /// <summary>
        /// Pose state written by SetPose and advanced by UpdateAndApplyPoseOverride, which resets
        /// _activePose to None once _poseElapsed reaches _poseDuration.
        /// </summary>
        private BondrewdPose _activePose;
        private float _poseDuration;
        private float _poseElapsed;
        private int _poseVariant;
        /// <summary>
        /// True when SetPose restarted the same pose before it ended. Sparagmos then skips its
        /// rise, so repeated calls don't dip back to the underlying pose.
        /// </summary>
        private bool _poseChained;
        /// <summary>
        /// Counter handed out by NextVariant. Only its lowest bit matters to Sparagmos, which picks
        /// the alternate arm line on odd values.
        /// </summary>
        private int _variantCounter;
        /// <summary>
        /// Seconds since the display model started updating. Only the display path advances it, and
        /// all display timings below are measured on it.
        /// </summary>
        private float _displayAge;
        private Light _blessedLight;
        private MaterialPropertyBlock _mpb;
        private bool _blessedVisualActive;
        // Smoothed planar motion in the rig's facing frame (forward, lateral, up) and turn rate.
        private float _smoothFwd;
        private float _smoothSide;
        private float _smoothVert;
        private float _smoothTurn;
        private bool _hasHeelDrop;
        // Display-only presentation clock.
        private float _extraFlashAt = -10f;
        private float _hornFlareFrom = -10f;
        private float _hornFlareUntil = -10f;
        /// <summary>
        /// First idle flourish time on the display clock; each flourish check then schedules the
        /// next one 4.8 seconds later.
        /// </summary>
        private float _nextIdleFlourishAt = 4.2f;
        /// <summary>
        /// Rim light intensity that the flash scales. It is replaced by the rim light's own
        /// intensity when CacheDisplayPresentationRefs finds that light.
        /// </summary>
        private float _rimBaseIntensity = 3.2f;
        private readonly List<SkinnedMeshRenderer> _visorRenderers = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Intro timeline on the display clock, in seconds: the Gangway pose starts at 0.25 and
        /// lasts 1.6, the visor flash peaks at 0.62, and the horns show from 0.55 through 1.75.
        /// </summary>
        private const float IntroStart = 0.25f;
        private const float IntroPoseDuration = 1.6f;
        private const float IntroFlashTime = 0.62f;
        private const float HornsShowFrom = 0.55f;
        private const float HornsShowUntil = 1.75f;
        private bool _introStarted;
        private int _idleFlourishCount;
        private ModelSkinController _displaySkinController;
        private Light _displayRimLight;
        private Light _displayKeyLight;
        private Light _displayFloorLight;
        private SkinnedMeshRenderer _hornRenderer;
        private MaterialPropertyBlock _visorMpb;
        private MaterialPropertyBlock _hornMpb;

        /// <summary>
        /// Rim light colors per skin index: 0 default, 1 crimson, 2 blessed.
        /// </summary>
        private static readonly Color DefaultRimColor = new Color(0.55f, 0.25f, 1f);
        private static readonly Color CrimsonRimColor = new Color(1f, 0.16f, 0.24f);
        private static readonly Color BlessedRimColor = new Color(1f, 0.80f, 0.30f);
        /// <summary>
        /// Horn emission colors per skin; components above 1 push the emission past the standard
        /// color range.
        /// </summary>
        private static readonly Color DefaultHornGlow = new Color(0.95f, 0.22f, 1.45f, 1f);
        private static readonly Color CrimsonHornGlow = new Color(1.60f, 0.12f, 0.22f, 1f);
        private static readonly Color BlessedHornGlow = new Color(1.65f, 1.15f, 0.32f, 1f);

        /// <summary>
        /// Bones a pose resets and blends on the gameplay model. Legs, hips and coat are left to
        /// the copied animation and the locomotion code.
        /// </summary>
        private static readonly string[] UpperPoseBones = {
            "Spine", "Chest", "Neck", "Head",
            "Shoulder.L", "UpperArm.L", "LowerArm.L", "Hand.L",
            "Shoulder.R", "UpperArm.R", "LowerArm.R", "Hand.R",
        };
        /// <summary>
        /// Bones a pose resets and blends on the display model. Hips, legs and coat panels are
        /// included so the display leg stances blend in and out with the rest of the pose.
        /// </summary>
        private static readonly string[] DisplayFullPoseBones = {
            "Hips", "UpperLeg.L", "LowerLeg.L", "Foot.L", "Toes.L",
            "UpperLeg.R", "LowerLeg.R", "Foot.R", "Toes.R", "Spine", "Chest", "Neck", "Head", "CoatFront.L", "CoatFront.R", "CoatBack.L", "CoatBack.R",
            "Shoulder.L", "UpperArm.L", "LowerArm.L", "Hand.L", "Shoulder.R", "UpperArm.R", "LowerArm.R", "Hand.R",
        };

        /// <summary>
        /// The first three entries are the torso. Callers start at index 3 to reach only the eight
        /// leg bones.
        /// </summary>
        private static readonly string[] IdleSymmetryBones = {
            "Hips", "Spine", "Chest", "UpperLeg.L", "LowerLeg.L", "Foot.L", "Toes.L",
            "UpperLeg.R", "LowerLeg.R", "Foot.R", "Toes.R",
        };

        /// <summary>
        /// Finger bones curled by ApplyFingerCurl every frame; the .L or .R suffix picks the curl
        /// direction.
        /// </summary>
        internal static readonly string[] FingerCurlBones = {
            "Index.L", "IndexMid.L", "IndexTip.L",
            "Middle.L", "MiddleMid.L", "MiddleTip.L",
            "Ring.L", "RingMid.L", "RingTip.L",
            "Pinkie.L", "PinkieMid.L", "PinkieTip.L",
            "Index.R", "IndexMid.R", "IndexTip.R",
            "Middle.R", "MiddleMid.R", "MiddleTip.R",
            "Ring.R", "RingMid.R", "RingTip.R",
            "Pinkie.R", "PinkieMid.R", "PinkieTip.R",
        };

        /// <summary>
        /// Only stores the flag; the setup Awake performs from it is not redone.
        /// </summary>
        public void SetIsDisplay(bool isDisplay) => _isDisplay = isDisplay;

        /// <summary>
        /// Returns the current counter and then increments it, so successive calls yield 0, 1, 2
        /// and so on.
        /// </summary>
        public int NextVariant() => _variantCounter++;

        /// <summary>
        /// Awake builds the horn renderer and the display visor list from these fields, so later
        /// calls don't rebuild them. UpdateBlessedVisuals does look the horn renderer up again
        /// while it is null.
        /// </summary>
        public void ConfigureExtras(GameObject hornsObject, SkinnedMeshRenderer[] renderers) {
            _hornsObject = hornsObject;
            _bodyRenderers = renderers;
        }

        /// <summary>
        /// Each bone accessor returns null when the rig has no bone of that name, which includes
        /// any time before Initialize.
        /// </summary>
        public Transform HeadTransform => _targetByName.TryGetValue("Head", out Transform t) ? t : null;

        /// <summary>
        /// Returns the LowerArm.R bone when present and falls back to Hand.R only without it.
        /// </summary>
        public Transform RightHandTransform => _targetByName.TryGetValue("LowerArm.R", out Transform t) ? t
            : _targetByName.TryGetValue("Hand.R", out Transform hand) ? hand : null;

        /// <summary>
        /// Same transform as RightHandTransform.
        /// </summary>
        public Transform RightElbowTransform => RightHandTransform;

        /// <summary>
        /// True only while this pose is the active one and its time hasn't run out. The override
        /// clears _activePose on the frame that time is reached.
        /// </summary>
        public bool IsPoseActive(BondrewdPose pose) => _activePose == pose && _poseElapsed < _poseDuration;

        /// <summary>
        /// Starts or restarts a timed pose, replacing any other, with elapsed time back at zero.
        /// </summary>
        public void SetPose(BondrewdPose pose, float duration, int variant = 0) {
            // Read before the overwrite below, so it reflects whether the same pose was still
            // running.
            _poseChained = IsPoseActive(pose);
            _activePose = pose;
            // A duration under 0.12 s, zero or negative included, is raised to 0.12, so the pose
            // still plays briefly.
            _poseDuration = Mathf.Max(0.12f, duration);
            _poseElapsed = 0f;
            _poseVariant = variant;
        }

        /// <summary>
        /// Finds the body and motor in parents and the skin controller on the direct parent. It
        /// then initializes from the parent Animator, using every transform under this object
        /// (inactive ones included) as target bones. Without a parent Animator no pairs are built
        /// and LateUpdate stays idle. Gameplay models then get the aura light, and display models
        /// cache presentation references instead.
        /// </summary>
        private void Awake() {
            _body = GetComponentInParent<CharacterBody>();
            _motor = GetComponentInParent<CharacterMotor>();
            // Only the direct parent is checked for the skin controller; without one SkinIndex
            // stays 0.
            _displaySkinController = transform.parent != null ? transform.parent.GetComponent<ModelSkinController>() : null;
            _hornRenderer = _hornsObject != null ? _hornsObject.GetComponent<SkinnedMeshRenderer>() : null;
            _prevForward = transform.parent != null ? transform.parent.forward : transform.forward;
            _mpb = new MaterialPropertyBlock();
            // ??= keeps a block that already exists; CacheDisplayPresentationRefs uses the same
            // guard.
            _hornMpb ??= new MaterialPropertyBlock();
            _smoothGrounded = 1f;
            Animator animator = GetComponentInParent<Animator>();
            if (animator != null) {
                // No bindpose data is passed here. Offsets therefore come from serialized values
                // when present, otherwise from the current pose of both rigs.
                Initialize(animator, GetComponentsInChildren<Transform>(true));
            }

            if (_isDisplay) {
                CacheDisplayPresentationRefs();
                return;
            }

            // Aura light attached to the chest bone.
            if (_targetByName.TryGetValue("Chest", out Transform chest)) {
                // Created only when the target rig has a Chest bone. It starts disabled at zero
                // intensity, and UpdateBlessedVisuals turns it on with the buff.
                var lightObj = new GameObject("BlessedAuraLight");
                lightObj.transform.SetParent(chest, false);
                lightObj.transform.localPosition = new Vector3(0f, 0.2f, 0.25f);
                _blessedLight = lightObj.AddComponent<Light>();
                _blessedLight.type = LightType.Point;
                _blessedLight.color = new Color(0.88f, 0.26f, 1f);
                _blessedLight.range = 5.5f;
                _blessedLight.intensity = 0f;
                _blessedLight.enabled = false;
            }
        }

        /// <summary>
        /// Builds the bone pairs and offsets. Source bones are every transform under the Animator
        /// except one named BondrewdVisuals and anything under this component's own transform, so
        /// the target rig never pairs with itself. The current local rotations of targetBones
        /// become the rest rotations every reset returns to, so the target rig should be at rest
        /// when this runs. Repeated calls rebuild everything, since both lookups are cleared first.
        /// </summary>
        public void Initialize(Animator animator, Transform[] targetBones,
                                Dictionary<Transform, Quaternion> bindWorldRotBySrc = null,
                                Dictionary<Transform, Vector3> bindWorldPosBySrc = null) {
            _animator = animator;
            // Case-insensitive. TryAdd keeps the first transform found for a name, so among
            // duplicates the one earlier in the hierarchy walk wins.
            var sourceByName = new Dictionary<string, Transform>(StringComparer.OrdinalIgnoreCase);
            foreach (Transform t in animator.GetComponentsInChildren<Transform>(true)) {
                if (t.name != "BondrewdVisuals" && !t.IsChildOf(transform)) {
                    sourceByName.TryAdd(t.name, t);
                }
            }

            _targetByName.Clear();
            _restLocalRotations.Clear();
            foreach (Transform tgt in targetBones) {
                _targetByName[tgt.name] = tgt;
                _restLocalRotations[tgt.name] = tgt.localRotation;
            }

            // Three ways to compute the constant source->target offset:
            //   1) Bindpose (preferred): captured world rotations of the source skeleton at
            //      bindpose, offset = inverse(sourceBindRot) * targetRot.
            //   2) Serialized offsets from an earlier initialization.
            //   3) Current state (fallback): capture offsets from the rigs at init time.
            bool hasBind = bindWorldRotBySrc != null && bindWorldRotBySrc.Count > 0;
            // Serialized offsets are read only without bindpose data; with bindpose data they are
            // ignored and rewritten below.
            var serializedRestByName = !hasBind && _hasSerializedOffsets ? new Dictionary<string, Quaternion>(StringComparer.Ordinal) : null;
            if (serializedRestByName != null) {
                // Mismatched array lengths are tolerated by reading only the common prefix.
                int count = Mathf.Min(_serializedTargetNames.Length, _serializedRestOffsets.Length);
                for (int i = 0; i < count; i++) serializedRestByName[_serializedTargetNames[i]] = _serializedRestOffsets[i];
            }
            var pairs = new List<BonePair>();
            var serializedTargetNames = new List<string>();
            var serializedRestOffsets = new List<Quaternion>();
            foreach ((string sourceName, string targetName) in BoneMap) {
                if (!sourceByName.TryGetValue(sourceName, out Transform source) ||
                    !_targetByName.TryGetValue(targetName, out Transform target)) {
                    continue;
                }

                Quaternion restOffset;
                if (hasBind && bindWorldRotBySrc.TryGetValue(source, out Quaternion srcBindRot)) {
                    // Bindpose case: a source bind rotation S and current target rotation T give
                    // inverse(S) * T. When the source returns to S, LateUpdate's S * offset yields
                    // T again.
                    restOffset = Quaternion.Inverse(srcBindRot) * target.rotation;
                } else if (serializedRestByName != null && serializedRestByName.TryGetValue(targetName, out Quaternion serializedRest)) {
                    restOffset = serializedRest;
                } else {
                    // Current-state case: with the source at S and the target at T now, the offset
                    // makes source * offset reproduce T exactly this frame, freezing the rigs'
                    // present relation.
                    restOffset = Quaternion.Inverse(source.rotation) * target.rotation;
                }

                pairs.Add(new BonePair { TargetName = targetName, Source = source, Target = target, RestOffset = restOffset });
                // Recorded in pair order so the two serialized arrays stay parallel.
                serializedTargetNames.Add(targetName);
                serializedRestOffsets.Add(restOffset);
                // The pelvis pair also fixes the hips and their position offset, chosen in the
                // same priority: bindpose position when given for this bone, otherwise the
                // serialized offset, otherwise the current separation.
                if (sourceName == "pelvis") {
                    _sourceHips = source;
                    _targetHips = target;
                    if (hasBind && bindWorldPosBySrc != null && bindWorldPosBySrc.TryGetValue(source, out Vector3 srcBindPos)) {
                        _hipsPosOffset = target.position - srcBindPos;
                    } else if (_hasSerializedOffsets) {
                        _hipsPosOffset = _serializedHipsPosOffset;
                    } else {
                        _hipsPosOffset = target.position - source.position;
                    }
                }
            }

            _pairs = pairs.ToArray();
            // Persist the offsets so a reloaded model keeps the same relation.
            if (hasBind || !_hasSerializedOffsets) {
                _serializedTargetNames = serializedTargetNames.ToArray();
                _serializedRestOffsets = serializedRestOffsets.ToArray();
                _serializedHipsPosOffset = _hipsPosOffset;
                _hasSerializedOffsets = true;
            }
            // The logged bindpose flag is also true when serialized offsets were read, not only
            // with bindpose data.
            BondrewdPlugin.Log?.LogInfo($"BondrewdBoneSync initialized with {_pairs.Length} mapped bones (bindpose={hasBind || serializedRestByName != null}).");
        }

        /// <summary>
        /// The per-frame order matters. The pinned hips and copied rotations form the base pose and
        /// the finger curl follows. The path-specific layers come next, and the pose override comes
        /// last so it blends against everything before it.
        /// </summary>
        private void LateUpdate() {
            if (_animator == null) {
                return;
            }

            // Floors the frame time so divisions by dt, such as the turn rate, stay finite on a
            // zero-length frame.
            float dt = Mathf.Max(0.0001f, Time.deltaTime);

            // Pin the target hips to the source pelvis with the captured offset so root
            // motion reaches the rig.
            if (_sourceHips != null && _targetHips != null) {
                _targetHips.position = _sourceHips.position + _hipsPosOffset;
            }

            // Apply each mapped bone's rest offset. On the display model Head/Neck are
            // skipped because the display idle pose drives them itself.
            for (int i = 0; i < _pairs.Length; i++) {
                var pair = _pairs[i];
                // Pairs whose transforms were destroyed since Initialize are skipped.
                if (pair.Source == null || pair.Target == null) {
                    continue;
                }

                if (_isDisplay && IsDisplayOverriddenBone(pair.TargetName)) {
                    continue;
                }
                // Assigns the world rotation from the source bone's world rotation and the pair's
                // stored offset.
                pair.Target.rotation = pair.Source.rotation * pair.RestOffset;
            }
            // Runs on both paths before the pose override, which leaves the finger bones alone.
            ApplyFingerCurl();

            if (_isDisplay) {
                _displayAge += dt;
                // Measured before the idle pose and pose override move anything, then passed to
                // PinDisplayFeetToFloor so the final feet return to this height.
                float restingGroundY = CaptureDisplayGroundReference();
                ApplyDisplayIdlePose();
                UpdateDisplayPresentation();
                UpdateAndApplyPoseOverride(dt);
                PinDisplayFeetToFloor(restingGroundY);
                return;
            }
            // Smoothing must come before the refinements below, which read the smoothed values.
            UpdateVelocitySmoothing(dt);
            ApplyGameplayLocomotionRefinement();
            ApplyGameplayCoatPhysics();
            UpdateBlessedVisuals();
            UpdateAndApplyPoseOverride(dt);
        }

        // Smooths the body's velocity in the model's facing frame (forward/lateral/up)
        // and its turn rate.
        private void UpdateVelocitySmoothing(float dt) {
            Transform facingRoot = transform.parent != null ? transform.parent : transform;
            // Without a motor the velocity is zero, so all smoothed values decay toward zero.
            Vector3 worldVelocity = _motor != null ? _motor.velocity : Vector3.zero;
            float rootForward = Vector3.Dot(worldVelocity, facingRoot.forward);
            float rootLateral = Vector3.Dot(worldVelocity, facingRoot.right);
            float rootVert = worldVelocity.y;

            // Turn rate is taken from the model's forward axis, so strafing doesn't read as turning.
            float facingChange = Vector3.SignedAngle(_prevForward, facingRoot.forward, Vector3.up);
            // Degrees per second. Example: a 1.5° change over a 1/60 s frame gives 90°/s.
            float rootTurnDeg = facingChange / dt;
            _prevForward = facingRoot.forward;

            // Exponential low-pass, ~10/s.
            float lambda = 1f - Mathf.Exp(-10f * dt);
            _smoothFwd = Mathf.Lerp(_smoothFwd, rootForward, lambda);
            _smoothSide = Mathf.Lerp(_smoothSide, rootLateral, lambda);
            _smoothVert = Mathf.Lerp(_smoothVert, rootVert, lambda);
            // Turn is scaled and capped before smoothing: 90°/s gives 7.2, and anything past
            // 175°/s caps at 14.
            _smoothTurn = Mathf.Lerp(_smoothTurn, Mathf.Clamp(rootTurnDeg * 0.08f, -14f, 14f), lambda);

            // Grounded as a continuous 0..1 blend so movement bends fade in/out instead of popping.
            _smoothGrounded = Mathf.Lerp(_smoothGrounded, (_motor == null || _motor.isGrounded) ? 1f : 0f, 1f - Mathf.Exp(-14f * dt));
        }

        // Gameplay-only torso, leg and arm refinements.
        private void ApplyGameplayLocomotionRefinement() {
            Transform facingRoot = transform.parent != null ? transform.parent : transform;
            float grounded = _smoothGrounded;
            float horizontalMagnitude = new Vector2(_smoothFwd, _smoothSide).magnitude;
            bool sprinting = _body != null && _body.isSprinting;
            // walkWeight is 1 at horizontal speeds up to 0.15 and falls to 0 at 1.3. Example:
            // 0.725 gives 0.5 when fully grounded, and airborne frames scale it toward 0.
            float walkWeight = grounded * (1f - Mathf.Clamp01((horizontalMagnitude - 0.15f) / 1.15f));
            // Below 0.02 grounded, the torso, leg and foot adjustments are skipped entirely.
            if (grounded > 0.02f) {
                // Calm the torso toward its rest pose.
                BlendBoneLocalTowardsRest("Hips", Mathf.Lerp(0.45f, 0.78f, walkWeight) * grounded);
                // Slower movement pulls harder toward rest: Spine and Chest go from 32% at speed
                // to 62% when slow.
                BlendBoneLocalTowardsRest("Spine", Mathf.Lerp(0.32f, 0.62f, walkWeight) * grounded);
                BlendBoneLocalTowardsRest("Chest", Mathf.Lerp(0.32f, 0.62f, walkWeight) * grounded);
                // Walking only: pull the leg/foot cycle back toward its rest pose.
                if (walkWeight > 0.02f) {
                    // Up to 78% when nearly still, applied to the eight leg bones from
                    // IdleSymmetryBones index 3 on.
                    float legCentering = 0.78f * walkWeight;
                    for (int i = 3; i < IdleSymmetryBones.Length; i++) {
                        BlendBoneLocalTowardsRest(IdleSymmetryBones[i], legCentering);
                    }
                }
                // Foot placement relative to the hips' lateral axis.
                if (_targetByName.TryGetValue("Foot.L", out Transform footLTransform) &&
                    _targetByName.TryGetValue("Foot.R", out Transform footRTransform)) {
                    Vector3 bodyOrigin = _targetHips != null ? _targetHips.position : transform.position;
                    // Signed lateral foot offsets from the hips along the facing right axis. The
                    // left foot normally reads negative and the right positive.
                    float footOffsetL = Vector3.Dot(footLTransform.position - bodyOrigin, facingRoot.right);
                    float footOffsetR = Vector3.Dot(footRTransform.position - bodyOrigin, facingRoot.right);
                    float footRestOffset = Mathf.Lerp(0.155f, 0.175f, walkWeight);

                    // Plant roll is 4.2° at speed and 3.0° when slow, because walkWeight is high
                    // at low speed.
                    float plantStrength = Mathf.Lerp(4.2f, 3.0f, walkWeight) * grounded;
                    // Mirror of the right-side formula: the left foot lifts when it sits inside
                    // -footRestOffset. Example: -0.1 against 0.175 gives 0.075 * 56 = 4.2°.
                    float liftL = Mathf.Clamp((footOffsetL - -footRestOffset) * 56f, 0f, 18f) * grounded;
                    float legRollL = plantStrength + liftL;
                    // Thigh and foot roll in opposite directions, the foot by 65% of the thigh, so
                    // the sole tilts back toward level. Each foot also yaws 4° about the up axis,
                    // mirrored between sides.
                    RotateAroundAxis("UpperLeg.L", facingRoot.forward, -legRollL);
                    RotateAroundAxis("Foot.L", facingRoot.forward, legRollL * 0.65f);
                    RotateAroundAxis("Foot.L", facingRoot.up, -4f * grounded);
                    // Example: rest offset 0.175 and footOffsetR 0.1 give (0.075 * 56) = 4.2° of lift,
                    // capped at 18°.
                    float liftR = Mathf.Clamp((footRestOffset - footOffsetR) * 56f, 0f, 18f) * grounded;
                    float legRollR = plantStrength + liftR;
                    RotateAroundAxis("UpperLeg.R", facingRoot.forward, legRollR);
                    RotateAroundAxis("Foot.R", facingRoot.forward, -legRollR * 0.65f);
                    RotateAroundAxis("Foot.R", facingRoot.up, 4f * grounded);
                }
            }

            // Grounded gives 0.85, or 0.5 while sprinting; fully airborne gives 0.25 either way.
            float armHangWeight = Mathf.Lerp(sprinting ? 0.5f : 0.85f, 0.25f, 1f - grounded);
            if (armHangWeight > 0.02f) {
                // Arms swing opposite to the stride.
                float strideBias = 0f;
                if (_targetByName.TryGetValue("LowerLeg.L", out Transform calfL) && _targetByName.TryGetValue("LowerLeg.R", out Transform calfR)) {
                    // Positive when the left calf is ahead of the right along facing forward.
                    strideBias = Vector3.Dot(calfL.position - calfR.position, facingRoot.forward);
                }
                // Capped at ±0.35 and faded out at low speed by (1 - walkWeight), so the arms
                // counter-swing only while moving. The two arms shift the forward component of
                // their aims in opposite senses.
                float armBias = Mathf.Clamp(strideBias * 1.45f, -0.35f, 0.35f) * (1f - walkWeight);
                var armBoneNames = new string[] { "UpperArm.L", "LowerArm.L", "Hand.L", "UpperArm.R", "LowerArm.R", "Hand.R" };
                // Snapshot of the copied arm pose, taken before the resets below, so the computed
                // hang can be blended against it by armHangWeight.
                Dictionary<string, Quaternion> preArmLocals = SnapshotLocals(armBoneNames);
                ResetBoneLocal("UpperArm.L");
                ResetBoneLocal("LowerArm.L");
                ResetBoneLocal("Hand.L");
                // Arms are rebuilt from rest each frame. The upper arm is aimed down and slightly
                // out, then the forearm is aimed with a twist hint; the right side mirrors the x
                // components.
                AimBone("UpperArm.L", "LowerArm.L", facingRoot.TransformDirection(new Vector3(-0.26f, -0.94f, 0.04f - armBias * 0.55f)));
                AimBone("LowerArm.L", "Hand.L", facingRoot.TransformDirection(new Vector3(-0.07f, -0.88f, 0.22f - armBias * 0.85f)), facingRoot.TransformDirection(new Vector3(-0.92f, 0.08f, -0.22f)));
                ResetBoneLocal("UpperArm.R");
                ResetBoneLocal("LowerArm.R");
                ResetBoneLocal("Hand.R");
                AimBone("UpperArm.R", "LowerArm.R", facingRoot.TransformDirection(new Vector3(0.26f, -0.94f, 0.04f + armBias * 0.55f)));
                AimBone("LowerArm.R", "Hand.R", facingRoot.TransformDirection(new Vector3(0.07f, -0.88f, 0.22f + armBias * 0.85f)), facingRoot.TransformDirection(new Vector3(0.92f, 0.08f, -0.22f)));
                // A weight of 0.85 keeps 85% of the computed hang and 15% of the copied arm
                // motion.
                BlendFromSnapshots(preArmLocals, armHangWeight);
            }
        }

        // Velocity-driven cloth: facing-frame forward/side/up velocity swings the coat
        // panels and the whistle.
        private void ApplyGameplayCoatPhysics() {
            Transform facingRoot = transform.parent != null ? transform.parent : transform;
            // Coat and whistle start from rest each frame, so the rotations below never
            // accumulate.
            ResetBoneLocal("Whistle.001");
            ResetBoneLocal("CoatBack.L");
            ResetBoneLocal("CoatBack.R");
            ResetBoneLocal("CoatFront.L");
            ResetBoneLocal("CoatFront.R");

            // A forward speed of 10 or more gives full gait. The wiggle oscillates at 10.5 radians
            // per second, scaled by the gait.
            float gait = Mathf.Clamp01(Mathf.Abs(_smoothFwd) / 10f);
            float wiggle = Mathf.Sin(Time.time * 10.5f) * gait;

            // Back panels pitch with forward speed and flip up when falling. Example: smoothed
            // forward 10 and vertical -10 give 14.5 + 9 = 23.5°, with each term capped separately.
            float swayPitch = Mathf.Clamp(_smoothFwd * 1.45f, -4f, 22f) + Mathf.Clamp(-_smoothVert * 0.9f, -6f, 15f);
            float frontPitch = Mathf.Clamp(_smoothFwd * 0.7f, -4f, 12f);
            RotateAroundAxis("CoatBack.L", facingRoot.right, swayPitch + wiggle * 4.5f);
            RotateAroundAxis("CoatBack.R", facingRoot.right, swayPitch - wiggle * 4.5f);
            // Both back panels roll the same way against lateral motion and turning.
            RotateAroundAxis("CoatBack.L", facingRoot.forward, -_smoothSide * 0.8f - _smoothTurn * 0.5f);
            RotateAroundAxis("CoatBack.R", facingRoot.forward, -_smoothSide * 0.8f - _smoothTurn * 0.5f);
            // Front panels swing opposite to each other and to the back panels' wiggle, at a
            // smaller amplitude.
            RotateAroundAxis("CoatFront.L", facingRoot.right, frontPitch - wiggle * 2.5f);
            RotateAroundAxis("CoatFront.R", facingRoot.right, frontPitch + wiggle * 2.5f);

            // The whistle bounces with the size of the wiggle whatever its sign, and lifts when
            // falling. Its roll is capped at ±14°.
            float whistlePitch = Mathf.Abs(wiggle) * 6f + Mathf.Clamp(-_smoothVert * 0.75f, -4f, 12f);
            RotateAroundAxis("Whistle.001", facingRoot.right, whistlePitch);
            RotateAroundAxis("Whistle.001", facingRoot.forward, Mathf.Clamp(_smoothSide * 0.9f + _smoothTurn, -14f, 14f));
        }

        // Blessed Form buff visuals: horns, a tinted chest light, and emission on the horns
        // and body renderers, colored per skin.
        private void UpdateBlessedVisuals() {
            // Active only with a body, a registered buff definition and the buff itself present.
            bool active = _body != null && BondrewdBuffs.BlessedForm != null && _body.HasBuff(BondrewdBuffs.BlessedForm);
            // Horns, light and the clearing of body emission change only on a transition. Turning
            // off clears the shared block and reapplies it, so the body renderers lose the buff
            // emission.
            if (active != _blessedVisualActive) {
                _blessedVisualActive = active;
                if (_hornsObject != null) {
                    _hornsObject.SetActive(active);
                }

                if (_blessedLight != null) {
                    _blessedLight.enabled = active;
                    if (!active) {
                        _blessedLight.intensity = 0f;
                    }
                }
                if (!active && _mpb != null) {
                    _mpb.Clear();
                    foreach (SkinnedMeshRenderer rend in _bodyRenderers) {
                        if (rend != null) {
                            rend.SetPropertyBlock(_mpb);
                        }
                    }
                }
            }

            if (active) {
                float t = Time.time;
                // Pulse swings between 0.7 and 1.0, about 1.4 times per second.
                float pulse = 0.85f + 0.15f * Mathf.Sin(t * 9f);
                // Skin 1 and 2 pick the crimson and blessed schemes. Any other index, including 0
                // when no skin controller was found, uses the default scheme.
                int skin = SkinIndex;
                Color tint;
                Color emission;
                Color hornColor;
                if (skin == 1) {
                    tint = new Color(1f, 0.18f, 0.28f);
                    emission = new Color(1.55f * pulse, 0.14f, 0.24f * pulse, 1f);
                    hornColor = CrimsonHornGlow * (1.25f * pulse);
                } else if (skin == 2) {
                    tint = new Color(1f, 0.82f, 0.34f);
                    emission = new Color(1.6f * pulse, 1.12f * pulse, 0.32f * pulse, 1f);
                    hornColor = BlessedHornGlow * (1.25f * pulse);
                } else {
                    tint = new Color(0.88f, 0.26f, 1f);
                    emission = new Color(1.25f * pulse, 0.28f, 1.75f * pulse, 1f);
                    hornColor = DefaultHornGlow * (1.25f * pulse);
                }

                if (_blessedLight != null) {
                    _blessedLight.color = tint;
                    _blessedLight.intensity = 3.2f * pulse;
                }
                // Looked up again while still null, so horns assigned after Awake get their
                // renderer here.
                if (_hornRenderer == null && _hornsObject != null) {
                    _hornRenderer = _hornsObject.GetComponent<SkinnedMeshRenderer>();
                }
                if (_hornRenderer != null && _hornMpb != null) {
                    // Horns and body use separate blocks, so the horn color doesn't overwrite the
                    // body emission.
                    _hornMpb.SetColor("_EmColor", hornColor);
                    _hornRenderer.SetPropertyBlock(_hornMpb);
                }
                if (_mpb != null) {
                    _mpb.SetColor("_EmColor", emission);
                    // Emission power rides the same pulse, from about 1.7 to 2.4.
                    _mpb.SetFloat("_EmPower", 2.4f * pulse);
                    foreach (SkinnedMeshRenderer rend in _bodyRenderers) {
                        if (rend != null) {
                            rend.SetPropertyBlock(_mpb);
                        }
                    }
                }
            }
        }

        private static bool IsDisplayOverriddenBone(string boneName) {
            return boneName == "Head" || boneName == "Neck";
        }

        // Curl each finger bone from its rest rotation about the facing root's forward axis,
        // mirrored between the left and right hands.
        private void ApplyFingerCurl() {
            Transform facingRoot = transform.parent != null ? transform.parent : transform;
            foreach (string fingerBone in FingerCurlBones) {
                // Reset before the lookup check; for a missing bone the reset does nothing.
                // Restoring the rest rotation keeps the curl from stacking from frame to frame.
                ResetBoneLocal(fingerBone);
                if (!_targetByName.TryGetValue(fingerBone, out Transform fingerTransform)) {
                    continue;
                }
                float side = fingerBone.EndsWith(".L", StringComparison.Ordinal) ? 1f : -1f;
                // Rotates in world space about facing forward: +22° for left-hand bones and -22°
                // for right-hand bones.
                fingerTransform.rotation = Quaternion.AngleAxis(22f * side, facingRoot.forward) * fingerTransform.rotation;
            }
        }

        public IReadOnlyList<SkinnedMeshRenderer> BodyRenderers => _bodyRenderers;

        public Transform ChestTransform => _targetByName.TryGetValue("Chest", out Transform t) ? t : null;

        public Transform LeftHandTransform => _targetByName.TryGetValue("Hand.L", out Transform t) ? t : null;

        public Transform RightPalmTransform => _targetByName.TryGetValue("Hand.R", out Transform t) ? t : null;

        /// <summary>
        /// The parent transform; null when this component sits at the hierarchy root.
        /// </summary>
        public Transform ModelRoot => transform.parent;
        public BondrewdPose ActiveDisplayPose => _activePose;
        /// <summary>
        /// Unlike IsPoseActive, true for any pose that hasn't run out.
        /// </summary>
        public bool HasActivePose => _activePose != BondrewdPose.None && _poseElapsed < _poseDuration;
        /// <summary>
        /// Reads the skin controller found on the parent; without one every skin check reports the
        /// default index 0.
        /// </summary>
        public int SkinIndex => _displaySkinController == null ? 0 : _displaySkinController.currentSkinIndex;
        public bool IsCrimsonSkin => SkinIndex == 1;
        public bool IsBlessedSkin => SkinIndex == 2;

        /// <summary>
        /// Uses the display clock, so it only has a visible effect on the display model, where
        /// _displayAge advances.
        /// </summary>
        public void FlashVisor() => _extraFlashAt = _displayAge;

        /// <summary>
        /// Windows shorter than 0.3 s are lengthened to 0.3, and a new call replaces any running
        /// window.
        /// </summary>
        public void FlareHorns(float duration) {
            _hornFlareFrom = _displayAge;
            _hornFlareUntil = _displayAge + Mathf.Max(0.3f, duration);
        }

        /// <summary>
        /// Finds the three display lights by exact object name anywhere under the parent, inactive
        /// ones included; lights with other names are ignored. Visor renderers are the body
        /// renderers whose shared material name starts with Head. A BondrewdDisplayLoadoutReactor
        /// is added to this object if it has none.
        /// </summary>
        private void CacheDisplayPresentationRefs() {
            Transform modelRootRef = transform.parent;
            if (modelRootRef != null) {
                _displaySkinController = modelRootRef.GetComponent<ModelSkinController>();
                foreach (Light displayLight in modelRootRef.GetComponentsInChildren<Light>(true)) {
                    if (displayLight.name == "BondrewdDisplayRimLight") {
                        _displayRimLight = displayLight;
                        _rimBaseIntensity = displayLight.intensity;
                    } else if (displayLight.name == "BondrewdDisplayKeyLight") {
                        _displayKeyLight = displayLight;
                    } else if (displayLight.name == "BondrewdDisplayFloorLight") {
                        _displayFloorLight = displayLight;
                    }
                }
            }
            _visorRenderers.Clear();
            foreach (SkinnedMeshRenderer renderer in _bodyRenderers) {
                if (renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.name.StartsWith("Head", StringComparison.Ordinal)) {
                    _visorRenderers.Add(renderer);
                }
            }
            _hornRenderer = _hornsObject != null ? _hornsObject.GetComponent<SkinnedMeshRenderer>() : null;
            _visorMpb ??= new MaterialPropertyBlock();
            _hornMpb ??= new MaterialPropertyBlock();
            if (GetComponent<BondrewdDisplayLoadoutReactor>() == null) {
                gameObject.AddComponent<BondrewdDisplayLoadoutReactor>();
            }
        }

        /// <summary>
        /// Counts as local when there is no mannequin slot or the slot has no network user, so in
        /// those cases the intro voice plays.
        /// </summary>
        private bool IsLocalPlayersMannequin() {
            SurvivorMannequinSlotController slot = GetComponentInParent<SurvivorMannequinSlotController>();
            if (slot == null || slot.networkUser == null) {
                return true;
            }
            return slot.networkUser.isLocalPlayer;
        }

        /// <summary>
        /// Runs the display timeline each frame: the one-time intro, horn visibility and glow, the
        /// idle flourish schedule, and light and visor brightness, all keyed to the display clock.
        /// </summary>
        private void UpdateDisplayPresentation() {
            float t = _displayAge;

            // Fires once, on the first frame at or after 0.25 s.
            if (!_introStarted && t >= IntroStart) {
                _introStarted = true;
                SetPose(BondrewdPose.Gangway, IntroPoseDuration);
                if (IsLocalPlayersMannequin()) {
                    BondrewdAudio.PlayRandomVoice(gameObject, 0.85f, 3f, true, "simply-spectacular.mp3", "voice_astonishing.mp3", "voice_aubade.mp3", "you-are-truly-worthy-of-receiving-the-blessing.mp3", "voice_commotion.mp3");
                }
            }

            int skin = SkinIndex;
            Color hornGlow = skin == 2 ? BlessedHornGlow : (skin == 1 ? CrimsonHornGlow : DefaultHornGlow);
            Color rim = skin == 2 ? BlessedRimColor : (skin == 1 ? CrimsonRimColor : DefaultRimColor);
            // The stronger of two Gaussian bumps of width 0.16 s, one at the fixed intro time and
            // one at the last FlashVisor call. Each is 1 at its time, about 0.37 at 0.16 s away
            // and near 0 beyond 0.5 s.
            float flash = Mathf.Max(Mathf.Exp(-Mathf.Pow((t - IntroFlashTime) / 0.16f, 2f)), Mathf.Exp(-Mathf.Pow((t - _extraFlashAt) / 0.16f, 2f)));

            if (_hornsObject != null) {
                bool showFromIntro = t >= HornsShowFrom && t <= HornsShowUntil;
                bool extraFlare = t >= _hornFlareFrom && t <= _hornFlareUntil;
                // Visible during the intro window or any FlareHorns window; SetActive is called
                // only when the state changes.
                bool active = showFromIntro || extraFlare;
                if (_hornsObject.activeSelf != active) {
                    _hornsObject.SetActive(active);
                }
                if (active && _hornRenderer != null && _hornMpb != null) {
                    float flareStart = extraFlare ? _hornFlareFrom : HornsShowFrom;
                    float flareEnd = extraFlare ? _hornFlareUntil : HornsShowUntil;
                    // Ramps up over 0.15 s and down over the last 0.35 s of the window, and a
                    // running flare takes precedence over the intro window. Example: at 0.625 s in
                    // the intro window the ramp-up term is 0.5 and the ramp-down term 1, so the
                    // glow scale is Lerp(0.2, 1.4, 0.5) = 0.8.
                    float flareFade = Mathf.Clamp01((t - flareStart) / 0.15f) * Mathf.Clamp01((flareEnd - t) / 0.35f);
                    Color hornColor = hornGlow * Mathf.Lerp(0.2f, 1.4f, flareFade);
                    _hornMpb.SetColor("_EmColor", hornColor);
                    _hornRenderer.SetPropertyBlock(_hornMpb);
                }
            }

            if (_introStarted && t >= _nextIdleFlourishAt) {
                // The next time is scheduled even while a pose is still running, so a busy slot is
                // skipped rather than delayed.
                _nextIdleFlourishAt = t + 4.8f;
                if (!HasActivePose) {
                    // Cycles through six flourishes in order; the counter advances only when one
                    // actually starts.
                    switch (_idleFlourishCount++ % 6) {
                        case 0:
                            SetPose(BondrewdPose.ArtifactStudy, 2.5f);
                            FlashVisor();
                            break;
                        case 1:
                            SetPose(BondrewdPose.WhistleInspect, 2.2f);
                            break;
                        case 2:
                            SetPose(BondrewdPose.CoatSweep, 2.1f);
                            FlareHorns(1.3f);
                            break;
                        case 3:
                            SetPose(BondrewdPose.AbyssalChannel, 2f);
                            FlashVisor();
                            break;
                        case 4:
                            SetPose(BondrewdPose.Gangway, 1.55f);
                            FlashVisor();
                            break;
                        default:
                            SetPose(BondrewdPose.Blessing, 1.85f);
                            FlareHorns(1.5f);
                            FlashVisor();
                            break;
                    }
                }
            }

            if (_displayRimLight != null) {
                _displayRimLight.color = rim;
                // Rim brightness reaches 2.2 times its base at a flash peak.
                _displayRimLight.intensity = _rimBaseIntensity * (1f + 1.2f * flash);
            }
            if (_displayKeyLight != null) {
                // The key light's base color is tinted toward the rim color, by at most 25%,
                // during a flash.
                _displayKeyLight.color = Color.Lerp(new Color(0.88f, 0.92f, 1f), rim, 0.25f * flash);
            }
            if (_displayFloorLight != null) {
                _displayFloorLight.color = rim;
                // The floor light breathes between about 1.02 and 1.45 and gains up to 1.6 more
                // during a flash.
                _displayFloorLight.intensity = 1.45f * (0.85f + 0.15f * Mathf.Sin(t * 2f)) + 1.6f * flash;
            }
            if (_visorMpb != null) {
                // The visor emission multiplier swings between 0.6 and 1.0, plus up to 2.6 during
                // a flash.
                float visorEm = 0.8f + 0.2f * Mathf.Sin(t * 1.7f) + 2.6f * flash;
                foreach (SkinnedMeshRenderer visorRenderer in _visorRenderers) {
                    if (visorRenderer == null || visorRenderer.sharedMaterial == null || !visorRenderer.sharedMaterial.HasProperty("_EmColor")) {
                        continue;
                    }
                    // Scales the material's own emission color rather than setting an absolute
                    // one, so each visor material keeps its hue.
                    Color baseEm = visorRenderer.sharedMaterial.GetColor("_EmColor");
                    // Reads the renderer's existing block first, so other properties in it survive
                    // the SetColor.
                    visorRenderer.GetPropertyBlock(_visorMpb);
                    _visorMpb.SetColor("_EmColor", baseEm * visorEm);
                    visorRenderer.SetPropertyBlock(_visorMpb);
                }
            }
        }

        // Base idle for the display model: breathing, a slow weight shift between the legs,
        // head motion, relaxed arms and coat ripple.
        private void ApplyDisplayIdlePose() {
            float breathe = Mathf.Sin(_displayAge * 2.0f);
            float shiftPhase = Mathf.Sin(_displayAge * 1.15f);
            float weightSway = Mathf.Sin(_displayAge * 0.85f);
            // Raising |weightSway| to the power 0.7 widens the sway near its peaks: 0.5 becomes
            // about 0.62, so the pose lingers longer on each side.
            float sway = Mathf.Sign(weightSway) * Mathf.Pow(Mathf.Abs(weightSway), 0.7f);
            // Split into one-sided weights: positive sway feeds the left weight and negative sway
            // the right, and at most one is nonzero at a time.
            float leftSwayWeight = Mathf.Clamp01(sway);
            float rightSwayWeight = Mathf.Clamp01(-sway);
            Transform root = transform.parent != null ? transform.parent : transform;
            // Neck and Head are reset here because the display copy skips them; without the reset
            // their rotations below would accumulate.
            ResetBoneLocal("Neck");
            ResetBoneLocal("Head");
            ResetBoneLocal("Whistle.001");
            ResetBoneLocal("CoatBack.L");
            ResetBoneLocal("CoatBack.R");
            ResetBoneLocal("CoatFront.L");
            ResetBoneLocal("CoatFront.R");
            // Pull the copied idle cycle strongly back toward its rest pose first, then add
            // small deliberate adjustments.
            BlendBoneLocalTowardsRest("Hips", 0.85f);
            for (int i = 3; i < IdleSymmetryBones.Length; i++) {
                BlendBoneLocalTowardsRest(IdleSymmetryBones[i], 0.85f);
            }

            // Lateral weight shift through the hips, with the leg stance following it.
            if (_targetHips != null) {
                // Hips move up to 0.055 along root right, opposite in sign to sway.
                _targetHips.position += root.right * (-sway * 0.055f);
            }
            // Breathing remapped to 0..1 and added to both knee bends at up to 3°.
            float legSway = breathe * 0.5f + 0.5f;
            // Arguments are hip yaw, pitch and roll, then the left leg's pitch, abduction, yaw,
            // knee and foot pitch, then the same for the right. The left leg's values grow with
            // the right weight and the right leg's with the left. Example: at sway -1 the left
            // thigh pitches -15°, its knee bends 29.5° plus breathing and its foot pitches 9°,
            // while the right leg stays near its base values.
            ApplyDisplayLegStance(
                root,
                -5.5f * sway,
                0f,
                -3.6f * sway,
                -15f * rightSwayWeight - 2f * leftSwayWeight,
                4.5f + 5f * rightSwayWeight,
                4f + 8f * rightSwayWeight,
                3.5f + 26f * rightSwayWeight + legSway * 3f,
                9f * rightSwayWeight,
                -15f * leftSwayWeight - 2f * rightSwayWeight,
                4.5f + 5f * leftSwayWeight,
                4f + 8f * leftSwayWeight,
                3.5f + 26f * leftSwayWeight + legSway * 3f,
                9f * leftSwayWeight
            );
            // The torso follows the shift and the chest also pitches with breathing. The head adds
            // a slower turn of up to 5.2° on its own phase.
            RotateAroundAxis("Spine", root.forward, 2.6f * sway);
            RotateAroundAxis("Chest", root.right, breathe * 1.4f);
            RotateAroundAxis("Chest", root.up, sway * 3.5f);
            RotateAroundAxis("Head", root.up, shiftPhase * 5.2f + sway * 2f);
            RotateAroundAxis("Head", root.right, -3.5f + breathe * 1.1f);
            RotateAroundAxis("Head", root.forward, sway * 1.6f);

            // Relaxed arms that open slightly with the weight shift.
            ResetBoneLocal("UpperArm.L");
            ResetBoneLocal("LowerArm.L");
            // Same hang as the gameplay arms with slightly more forward reach and a small shift
            // with sway. The hands are not reset here, so the forearm aim carries them.
            AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.26f - sway * 0.03f, -0.94f, 0.08f - sway * 0.04f)));
            AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(-0.14f, -0.88f, 0.36f)), root.TransformDirection(new Vector3(-0.92f, 0.08f, -0.22f)));
            ResetBoneLocal("UpperArm.R");
            ResetBoneLocal("LowerArm.R");
            AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.28f - sway * 0.03f, -0.92f, 0.14f + sway * 0.04f)));
            AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(0.12f, -0.84f, 0.44f)), root.TransformDirection(new Vector3(0.92f, 0.08f, -0.22f)));
            RotateAroundAxis("Whistle.001", root.forward, shiftPhase * 2.5f + sway * 2.0f);

            // Coat panel ripple.
            RotateAroundAxis("CoatBack.L", root.right, shiftPhase * 3.5f);
            RotateAroundAxis("CoatBack.R", root.right, -shiftPhase * 3.5f);
            RotateAroundAxis("CoatFront.L", root.right, -shiftPhase * 2.4f);
            RotateAroundAxis("CoatFront.R", root.right, shiftPhase * 2.4f);
        }

        /// <summary>
        /// Restores the local rotation captured at Initialize; missing bones, or names never
        /// captured, are left untouched. Most procedural steps call this first, so their additive
        /// rotations start from the same base every frame.
        /// </summary>
        private void ResetBoneLocal(string boneName) {
            if (_targetByName.TryGetValue(boneName, out Transform local) && _restLocalRotations.TryGetValue(boneName, out Quaternion restLocal)) {
                local.localRotation = restLocal;
            }
        }

        // Captures the local rotations of the named bones so a pose can later be blended
        // against them.
        private Dictionary<string, Quaternion> SnapshotLocals(params string[] boneNames) {
            // Bones that don't exist are left out of the snapshot, so a later blend ignores them.
            var snapshot = new Dictionary<string, Quaternion>(boneNames.Length, StringComparer.Ordinal);
            foreach (string bone in boneNames) {
                if (_targetByName.TryGetValue(bone, out Transform local)) {
                    snapshot[bone] = local.localRotation;
                }
            }
            return snapshot;
        }

        // Blends each bone from its snapshot rotation toward its current rotation by the given weight.
        private void BlendFromSnapshots(Dictionary<string, Quaternion> prePoseLocals, float blendWeight) {
            // Clamped, so weights outside 0..1 act as 0 or 1. Example: weight 0.25 leaves a bone
            // three quarters of the way toward its snapshot.
            float w = Mathf.Clamp01(blendWeight);
            foreach (KeyValuePair<string, Quaternion> pre in prePoseLocals) {
                if (_targetByName.TryGetValue(pre.Key, out Transform local)) {
                    local.localRotation = Quaternion.Slerp(pre.Value, local.localRotation, w);
                }
            }
        }

        // Blend a bone's local rotation toward its own rest local rotation.
        private void BlendBoneLocalTowardsRest(string boneName, float weight) {
            // Near-zero weights skip the lookup. A weight of 0.85 leaves 15% of the current
            // rotation.
            if (weight <= 0.001f) {
                return;
            }
            if (_targetByName.TryGetValue(boneName, out Transform local) && _restLocalRotations.TryGetValue(boneName, out Quaternion restLocal)) {
                local.localRotation = Quaternion.Slerp(local.localRotation, restLocal, Mathf.Clamp01(weight));
            }
        }

        // Rotate so that `boneName`'s direction-to-child aims along `targetWorldDir`.
        // Optionally also turn the bone's forward axis toward a desired direction, resolving the
        // twist that an aim-only constraint leaves around the aim axis. That direction is
        // projected off the aim axis so the two constraints can never conflict.
        private void AimBone(string boneName, string childName, Vector3 targetWorldDir, Vector3? desiredBackWorldDir = null) {
            // Does nothing when either bone is missing, the target direction is near zero, or the
            // bone and child share a position.
            if (!_targetByName.TryGetValue(boneName, out Transform bone) ||
                !_targetByName.TryGetValue(childName, out Transform child) ||
                targetWorldDir.sqrMagnitude < 1e-6f) {
                return;
            }

            Vector3 cur = child.position - bone.position;
            if (cur.sqrMagnitude < 1e-6f) {
                return;
            }
            Vector3 aim = targetWorldDir.normalized;
            // Shortest-arc rotation in world space. Turning the bone moves the child and
            // everything under it, which is why each arm is aimed parent segment first.
            bone.rotation = Quaternion.FromToRotation(cur.normalized, aim) * bone.rotation;

            if (desiredBackWorldDir.HasValue && desiredBackWorldDir.Value.sqrMagnitude > 1e-6f) {
                Vector3 back = Vector3.ProjectOnPlane(bone.forward, aim);
                Vector3 desired = Vector3.ProjectOnPlane(desiredBackWorldDir.Value, aim);
                if (back.sqrMagnitude > 1e-4f && desired.sqrMagnitude > 1e-4f) {
                    bone.rotation = Quaternion.FromToRotation(back.normalized, desired.normalized) * bone.rotation;
                }
            }
        }

        // Lowest heel/toe height in world space. The heel drop below each ankle is measured
        // once and reused. Returns 0 when the foot bones are missing.
        private float CaptureDisplayGroundReference() {
            if (!_targetByName.TryGetValue("Foot.L", out Transform ankleL) ||
                !_targetByName.TryGetValue("Toes.L", out Transform toeL) ||
                !_targetByName.TryGetValue("Foot.R", out Transform ankleR) ||
                !_targetByName.TryGetValue("Toes.R", out Transform toeR)) {
                return 0f;
            }

            // Heel drop is measured once, from the first frame's ankle-to-toe height, and clamped
            // to 0.025..0.14, so later toe lifts don't change it.
            if (!_hasHeelDrop) {
                _heelDropL = Mathf.Clamp(ankleL.position.y - toeL.position.y, 0.025f, 0.14f);
                _heelDropR = Mathf.Clamp(ankleR.position.y - toeR.position.y, 0.025f, 0.14f);
                _hasHeelDrop = true;
            }

            float leftHeel = ankleL.position.y - _heelDropL;
            float rightHeel = ankleR.position.y - _heelDropR;
            // The ground is the lowest of the two estimated heels and the two toes.
            return Mathf.Min(Mathf.Min(leftHeel, toeL.position.y), Mathf.Min(rightHeel, toeR.position.y));
        }

        // Move the hips vertically so the lowest foot point returns to the target ground
        // height. The correction is clamped so a stray bad frame can't throw the model far.
        private void PinDisplayFeetToFloor(float targetGroundY) {
            // Also waits for the heel drop, which CaptureDisplayGroundReference sets earlier in
            // the same frame.
            if (_targetHips == null || !_hasHeelDrop) {
                return;
            }
            if (!_targetByName.TryGetValue("Foot.L", out Transform ankleL) ||
                !_targetByName.TryGetValue("Toes.L", out Transform toeL) ||
                !_targetByName.TryGetValue("Foot.R", out Transform ankleR) ||
                !_targetByName.TryGetValue("Toes.R", out Transform toeR)) {
                return;
            }

            float currentGroundY = Mathf.Min(Mathf.Min(ankleL.position.y - _heelDropL, toeL.position.y),
                                        Mathf.Min(ankleR.position.y - _heelDropR, toeR.position.y));
            // Positive raises and negative lowers the hips, capped at 0.25 up and 0.35 down.
            // Example: target 0.00 and a current lowest point of 0.08 move the hips down by 0.08.
            float floorGap = Mathf.Clamp(targetGroundY - currentGroundY, -0.35f, 0.25f);
            _targetHips.position += new Vector3(0f, floorGap, 0f);
        }

        /// <summary>
        /// Poses one display leg with world-axis rotations on top of the current pose: thigh pitch,
        /// abduction and yaw, then knee bend, then a foot correction. Any side other than L gets
        /// the right-side sign.
        /// </summary>
        private void ApplyDisplaySideLeg(Transform root, string side, float thighPitch, float abduct,
                                         float yaw, float kneeBend, float footExtraPitch = 0f,
                                         float hipPitch = 0f, float keepFlatWeight = 1f) {
            float sign = side == "L" ? -1f : 1f;
            string upperLeg = "UpperLeg." + side;
            string lowerLeg = "LowerLeg." + side;
            string foot = "Foot." + side;

            // Negative knee bends are treated as 0, so the knee only bends one way.
            float kneeStraightRest = Mathf.Max(0f, kneeBend);
            RotateAroundAxis(upperLeg, root.right, thighPitch);
            RotateAroundAxis(upperLeg, root.forward, sign * abduct);
            RotateAroundAxis(upperLeg, root.up, sign * yaw);
            RotateAroundAxis(lowerLeg, root.right, kneeStraightRest);
            // Keep the sole flat: cancel the inherited hip pitch, thigh pitch and knee bend,
            // plus most of the outward splay, scaled by `keepFlatWeight`.
            float footPitch = -(hipPitch + thighPitch + kneeStraightRest) * keepFlatWeight + footExtraPitch;
            // ApplyDisplayLegStance leaves keepFlatWeight at its default of 1, so there the full
            // correction applies.
            float footSplay = -sign * abduct * 0.85f * keepFlatWeight;
            RotateAroundAxis(foot, root.right, footPitch);
            RotateAroundAxis(foot, root.forward, footSplay);
            RotateAroundAxis(foot, root.up, sign * yaw);

            // Let the coat panel on that side follow a strongly pitched thigh.
            if (thighPitch < -4f) {
                RotateAroundAxis("CoatFront." + side, root.right, thighPitch * 0.55f);
            } else if (thighPitch > 4f) {
                RotateAroundAxis("CoatBack." + side, root.right, thighPitch * 0.55f);
            }
        }

        /// <summary>
        /// Rotates the hips first and then both legs, so the leg rotations land on the already
        /// turned hips. Only hipPitch is passed on to the feet; hip yaw and roll are not
        /// compensated.
        /// </summary>
        private void ApplyDisplayLegStance(Transform root,
                                          float hipYaw, float hipPitch, float hipRoll,
                                          float lPitch, float lAbduct, float lYaw, float lKnee, float lFootPitch,
                                          float rPitch, float rAbduct, float rYaw, float rKnee, float rFootPitch) {
            RotateAroundAxis("Hips", root.right, hipPitch);
            RotateAroundAxis("Hips", root.forward, hipRoll);
            RotateAroundAxis("Hips", root.up, hipYaw);
            ApplyDisplaySideLeg(root, "L", lPitch, lAbduct, lYaw, lKnee, lFootPitch, hipPitch);
            ApplyDisplaySideLeg(root, "R", rPitch, rAbduct, rYaw, rKnee, rFootPitch, hipPitch);
        }

        // Pose override, applied at the end of LateUpdate. Each pose resets its bones to rest,
        // writes its rotations, then blends from the pre-pose snapshot by the pose's
        // rise/fade presence. The display model also gets a leg stance and a hips offset.
        private void UpdateAndApplyPoseOverride(float dt) {
            // Checked before time advances, so pose time doesn't pass while no pose is set.
            if (_activePose == BondrewdPose.None || _poseDuration <= 0f) {
                return;
            }

            _poseElapsed += dt;
            // On the expiry frame no pose is applied at all, leaving the pose underneath.
            if (_poseElapsed >= _poseDuration) {
                _activePose = BondrewdPose.None;
                return;
            }

            // Normalized pose time, 0..1, which every rise, fade and settle curve below reads.
            float t = Mathf.Clamp01(_poseElapsed / _poseDuration);
            Transform root = transform.parent != null ? transform.parent : transform;
            // Aim pitch in degrees from the body's aim direction, clamped.
            float aimPitch = 0f;
            if (_body != null && _body.inputBank != null) {
                // Aim y is clamped to ±0.85 before the arcsine, so at most about ±58°, then
                // clamped again to ±45°. The sign is flipped so aiming upward gives a negative
                // pitch; for example y = 0.5 gives -30°. Without a body or input bank the pitch
                // stays 0.
                float pitch = -Mathf.Asin(Mathf.Clamp(_body.inputBank.aimDirection.y, -0.85f, 0.85f));
                aimPitch = Mathf.Clamp(pitch * 57.2957795f, -45f, 45f);
            }

            // Display models pose the full body; gameplay models only the upper body.
            string[] poseBones = _isDisplay ? DisplayFullPoseBones : UpperPoseBones;
            // The hips position pinned to the source pelvis, the same one LateUpdate set before
            // the display edits; zero when either hips bone is missing.
            Vector3 rigHips = _sourceHips != null && _targetHips != null ? _sourceHips.position + _hipsPosOffset : Vector3.zero;
            Vector3 positionBeforePose = _targetHips != null ? _targetHips.position : Vector3.zero;
            Vector3 poseRootOffset = Vector3.zero;
            // Taken before the reset, so presence 0 returns exactly the pose built so far this
            // frame.
            Dictionary<string, Quaternion> prePoseLocals = SnapshotLocals(poseBones);
            float presence;
            // Each pose writes from rest, so its rotations don't stack across frames.
            foreach (string bone in poseBones) {
                ResetBoneLocal(bone);
            }
            if (_activePose == BondrewdPose.Gangway) {
                // Fades in over the first 20% of the pose and out over the last 32%; presence is
                // the smaller of the two. With the intro's 1.6 s, full strength is reached at 0.32
                // s.
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.2f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.68f) / 0.32f));
                presence = Mathf.Min(rise, fade);
                // A single dip of up to 4.5° between t 0.16 and 0.44, deepest at 0.30.
                float bow = Mathf.Sin(Mathf.Clamp01((t - 0.16f) / 0.28f) * Mathf.PI) * -4.5f;

                if (_isDisplay) {
                    poseRootOffset = root.forward * 0.045f + root.right * -0.020f;
                    ApplyDisplayLegStance(root, -16f, 2f, -3f, 13f, 7f, 12f, 10f, 4f, -18f, 6f, 8f, 22f, 0f);
                }

                RotateAroundAxis("Spine", root.right, aimPitch * 0.2f - 2.0f);
                RotateAroundAxis("Chest", root.up, -10f);
                RotateAroundAxis("Chest", root.right, aimPitch * 0.3f - 3.0f + bow);
                RotateAroundAxis("Neck", root.up, 4f);
                RotateAroundAxis("Head", root.up, 6.0f);
                RotateAroundAxis("Head", root.right, aimPitch * 0.45f + 4.0f + bow * 0.6f);
                RotateAroundAxis("Shoulder.R", root.forward, 10f);
                AimBone("UpperArm.R", "LowerArm.R",
                    root.TransformDirection(new Vector3(0.56f, 0.05f, 0.82f)));
                AimBone("LowerArm.R", "Hand.R",
                    root.TransformDirection(new Vector3(-0.74f, 0.56f, -0.36f)),
                    root.TransformDirection(new Vector3(0.88f, 0.15f, 0.40f)));
                // Aims the hand toward the middle fingertip end bone; skipped when the rig lacks
                // that bone.
                AimBone("Hand.R", "MiddleTip.R_end", root.TransformDirection(new Vector3(-0.36f, 0.88f, -0.22f)), root.TransformDirection(new Vector3(0.92f, 0.08f, 0.35f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.26f, -0.94f, -0.08f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(-0.1f, -0.9f, 0.32f)), root.TransformDirection(new Vector3(-0.92f, 0.08f, -0.22f)));
            } else if (_activePose == BondrewdPose.Sparagmos) {
                // A chained restart stays at full presence instead of rising again.
                presence = _poseChained ? 1f : Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.12f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.62f) / 0.38f));
                presence = Mathf.Min(presence, fade);
                // The stab impulse starts after the 12% rise, or at once when chained, and decays
                // quickly: 0.05 s later it is about 0.33.
                float sinceStab = _poseElapsed - (_poseChained ? 0f : 0.12f * _poseDuration);
                float stab = sinceStab >= 0f ? Mathf.Exp(-sinceStab * 22f) : 0f;
                // Odd variants, such as odd values from NextVariant, use the alternate arm line.
                bool altArmLine = (_poseVariant & 1) == 1;

                if (_isDisplay) {
                    poseRootOffset = root.forward * 0.04f + root.right * -0.020f;
                    ApplyDisplayLegStance(root, -12f, 2f, -2f, 13f, 7f, 12f, 16f, 4f, -17f, 6f, 8f, 25f, 0f);
                }

                RotateAroundAxis("Spine", root.up, -6f);
                RotateAroundAxis("Spine", root.right, aimPitch * 0.15f);
                RotateAroundAxis("Chest", root.up, -14f);
                RotateAroundAxis("Chest", root.right, aimPitch * 0.30f - 5.0f * stab);
                RotateAroundAxis("Head", root.up, 16f);
                RotateAroundAxis("Head", root.right, aimPitch * 0.45f + 2.0f * stab);

                // These rotations act in root-local space, before TransformDirection turns the
                // results into world directions. The arm line tilts with 85% of the aim pitch and
                // the hand with 50%.
                Quaternion snap = Quaternion.AngleAxis(aimPitch * 0.85f, Vector3.right);
                Quaternion settle = Quaternion.AngleAxis(aimPitch * 0.5f, Vector3.right);
                Vector3 dir = snap * new Vector3(altArmLine ? 0.13f : 0.09f, 0.04f * stab, 0.99f);
                Vector3 hand = settle * (altArmLine ? new Vector3(-0.16f, 0.90f, -0.40f) : new Vector3(-0.22f, 0.86f, -0.46f));
                Vector3 palm = new Vector3(0.88f, 0.12f, 0.45f);

                RotateAroundAxis("Shoulder.R", root.forward, 8f + 3f * stab);
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(dir));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(hand), root.TransformDirection(palm));
                AimBone("Hand.R", "MiddleTip.R_end", root.TransformDirection(hand), root.TransformDirection(new Vector3(0.92f, 0.08f, 0.38f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.28f, -0.93f, -0.12f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(-0.14f, -0.86f, 0.30f)), root.TransformDirection(new Vector3(-0.92f, 0.08f, -0.22f)));
            } else if (_activePose == BondrewdPose.Shaker) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.16f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.55f) / 0.45f));
                presence = Mathf.Min(rise, fade);
                // A single dip of up to 5°, centered in the middle of the pose.
                float bob = Mathf.Sin(t * Mathf.PI) * -5f;

                if (_isDisplay) {
                    poseRootOffset = root.forward * 0.04f + root.right * -0.025f;
                    ApplyDisplayLegStance(root, -14f, 2f, -2f, 12f, 7f, 12f, 16f, 4f, -18f, 6f, 8f, 26f, 0f);
                }
                RotateAroundAxis("Chest", root.up, -8f);
                RotateAroundAxis("Chest", root.right, aimPitch * 0.35f + bob);
                RotateAroundAxis("Head", root.up, 8f);
                RotateAroundAxis("Head", root.right, aimPitch * 0.4f);

                // The arm follows the aim. Example: aimPitch 45 subtracts about 0.495 from the y
                // component.
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.24f, -0.05f - Mathf.Sin(aimPitch * Mathf.Deg2Rad) * 0.7f, 0.96f)));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(0.05f, 0.08f - Mathf.Sin(aimPitch * Mathf.Deg2Rad) * 0.7f, 0.99f)), root.TransformDirection(new Vector3(0.85f, 0.35f, 0f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.26f, -0.94f, -0.05f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(-0.1f, -0.88f, 0.32f)));
            } else if (_activePose == BondrewdPose.ThirdWorks) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.16f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.58f) / 0.42f));
                presence = Mathf.Min(rise, fade);
                // Settles from t 0.05 to 0.5; legs, chest and arms move between their start and
                // end values on this curve.
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.05f) / 0.45f));

                if (_isDisplay) {
                    poseRootOffset = root.forward * Mathf.Lerp(0.02f, 0.09f, settle);
                    ApplyDisplayLegStance(root,
                        Mathf.Lerp(10f, -12f, settle), Mathf.Lerp(-3f, 6f, settle), 0f,
                        Mathf.Lerp(-8f, -24f, settle), 9f, 12f, Mathf.Lerp(14f, 38f, settle), 0f,
                        Mathf.Lerp(8f, 18f, settle), 9f, 12f, Mathf.Lerp(16f, 16f, settle), 6f);
                }
                RotateAroundAxis("Chest", root.right, Mathf.Lerp(-8f, 16f, settle));

                // The arms start spread upward and end reaching forward with their x signs
                // swapped, so each hand ends on the opposite side.
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(Vector3.Slerp(new Vector3(0.75f, 0.35f, 0.45f), new Vector3(-0.22f, -0.25f, 0.94f), settle)));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(Vector3.Slerp(new Vector3(0.55f, 0.35f, 0.75f), new Vector3(-0.48f, -0.2f, 0.85f), settle)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(Vector3.Slerp(new Vector3(-0.75f, 0.35f, 0.45f), new Vector3(0.22f, -0.25f, 0.94f), settle)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(Vector3.Slerp(new Vector3(-0.55f, 0.35f, 0.75f), new Vector3(0.48f, -0.2f, 0.85f), settle)));
            } else if (_activePose == BondrewdPose.FarCaress) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.16f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.65f) / 0.35f));
                presence = Mathf.Min(rise, fade);

                if (_isDisplay) {
                    poseRootOffset = -root.forward * 0.055f + root.right * 0.030f;
                    ApplyDisplayLegStance(root, 12f, -4f, 2f, -22f, 9f, 10f, 32f, 0f, 16f, 9f, 14f, 16f, 0f);
                }
                RotateAroundAxis("Chest", root.right, 10f + aimPitch * 0.40f);
                // Same lift for both arms; aiming up (negative pitch) raises them.
                float aimLift = -Mathf.Sin(aimPitch * Mathf.Deg2Rad) * 0.75f;
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.18f, 0.05f + aimLift, 0.98f)));
                // The twist hint points up for both forearms.
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(0.05f, 0.05f + aimLift, 0.99f)), root.TransformDirection(new Vector3(0f, 0.95f, 0f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.18f, -0.05f + aimLift, 0.97f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(-0.08f, -0.02f + aimLift, 0.99f)), root.TransformDirection(new Vector3(0f, 0.95f, 0f)));
            } else if (_activePose == BondrewdPose.Blessing) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.20f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.65f) / 0.35f));
                presence = Mathf.Min(rise, fade);
                // Settles from t 0.12 to 0.47, taking the display stance from deeper knee bends
                // (28° and 24°) to shallower ones (8° and 10°).
                float settle = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.12f) / 0.35f));

                if (_isDisplay) {
                    poseRootOffset = root.forward * Mathf.Lerp(0.02f, -0.01f, settle);
                    ApplyDisplayLegStance(root, -8f, Mathf.Lerp(3f, -4f, settle), -2f,
                        Mathf.Lerp(-16f, -6f, settle), 10.5f, 14f, Mathf.Lerp(28f, 8f, settle), 0f,
                        Mathf.Lerp(-10f, 8f, settle), 10.5f, 14f, Mathf.Lerp(24f, 10f, settle), 4f * settle);
                }
                RotateAroundAxis("Chest", root.right, -10f);
                RotateAroundAxis("Head", root.right, -8f);
                // Both arms raised outward, mirrored left and right.
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.82f, 0.45f, 0.34f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(-0.78f, 0.52f, 0.35f)), root.TransformDirection(new Vector3(0f, -0.85f, -0.45f)));
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.82f, 0.45f, 0.34f)));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(0.78f, 0.52f, 0.35f)), root.TransformDirection(new Vector3(0f, -0.85f, -0.45f)));
            } else if (_activePose == BondrewdPose.WhistleInspect) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.24f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.68f) / 0.32f));
                presence = Mathf.Min(rise, fade);
                // One full sine cycle between t 0.2 and 0.8; on the display model it drives only
                // the left foot pitch, by ±4.5°.
                float reach = Mathf.Sin(Mathf.Clamp01((t - 0.20f) / 0.6f) * Mathf.PI * 2f);

                if (_isDisplay) {
                    poseRootOffset = root.right * 0.055f;
                    ApplyDisplayLegStance(root, 9f, 0f, 4f, -20f, 9f, 14f, 28f, 11f + reach * 4.5f,
                                          4f, 4.5f, 6f, 8f, 0f);
                }
                RotateAroundAxis("Chest", root.up, -8f);
                RotateAroundAxis("Neck", root.right, 10f);
                RotateAroundAxis("Head", root.right, 14f);
                RotateAroundAxis("Head", root.up, -6f);
                RotateAroundAxis("Whistle.001", root.right, -14f);
                // Left hand reaches across toward the whistle; right arm hangs relaxed.
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.18f, -0.48f, 0.85f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(0.76f, 0.52f, 0.35f)), root.TransformDirection(new Vector3(0f, 0.25f, -0.95f)));
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.3f, -0.92f, 0.1f)));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(0.1f, -0.86f, 0.36f)));
            } else if (_activePose == BondrewdPose.ArtifactStudy) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.22f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.72f) / 0.28f));
                presence = Mathf.Min(rise, fade);

                if (_isDisplay) {
                    poseRootOffset = root.right * -0.05f + root.forward * 0.03f;
                    ApplyDisplayLegStance(root, -14f, 2f, -3.5f, -8f, 5f, 6f, 16f, 0f, -22f, 9f, 14f, 24f, 7f);
                }
                RotateAroundAxis("Chest", root.up, -12f);
                RotateAroundAxis("Head", root.up, 8f);
                RotateAroundAxis("Head", root.right, 12f);
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.28f, -0.58f, 0.76f)));
                // The twist hint points straight down for both the forearm and the hand.
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(-0.08f, 0.14f, 0.98f)), root.TransformDirection(new Vector3(0f, -1f, 0f)));
                AimBone("Hand.R", "MiddleTip.R_end", root.TransformDirection(new Vector3(-0.05f, 0.08f, 0.99f)), root.TransformDirection(new Vector3(0f, -1f, 0f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.28f, -0.92f, -0.18f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(0.22f, -0.78f, -0.48f)));
            } else if (_activePose == BondrewdPose.CoatSweep) {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.22f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.68f) / 0.32f));
                presence = Mathf.Min(rise, fade);
                // Peaks at 1 mid-pose and returns to 0 at both ends, scaling the hip yaw, head
                // turn and coat flare.
                float sweep = Mathf.Sin(t * Mathf.PI);

                if (_isDisplay) {
                    poseRootOffset = -root.forward * (0.045f * sweep) + root.right * (-0.04f * sweep);
                    ApplyDisplayLegStance(root, 24f * sweep, 2f, 3.5f * sweep, -20f, 8.5f, 14f, 28f, 0f, 20f, 10f, 18f, 18f, 6f);
                }
                RotateAroundAxis("Spine", root.up, 16f);
                RotateAroundAxis("Chest", root.up, 14f);
                // The head turns between -28° and -46° as the sweep peaks.
                RotateAroundAxis("Head", root.up, -28f - 18f * sweep);
                RotateAroundAxis("CoatBack.L", root.forward, -16f * sweep);
                RotateAroundAxis("CoatBack.R", root.forward, 18f * sweep);
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.84f, -0.35f, -0.32f)));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(0.75f, -0.32f, -0.52f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.34f, -0.75f, 0.56f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(0.45f, -0.52f, 0.68f)));
            } else {
                float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / 0.22f));
                float fade = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - 0.68f) / 0.32f));
                presence = Mathf.Min(rise, fade);
                // Flinch peaks at 6 mid-pose and deepens both knees by that much.
                float flinch = Mathf.Sin(t * Mathf.PI) * 6f;

                if (_isDisplay) {
                    poseRootOffset = -root.forward * 0.03f;
                    ApplyDisplayLegStance(root, -6f, 4f, 0f, -24f - flinch * 0.5f, 11f, 15f, 42f + flinch, 0f, -22f - flinch * 0.5f, 11f, 15f, 40f + flinch, 0f);
                }
                RotateAroundAxis("Chest", root.right, 8f);
                RotateAroundAxis("Head", root.right, -6f);
                // Mirrored raise of both arms.
                AimBone("UpperArm.R", "LowerArm.R", root.TransformDirection(new Vector3(0.44f, -0.24f, 0.86f)));
                AimBone("LowerArm.R", "Hand.R", root.TransformDirection(new Vector3(-0.26f, 0.36f, 0.89f)), root.TransformDirection(new Vector3(0.85f, 0.45f, 0f)));
                AimBone("UpperArm.L", "LowerArm.L", root.TransformDirection(new Vector3(-0.44f, -0.24f, 0.86f)));
                AimBone("LowerArm.L", "Hand.L", root.TransformDirection(new Vector3(0.26f, 0.36f, 0.89f)), root.TransformDirection(new Vector3(-0.85f, 0.45f, 0f)));
            }

            // Applies the pose only to poseBones: presence 1 keeps the pose and 0 returns to the
            // snapshot.
            BlendFromSnapshots(prePoseLocals, presence);

            if (_isDisplay && _targetHips != null) {
                // Display hips ease from their pre-pose position toward the pinned position plus
                // the pose's offset, by the same presence. PinDisplayFeetToFloor corrects the
                // height afterward.
                _targetHips.position = Vector3.Lerp(positionBeforePose, rigHips + poseRootOffset, presence);
            }
        }

        // Rotates a bone about an axis given in world space.
        private void RotateAroundAxis(string boneName, Vector3 worldAxis, float angle) {
            // Angle in degrees. Pre-multiplying the world rotation makes calls on the same bone
            // compose in call order, and missing bones are ignored.
            if (_targetByName.TryGetValue(boneName, out Transform bone)) {
                bone.rotation = Quaternion.AngleAxis(angle, worldAxis) * bone.rotation;
            }
        }

    }
}
