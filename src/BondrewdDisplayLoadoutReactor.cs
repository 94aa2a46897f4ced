/*
 * Drives the survivor-select mannequin's reactions to loadout changes, on top of a set of
 * always-running effects. Every 0.2 seconds it copies the owning network user's loadout and
 * compares the skin and each skill slot's variant with the previous poll. Each change triggers a
 * pose, a visual burst and, for the local player, sometimes a voice line. Every frame it also
 * draws pedestal rings and pose-specific props. It fades in and out an umbra silhouette or a pink
 * glow light, depending on which special variant was last polled. Those objects are built lazily,
 * destroyed once faded, and any meshes and materials they own are freed in DestroyUmbra and
 * OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using RoR2;
using RoR2.SurvivorMannequins;
using BondrewdMod.States;

namespace BondrewdMod
{
    /// <summary>
    /// Needs a BondrewdBoneSync on the same object and a SurvivorMannequinSlotController on it or a
    /// parent; without either, Start disables the component so neither polling nor animation runs.
    /// </summary>
    public sealed class BondrewdDisplayLoadoutReactor : MonoBehaviour
    {
        /// <summary>
        /// Indexes into _slotIndices and _lastVariants, and its five values match the loop bound of
        /// 5 in Update; Misc has no SkillLocator field, so Start finds it by skill name instead.
        /// </summary>
        private enum Slot
        {
            Primary = 0,
            Secondary = 1,
            Utility = 2,
            Special = 3,
            Misc = 4,
        }

        /// <summary>
        /// Seconds between loadout copies, so a reaction can trail the change by up to this long
        /// while persistent animation still runs every frame.
        /// </summary>
        private const float PollInterval = 0.2f;

        /// <summary>
        /// GetSkinColor chooses among Gold, Violet and Crimson; Abyss and PrushkaPink are fixed
        /// tints used by particular reactions.
        /// </summary>
        private static readonly Color Gold = new Color(1f, 0.88f, 0.32f, 0.95f);
        private static readonly Color Violet = new Color(0.65f, 0.25f, 1f, 0.92f);
        private static readonly Color Abyss = new Color(0.06f, 0.03f, 0.12f, 0.98f);
        private static readonly Color Crimson = new Color(1f, 0.22f, 0.32f, 0.95f);
        private static readonly Color PrushkaPink = new Color(1f, 0.62f, 0.78f, 1f);

        private BondrewdBoneSync _sync;
        private SurvivorMannequinSlotController _slot;
        private Loadout _loadout;
        /// <summary>
        /// Stays None until Start resolves it, and Update skips polling while it is None.
        /// </summary>
        private BodyIndex _bodyIndex = BodyIndex.None;
        /// <summary>
        /// Position of each Slot's GenericSkill within the body prefab's GenericSkill array, passed
        /// as the slot index to GetSkillVariant; -1 means the skill was not found and that slot is
        /// skipped.
        /// </summary>
        private readonly int[] _slotIndices = { -1, -1, -1, -1, -1 };
        /// <summary>
        /// Variant seen for each Slot on the last poll; slots that are never resolved keep the
        /// default 0.
        /// </summary>
        private readonly uint[] _lastVariants = new uint[5];
        /// <summary>
        /// Holds uint.MaxValue only until the first poll overwrites it with the real skin.
        /// </summary>
        private uint _lastSkin = uint.MaxValue;
        /// <summary>
        /// False until one full poll has captured the baselines; while false, Update records values
        /// without reacting.
        /// </summary>
        private bool _initialized;
        private float _pollTimer;

        // umbra monkhood silhouette (the special's dual spirit made visible)
        private GameObject _umbraSilhouette;
        private Light _umbraVisorLight;
        /// <summary>
        /// Rise progress of the silhouette from 0 (sunk) to 1 (in place), moved toward its target
        /// at 1.6 per second.
        /// </summary>
        private float _umbraBlend;
        /// <summary>
        /// Set by Update from the special slot's variant; AnimatePersistent builds, raises, sinks
        /// and destroys the silhouette from this flag alone.
        /// </summary>
        private bool _umbraWanted;
        /// <summary>
        /// One scratch block reused for every umbra renderer each frame, so no block is allocated
        /// per frame.
        /// </summary>
        private MaterialPropertyBlock _umbraMpb;
        /// <summary>
        /// Point light created when special variant 1 is shown, and destroyed once its intensity
        /// has faded to zero after that variant is no longer shown.
        /// </summary>
        private Light _prushkaGlow;
        private bool _prushkaWanted;
        private float _prushkaMoteTimer;
        private float _pedestalMoteTimer;
        /// <summary>
        /// Pedestal rings created on first use by UpdatePedestalSigil, with their points rewritten
        /// every frame.
        /// </summary>
        private LineRenderer _sigilOuter;
        private LineRenderer _sigilInner;
        private LineRenderer _palmRuneOuter;
        private LineRenderer _palmRuneInner;
        private Light _palmLight;
        /// <summary>
        /// Counts down to the next tendril between the hands while the channel pose is active.
        /// </summary>
        private float _channelArcTimer;
        /// <summary>
        /// Model root position recorded when the silhouette was built; the per-frame offset is
        /// added to this, not to the root's current position.
        /// </summary>
        private Vector3 _umbraBasePos;

        /// <summary>
        /// Resolves components, the body index and skill slot positions once; disabling the
        /// component on a missing dependency stops Update and everything it drives.
        /// </summary>
        private void Start()
        {
            _sync = GetComponent<BondrewdBoneSync>();
            _slot = GetComponentInParent<SurvivorMannequinSlotController>();
            GameObject body = BondrewdSurvivor.BodyPrefab;
            if (_sync == null || _slot == null || body == null)
            {
                enabled = false;
                return;
            }
            _bodyIndex = BodyCatalog.FindBodyIndex(body);
            // Positions in this array serve as the skill slot indices that GetSkillVariant reads.
            GenericSkill[] skills = body.GetComponents<GenericSkill>();
            SkillLocator locator = body.GetComponent<SkillLocator>();
            if (locator != null)
            {
                // Array.IndexOf gives -1 when a locator field is null or not in the array, which
                // leaves that slot skipped.
                _slotIndices[(int)Slot.Primary] = Array.IndexOf(skills, locator.primary);
                _slotIndices[(int)Slot.Secondary] = Array.IndexOf(skills, locator.secondary);
                _slotIndices[(int)Slot.Utility] = Array.IndexOf(skills, locator.utility);
                _slotIndices[(int)Slot.Special] = Array.IndexOf(skills, locator.special);
            }
            // If several skills share the misc name, the last one in the array is kept.
            for (int i = 0; i < skills.Length; i++)
            {
                if (skills[i].skillName == "BondrewdMisc")
                {
                    _slotIndices[(int)Slot.Misc] = i;
                }
            }
            // Scratch loadout that each poll copies the network loadout into, reused across polls.
            _loadout = new Loadout();
            _umbraMpb = new MaterialPropertyBlock();
        }

        /// <summary>
        /// Runs persistent animation every frame, then polls at most once per PollInterval and
        /// reacts to any skin or slot variant that differs from the previous poll.
        /// </summary>
        private void Update()
        {
            AnimatePersistent(Time.deltaTime);
            // The timer starts at 0, so the very first frame polls immediately.
            _pollTimer -= Time.deltaTime;
            if (_pollTimer > 0f)
            {
                return;
            }
            _pollTimer = PollInterval;
            // Returns early and retries next interval until the mannequin has a network user with
            // a network loadout.
            NetworkUser user = _slot != null ? _slot.networkUser : null;
            if (user == null || user.networkLoadout == null || _loadout == null || _bodyIndex == BodyIndex.None)
            {
                return;
            }
            user.networkLoadout.CopyLoadout(_loadout);
            Loadout.BodyLoadoutManager manager = _loadout.bodyLoadoutManager;
            uint skin = manager.GetSkinIndex(_bodyIndex);
            // On the first poll only the baselines are stored, so a mannequin that appears with a
            // non-default loadout does not replay every reaction.
            if (!_initialized)
            {
                _lastSkin = skin;
            }
            else if (skin != _lastSkin)
            {
                _lastSkin = skin;
                ReactSkin(skin, user.isLocalPlayer);
            }
            // Slots that are not resolved are skipped here, so they can never react.
            for (int i = 0; i < 5; i++)
            {
                int slotIndex = _slotIndices[i];
                if (slotIndex < 0)
                {
                    continue;
                }
                uint variant = manager.GetSkillVariant(_bodyIndex, slotIndex);
                if (!_initialized)
                {
                    _lastVariants[i] = variant;
                    continue;
                }
                if (variant != _lastVariants[i])
                {
                    _lastVariants[i] = variant;
                    React((Slot)i, variant, user.isLocalPlayer);
                }
            }
            // Reads the stored variant: variant 0 asks for the umbra silhouette, 1 for the pink
            // glow, and any other value or an unresolved special slot for neither.
            uint specialVariant = _lastVariants[(int)Slot.Special];
            _umbraWanted = _slotIndices[(int)Slot.Special] >= 0 && specialVariant == 0u;
            _prushkaWanted = _slotIndices[(int)Slot.Special] >= 0 && specialVariant == 1u;
            _initialized = true;
        }

        // crimson for the crimson skin, gold for the blessed, violet otherwise
        private Color GetSkinColor()
        {
            if (_sync == null)
            {
                return Violet;
            }
            if (_sync.IsCrimsonSkin)
            {
                return Crimson;
            }
            return _sync.IsBlessedSkin ? Gold : Violet;
        }

        /// <summary>
        /// Plays the same blessing pose, horn flare, visor flash and low arc for every skin change,
        /// tinted by the new skin index rather than by GetSkinColor.
        /// </summary>
        private void ReactSkin(uint skinIndex, bool isLocalPlayer)
        {
            if (_sync == null)
            {
                return;
            }
            // Falls back to this component's own transform when the sync has no model root.
            Transform model = _sync.ModelRoot != null ? _sync.ModelRoot : transform;
            // 1 = Crimson, 2 = Blessed, 0 = Base.
            Color skinCol = skinIndex == 1u
                ? Crimson
                : (skinIndex == 2u ? Gold : Violet);
            // hold the blessing long enough to read
            _sync.SetPose(BondrewdPose.Blessing, 1.35f, 0);
            _sync.FlareHorns(1.5f);
            _sync.FlashVisor();
            BondrewdVfx.SpawnVisorFlash(_sync.ChestTransform, skinCol, 4.5f, 0.45f);
            // a punctuation arc low on the model
            BondrewdVfx.SpawnSlashArcVfx(model.position + model.up * 0.45f, model.up, model.forward, 2.2f, skinCol);
            // The silhouette's baked meshes were captured from the previous skin's renderers;
            // AnimatePersistent rebuilds it on its next frame if the special still asks for it.
            if (_umbraSilhouette != null)
            {
                // a new self needs a new facing
                DestroyUmbra();
                _umbraBlend = 0.25f;
            }
            // Only the local player's mannequin speaks, so loadout changes on other players'
            // mannequins stay silent.
            if (isLocalPlayer)
            {
                // One of the listed clips is chosen at random.
                BondrewdAudio.PlayRandomVoice(gameObject,
                                              0.75f,
                                              2.0f,
                                              false,
                                              "simply-spectacular.mp3",
                                              "you-are-truly-worthy-of-receiving-the-blessing.mp3");
            }
        }

        /// <summary>
        /// For each slot, variant 0 and every other variant get distinct treatments, so variants
        /// above 1 share the variant-1 reaction.
        /// </summary>
        private void React(Slot slot, uint variant, bool isLocalPlayer)
        {
            if (_sync == null)
            {
                return;
            }
            Transform model = _sync.ModelRoot != null ? _sync.ModelRoot : transform;
            Vector3 fwd = model.forward;
            Vector3 up = model.up;
            Vector3 right = model.right;
            Transform head = _sync.HeadTransform;
            Transform armR = _sync.RightHandTransform;
            // Head and hand positions are sampled once here, before the new pose plays; the
            // fallbacks approximate their height above the model root.
            Vector3 headNow = head != null ? head.position : model.position + up * 2.0f;
            Vector3 handNow = armR != null
                ? armR.position
                : model.position + up * 1.4f + right * 0.3f;
            Color skinCol = GetSkinColor();
            switch (slot)
            {
                case Slot.Primary:
                    if (variant == 0u)
                    {
                        // Sparagmos pose + halo beam line
                        _sync.SetPose(BondrewdPose.Sparagmos, 0.7f, _sync.NextVariant());
                        StartCoroutine(SparagmosBeam(fwd));
                    }
                    else
                    {
                        _sync.SetPose(BondrewdPose.Shaker, 0.6f, 0);
                        // Three strands fan out at -6, 0 and +6 degrees about the model's up axis,
                        // each 6 units long from the hand.
                        for (int i = -1; i <= 1; i++)
                        {
                            float ang = i * 6f;
                            Vector3 d = Quaternion.AngleAxis(ang, up) * fwd;
                            BondrewdVfx.SpawnTendrilStrand(handNow, handNow + d * 6f,
                                                           Crimson, Crimson, 0.035f, 0.3f, 0f, 0f);
                        }
                    }
                    break;
                case Slot.Secondary:
                    if (variant == 0u)
                    {
                        _sync.SetPose(BondrewdPose.Gangway, 1.3f, 0);
                        // The coroutine receives the head position and axes as they are now, so
                        // its delayed rays start from where the head was when the change happened.
                        StartCoroutine(GangwayRays(headNow, fwd, up, isLocalPlayer));
                    }
                    else
                    {
                        _sync.SetPose(BondrewdPose.ThirdWorks, 0.7f, _sync.NextVariant());
                        BondrewdVfx.SpawnSlashArcVfx(model.position + up * 1.3f + fwd * 0.6f, fwd, up, 2.6f, skinCol);
                    }
                    break;
                case Slot.Utility:
                    if (variant == 0u)
                    {
                        _sync.SetPose(BondrewdPose.FarCaress, 0.7f, 0);
                        // Forward nudged 0.35 to each side and then normalized, which puts each
                        // strand about 19 degrees off forward (atan 0.35).
                        Vector3 tiltRight = (fwd + right * 0.35f).normalized;
                        Vector3 tiltLeft = (fwd - right * 0.35f).normalized;
                        BondrewdVfx.SpawnTendrilStrand(handNow, handNow + tiltRight * 6f,
                                                       Abyss, skinCol, 0.2f, 0.5f, 0.35f, 0f);
                        BondrewdVfx.SpawnTendrilStrand(handNow, handNow + tiltLeft * 6f,
                                                       Abyss, new Color(0.45f, 0.85f, 1f, 0.85f),
                                                       0.12f, 0.5f, 0.38f, 2.2f);
                    }
                    else
                    {
                        _sync.SetPose(BondrewdPose.Blessing, 0.7f, 0);
                        BondrewdVfx.SpawnVisorFlash(_sync.ChestTransform, new Color(0.9f, 0.92f, 1f), 3.4f, 0.35f);
                    }
                    break;
                case Slot.Special:
                    // Variant 0 is also what raises the umbra silhouette and variant 1 the pink
                    // glow, both through the flags Update sets; this burst only marks the moment
                    // of change.
                    if (variant == 0u)
                    {
                        _sync.SetPose(BondrewdPose.Blessing, 1.0f, 0);
                        _sync.FlashVisor();
                        BondrewdVfx.SpawnVisorFlash(head, skinCol, 4.0f, 0.35f);
                    }
                    else
                    {
                        _sync.SetPose(BondrewdPose.Blessing, 1.0f, 0);
                        _sync.FlareHorns(1.4f);
                        _sync.FlashVisor();
                        BondrewdVfx.SpawnVisorFlash(_sync.ChestTransform, PrushkaPink, 4.0f, 0.45f);
                    }
                    break;
                case Slot.Misc:
                    if (variant == 0u)
                    {
                        // closer inspection of the umbra form
                        _sync.FlashVisor();
                        BondrewdVfx.SpawnVisorFlash(head, skinCol, 3.0f, 0.3f);
                        // Only moves the blend of an existing silhouette, which then keeps moving
                        // toward 1 or 0 from there at the usual rate.
                        if (_umbraSilhouette != null)
                        {
                            _umbraBlend = 0.55f;
                        }
                    }
                    else
                    {
                        _sync.SetPose(BondrewdPose.Blessing, 0.85f, 0);
                        _sync.FlareHorns(1.2f);
                        BondrewdVfx.SpawnVisorFlash(_sync.ChestTransform, Gold, 3.2f, 0.35f);
                    }
                    break;
            }
        }

        /// <summary>
        /// Waits 0.09 seconds so the pose has begun, then reads the elbow position, falling back to
        /// a point near right shoulder height, and draws a 7.5-unit beam along the captured forward
        /// axis.
        /// </summary>
        private IEnumerator SparagmosBeam(Vector3 fwd)
        {
            yield return new WaitForSeconds(0.09f);
            // The sync can be destroyed during the wait, so it is checked again before any
            // transform is read.
            if (_sync == null)
            {
                yield break;
            }
            Transform elbow = _sync.RightElbowTransform;
            Transform model = _sync.ModelRoot != null ? _sync.ModelRoot : transform;
            Vector3 start = elbow != null
                ? elbow.position
                : model.position + model.up * 1.5f + model.right * 0.3f + fwd * 0.3f;
            Vector3 end = start + fwd * 7.5f;
            BondrewdVfx.SpawnLightFlash(start, BondrewdVfx.SparagmosHalo, 4.2f, 4.5f, 0.3f);
            // A wide halo strand and a thin white core strand share the same line, and threads
            // unravel at its far end.
            BondrewdVfx.SpawnTendrilStrand(start, end, BondrewdVfx.SparagmosHalo, BondrewdVfx.SparagmosDeep,
                                           0.18f, 0.38f, 0f, 0f);
            BondrewdVfx.SpawnTendrilStrand(start, end, Color.white, BondrewdVfx.SparagmosCore,
                                           0.06f, 0.32f, 0f, 0f);
            BondrewdVfx.SpawnUnravelThreads(end, fwd, 3);
        }

        /// <summary>
        /// Fires 0.28 seconds after the gangway pose starts, fanning rays upward from the head
        /// position captured when the reaction began.
        /// </summary>
        private IEnumerator GangwayRays(Vector3 headPos, Vector3 fwd, Vector3 up, bool isLocalPlayer)
        {
            yield return new WaitForSeconds(0.28f);
            _sync?.FlashVisor();
            if (isLocalPlayer)
            {
                BondrewdAudio.PlayRandomVoice(gameObject,
                                              0.62f,
                                              2.2f,
                                              false,
                                              "voice_gangway.mp3");
            }
            // Colour is read after the wait, so a skin flag that changed in the meantime is
            // reflected.
            Color skinCol = GetSkinColor();
            int spokes = 10;
            for (int i = 0; i < spokes; i++)
            {
                // With 10 spokes the step is 72 / 9 = 8 degrees, giving angles from -36 through
                // -28 up to +36, with both ends included.
                float angle = -36f + i * (72f / (spokes - 1));
                // The base direction rises about 57 degrees above forward (atan 0.85 / 0.55)
                // before being swung about the up axis.
                Vector3 dir = (Quaternion.AngleAxis(angle, up) * (fwd * 0.55f + up * 0.85f)).normalized;
                Color core = new Color(1f, 1f, 1f, 0.60f);
                BondrewdVfx.SpawnTendrilStrand(headPos, headPos + dir * 8f,
                                               skinCol, core, 0.045f, 0.5f, 0.12f, i * 0.6f);
            }
        }

        // mannequin treatments: a persistent pedestal sigil glyph plus the umbra silhouette
        // and the prushka halo, the latter two driven by the displayed special.
        private void AnimatePersistent(float dt)
        {
            if (_sync == null)
            {
                return;
            }
            if (_sync.ModelRoot != null)
            {
                UpdatePedestalSigil(_sync.ModelRoot, GetSkinColor());
                UpdatePoseStageProps(_sync.ModelRoot, dt, GetSkinColor());
                // the circle breathing is not enough life on its own
                _pedestalMoteTimer -= dt;
                // Every 0.42 seconds a mote rises 0.75 units from a random point on a ring of
                // radius 0.55 to 1.05 around the root, 0.12 above it.
                if (_pedestalMoteTimer <= 0f)
                {
                    _pedestalMoteTimer = 0.42f;
                    Transform t = _sync.ModelRoot;
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float radius = UnityEngine.Random.Range(0.55f, 1.05f);
                    Vector3 start = t.position
                                    + t.right * (Mathf.Cos(angle) * radius)
                                    + t.forward * (Mathf.Sin(angle) * radius)
                                    + t.up * 0.12f;
                    Color moteColor = GetSkinColor();
                    BondrewdVfx.SpawnTendrilStrand(start, start + t.up * 0.75f,
                                                   moteColor, new Color(1f, 1f, 1f, 0.1f),
                                                   0.025f, 0.7f, 0.03f, angle);
                }
            }
            // Built lazily; a null result, when there is no model root, leaves it to be retried on
            // the next frame.
            if (_umbraWanted && _umbraSilhouette == null)
            {
                _umbraSilhouette = BuildUmbraSilhouette();
                _umbraBlend = 0f;
            }
            if (_umbraSilhouette != null)
            {
                // At 1.6 per second a full rise or sink takes 0.625 seconds, and SmoothStep eases
                // both ends of the motion.
                _umbraBlend = Mathf.MoveTowards(_umbraBlend, _umbraWanted ? 1f : 0f, dt * 1.6f);
                float easedBlend = Mathf.SmoothStep(0f, 1f, _umbraBlend);
                Transform model = _sync.ModelRoot;
                if (model != null)
                {
                    // rises into place behind the model and bobs gently
                    float bob = Mathf.Sin(Time.time * 1.9f) * 0.055f;
                    // Offset from the captured base: 0.95 to the model's left and 1.15 behind it.
                    // Height goes from -2.4 at easedBlend 0 to 0 at 1, plus a bob of ±0.055.
                    Vector3 lift = model.right * -0.95f
                                   + model.forward * -1.15f
                                   + model.up * (Mathf.Lerp(-2.4f, 0f, easedBlend) + bob);
                    _umbraSilhouette.transform.position = _umbraBasePos + lift;
                }
                if (_umbraMpb != null)
                {
                    // The pulse swings between 0.6 and 1.0.
                    float pulse = 0.8f + 0.20f * Mathf.Sin(Time.time * 2.2f);
                    Color umbraTint = _sync.IsCrimsonSkin
                        ? new Color(0.9f, 0.10f, 0.20f)
                        : (_sync.IsBlessedSkin ? new Color(0.95f, 0.72f, 0.22f) : new Color(0.45f, 0.18f, 0.95f));
                    // Emission ranges from 0.4 times the tint when sunk up to 0.4 + 0.95 × pulse
                    // when fully raised, for example 1.35 at a pulse of 1.
                    Color emit = umbraTint * (0.4f + 0.95f * easedBlend * pulse);
                    foreach (Renderer r in _umbraRenderers)
                    {
                        if (r == null)
                        {
                            continue;
                        }
                        // Reading the renderer's current block first keeps any properties already
                        // on it and overrides only the emission colour.
                        r.GetPropertyBlock(_umbraMpb);
                        _umbraMpb.SetColor("_EmColor", emit);
                        r.SetPropertyBlock(_umbraMpb);
                    }
                    if (_umbraVisorLight != null)
                    {
                        _umbraVisorLight.color = umbraTint;
                        _umbraVisorLight.intensity = 1.6f * easedBlend * pulse;
                    }
                }
                // Destruction waits until the sink has finished, so the silhouette visibly drops
                // before it disappears.
                if (!_umbraWanted && _umbraBlend <= 0f)
                {
                    DestroyUmbra();
                }
            }
            if (_prushkaWanted && _prushkaGlow == null)
            {
                // The glow object has no parent, so only the fade-out below or OnDestroy removes
                // it.
                GameObject go = new GameObject("BondrewdPrushkaGlow");
                _prushkaGlow = go.AddComponent<Light>();
                _prushkaGlow.type = LightType.Point;
                _prushkaGlow.color = PrushkaPink;
                _prushkaGlow.range = 2.8f;
                _prushkaGlow.intensity = 0f;
            }
            if (_prushkaGlow != null)
            {
                Transform chest = _sync.ChestTransform;
                Transform model = _sync.ModelRoot;
                if (chest != null && model != null)
                {
                    // Sits 0.35 behind and 0.26 to the right of the chest; if the chest or root is
                    // missing the light stays where it was but still fades.
                    _prushkaGlow.transform.position = chest.position
                                                      - model.forward * 0.35f
                                                      + model.right * 0.26f;
                    if (_prushkaWanted)
                    {
                        // a few rising motes so it reads as a living warmth, not a lamp
                        _prushkaMoteTimer -= dt;
                        if (_prushkaMoteTimer <= 0f)
                        {
                            // Every 0.25 seconds a mote starts within ±0.15 on the world X and Z
                            // axes and 0.08 below the light, rising 0.45 along the model's up axis
                            // while fading to transparent.
                            _prushkaMoteTimer = 0.25f;
                            Vector3 p = _prushkaGlow.transform.position
                                        + new Vector3(UnityEngine.Random.Range(-0.15f, 0.15f),
                                                      -0.08f,
                                                      UnityEngine.Random.Range(-0.15f, 0.15f));
                            BondrewdVfx.SpawnTendrilStrand(p, p + model.up * 0.45f,
                                                           PrushkaPink, new Color(1f, 0.9f, 0.95f, 0f),
                                                           0.03f, 0.55f, 0.02f, 0f);
                        }
                    }
                }
                // While wanted, the target oscillates between 1.95 and 2.85; at 4 per second, a
                // fade from about 2.4 to zero takes roughly 0.6 seconds.
                float wantIntensity = _prushkaWanted
                                      ? 2.4f + 0.45f * Mathf.Sin(Time.time * 2f)
                                      : 0f;
                _prushkaGlow.intensity = Mathf.MoveTowards(_prushkaGlow.intensity, wantIntensity, dt * 4f);
                if (!_prushkaWanted && _prushkaGlow.intensity <= 0f)
                {
                    UnityEngine.Object.Destroy(_prushkaGlow.gameObject);
                    _prushkaGlow = null;
                }
            }
        }

        /// <summary>
        /// Clones the body as static geometry, baking each skinned renderer's current pose into a
        /// new mesh under one root; it returns null without the sync or a model root.
        /// </summary>
        private GameObject BuildUmbraSilhouette()
        {
            if (_sync == null)
            {
                return null;
            }
            Transform src = _sync.ModelRoot;
            if (src == null)
            {
                return null;
            }
            GameObject rootGo = new GameObject("BondrewdUmbraSilhouette");
            // The base is recorded here so that AnimatePersistent offsets from where the model
            // stood at build time.
            _umbraBasePos = src.position;
            rootGo.transform.position = src.position;
            // Clears the renderer list so it holds only this build's renderers.
            _umbraRenderers.Clear();

            GameObject lightGo = new GameObject("UmbraVisorLight");
            lightGo.transform.SetParent(rootGo.transform, false);
            // The visor light sits 1.9 up and 0.22 forward of the root, roughly at head height;
            // its colour and intensity are then driven each frame by AnimatePersistent.
            lightGo.transform.position = src.position + src.up * 1.9f + src.forward * 0.22f;
            _umbraVisorLight = lightGo.AddComponent<Light>();
            _umbraVisorLight.type = LightType.Point;
            _umbraVisorLight.color = GetSkinColor();
            _umbraVisorLight.range = 2.6f;
            _umbraVisorLight.intensity = 0f;

            foreach (SkinnedMeshRenderer smr in _sync.BodyRenderers)
            {
                // Renderers without a shared material are skipped and contribute no part.
                if (smr == null || smr.sharedMaterial == null)
                {
                    continue;
                }
                Mesh baked = new Mesh();
                // BakeMesh snapshots the skinned pose at this moment, so the silhouette holds
                // whatever pose the model had when it was built.
                smr.BakeMesh(baked, true);

                GameObject part = new GameObject("UmbraPart_" + smr.name);
                part.transform.SetParent(rootGo.transform, false);
                part.transform.position = smr.transform.position;
                part.transform.rotation = smr.transform.rotation;
                // Each part is shrunk to 96% about its own pivot.
                part.transform.localScale = Vector3.one * 0.96f;
                MeshFilter mf = part.AddComponent<MeshFilter>();
                mf.sharedMesh = baked;
                // Created meshes and materials are not freed with their GameObjects, so they are
                // recorded for DestroyUmbra.
                _umbraOwnedAssets.Add(baked);

                MeshRenderer mr = part.AddComponent<MeshRenderer>();
                // The material is cloned so tinting the silhouette leaves the body's shared
                // material unchanged.
                Material mat = new Material(smr.sharedMaterial);
                mat.name = smr.sharedMaterial.name + "_Umbra";
                mat.color = new Color(0.16f, 0.10f, 0.26f, 1f);
                // Emission is set up only when the shader has an _EmColor property; without it the
                // per-frame emission writes have nothing to drive.
                if (mat.HasProperty("_EmColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.SetColor("_EmColor", new Color(0.45f, 0.18f, 0.95f));
                }
                mr.sharedMaterial = mat;
                _umbraOwnedAssets.Add(mat);
                mr.shadowCastingMode = ShadowCastingMode.Off;
                _umbraRenderers.Add(mr);
            }
            // lean the silhouette a hair toward the camera so it reads as a second self
            rootGo.transform.RotateAround(src.position, src.up, 12f);
            return rootGo;
        }

        /// <summary>
        /// Creates the two rings on first call and lays both in the root's right-forward plane,
        /// 0.04 above the root, with the inner ring 0.01 higher.
        /// </summary>
        private void UpdatePedestalSigil(Transform root, Color skinCol)
        {
            if (_sigilOuter == null)
            {
                _sigilOuter = CreateRing("BondrewdPedestalOuter", 36, 0.028f);
            }
            if (_sigilInner == null)
            {
                _sigilInner = CreateRing("BondrewdPedestalInner", 8, 0.022f);
            }
            Vector3 center = root.position + root.up * 0.04f;
            float t = Time.time;
            // The pulse ranges from 0.3 to 1.0, so the outer ring's alpha runs from 0.144 to 0.48.
            float pulse = 0.65f + 0.35f * Mathf.Sin(t * 2.1f);
            // during an animation the circle widens (a channeling tell)
            float radiusScale = _sync != null && _sync.HasActivePose ? 1.25f : 1f;
            if (_sigilOuter != null)
            {
                Color c = new Color(skinCol.r, skinCol.g, skinCol.b, 0.48f * pulse);
                _sigilOuter.startColor = c;
                _sigilOuter.endColor = c;
                // The outer ring turns at 0.35 radians per second and the inner ring at 0.65 the
                // other way.
                WriteRingPoints(_sigilOuter, center, root.right, root.forward, 0.88f * radiusScale, t * 0.35f);
            }
            if (_sigilInner != null)
            {
                // Each channel moves 45% toward white; violet (0.65, 0.25, 1) becomes about (0.81,
                // 0.59, 1).
                Color c2 = new Color(Mathf.Lerp(skinCol.r, 1f, 0.45f),
                                     Mathf.Lerp(skinCol.g, 1f, 0.45f),
                                     Mathf.Lerp(skinCol.b, 1f, 0.45f),
                                     0.58f * pulse);
                _sigilInner.startColor = c2;
                _sigilInner.endColor = c2;
                WriteRingPoints(_sigilInner, center + root.up * 0.01f, root.right, root.forward,
                                0.6f * radiusScale, -t * 0.65f);
            }
        }

        // poses with a literal focal point get a stage: a runed light at the palm for the
        // study pose, tendrils between the hands for the channel pose
        private void UpdatePoseStageProps(Transform root, float dt, Color skinCol)
        {
            if (_sync == null)
            {
                return;
            }
            BondrewdPose pose = _sync.ActiveDisplayPose;
            // The palm rings and light are created the first time the study pose shows; when the
            // pose ends they are disabled or dimmed but kept for reuse.
            if (pose == BondrewdPose.ArtifactStudy && _sync.HasActivePose && _sync.RightPalmTransform != null)
            {
                if (_palmRuneOuter == null)
                {
                    _palmRuneOuter = CreateRing("BondrewdPalmOuter", 18, 0.016f);
                }
                if (_palmRuneInner == null)
                {
                    _palmRuneInner = CreateRing("BondrewdPalmInner", 6, 0.014f);
                }
                if (_palmLight == null)
                {
                    GameObject go = new GameObject("BondrewdPalmLight");
                    go.transform.SetParent(transform, false);
                    _palmLight = go.AddComponent<Light>();
                    _palmLight.type = LightType.Point;
                    _palmLight.range = 2.4f;
                }
                // The palm centre is placed 0.22 above and 0.08 ahead of the right palm, along the
                // root's axes.
                Vector3 palmCenter = _sync.RightPalmTransform.position + root.up * 0.22f + root.forward * 0.08f;
                float t = Time.time;
                _palmLight.transform.position = palmCenter;
                _palmLight.color = skinCol;
                // Flickers between 1.8 and 2.6 at 7 radians per second.
                _palmLight.intensity = 2.2f + 0.4f * Mathf.Sin(t * 7f);
                if (_palmRuneOuter != null)
                {
                    _palmRuneOuter.enabled = true;
                    _palmRuneOuter.startColor = _palmRuneOuter.endColor = skinCol;
                    WriteRingPoints(_palmRuneOuter, palmCenter, root.right, root.forward, 0.18f, t * 2.4f);
                }
                if (_palmRuneInner != null)
                {
                    _palmRuneInner.enabled = true;
                    Color inner = new Color(1f, 0.9f, 0.65f, 0.9f);
                    _palmRuneInner.startColor = _palmRuneInner.endColor = inner;
                    // The inner ring lies in the right-up plane, standing upright across the flat
                    // outer ring and spinning the opposite way.
                    WriteRingPoints(_palmRuneInner, palmCenter, root.right, root.up, 0.12f, -t * 3.1f);
                }
            }
            else
            {
                if (_palmRuneOuter != null)
                {
                    _palmRuneOuter.enabled = false;
                }
                if (_palmRuneInner != null)
                {
                    _palmRuneInner.enabled = false;
                }
                if (_palmLight != null)
                {
                    _palmLight.intensity = 0f;
                }
            }
            // abyssal channel: point-to-point tendrils between the two hands
            if (pose == BondrewdPose.AbyssalChannel
                && _sync.HasActivePose
                && _sync.LeftHandTransform != null
                && _sync.RightPalmTransform != null)
            {
                _channelArcTimer -= dt;
                if (_channelArcTimer <= 0f)
                {
                    // While the channel pose lasts, a new strand runs from the left hand to the
                    // right palm every 0.16 seconds.
                    _channelArcTimer = 0.16f;
                    BondrewdVfx.SpawnTendrilStrand(_sync.LeftHandTransform.position,
                                                   _sync.RightPalmTransform.position,
                                                   skinCol,
                                                   Gold,
                                                   0.028f,
                                                   0.22f,
                                                   0.09f,
                                                   UnityEngine.Random.Range(0f, 6.28f));
                }
            }
        }

        /// <summary>
        /// Builds a closed world-space loop with a fixed number of points, parented to this object;
        /// WriteRingPoints fills in the positions each frame.
        /// </summary>
        private LineRenderer CreateRing(string name, int segments, float width)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.loop = true;
            lr.positionCount = segments;
            lr.useWorldSpace = true;
            lr.startWidth = width;
            lr.endWidth = width;
            BondrewdVfx.SetupBeamMaterial(lr);
            return lr;
        }

        /// <summary>
        /// Spaces the ring's points evenly around a circle in the plane of the two axes: point i
        /// sits at angleOffset + 2πi / count, so 8 points are 45 degrees apart, and an offset that
        /// grows with time spins the ring.
        /// </summary>
        private static void WriteRingPoints(LineRenderer lr, Vector3 center, Vector3 axisU, Vector3 axisV,
                                            float radius, float angleOffset)
        {
            int count = lr.positionCount;
            for (int i = 0; i < count; i++)
            {
                float a = angleOffset + (float)i / count * Mathf.PI * 2f;
                lr.SetPosition(i, center + (axisU * Mathf.Cos(a) + axisV * Mathf.Sin(a)) * radius);
            }
        }

        /// <summary>
        /// Can be called when nothing exists; it clears every umbra reference and destroys the
        /// silhouette and the meshes and materials it owned.
        /// </summary>
        private void DestroyUmbra()
        {
            if (_umbraSilhouette != null)
            {
                UnityEngine.Object.Destroy(_umbraSilhouette);
            }
            _umbraSilhouette = null;
            _umbraVisorLight = null;
            _umbraRenderers.Clear();
            foreach (UnityEngine.Object owned in _umbraOwnedAssets)
            {
                if (owned != null)
                {
                    UnityEngine.Object.Destroy(owned);
                }
            }
            _umbraOwnedAssets.Clear();
        }

        /// <summary>
        /// The rings and palm light are children of this object; the glow light and silhouette have
        /// no parent, so these calls are their only cleanup when the mannequin goes away.
        /// </summary>
        private void OnDestroy()
        {
            DestroyUmbra();
            if (_prushkaGlow != null)
            {
                UnityEngine.Object.Destroy(_prushkaGlow.gameObject);
            }
            if (_sigilOuter != null)
            {
                UnityEngine.Object.Destroy(_sigilOuter.gameObject);
            }
            if (_sigilInner != null)
            {
                UnityEngine.Object.Destroy(_sigilInner.gameObject);
            }
            if (_palmRuneOuter != null)
            {
                UnityEngine.Object.Destroy(_palmRuneOuter.gameObject);
            }
            if (_palmRuneInner != null)
            {
                UnityEngine.Object.Destroy(_palmRuneInner.gameObject);
            }
            if (_palmLight != null)
            {
                UnityEngine.Object.Destroy(_palmLight.gameObject);
            }
        }

        /// <summary>
        /// Renderers of the current silhouette, re-tinted every frame through the shared property
        /// block.
        /// </summary>
        private readonly List<Renderer> _umbraRenderers = new List<Renderer>();
        /// <summary>
        /// Every mesh and material created for the current silhouette, destroyed together in
        /// DestroyUmbra.
        /// </summary>
        private readonly List<UnityEngine.Object> _umbraOwnedAssets = new List<UnityEngine.Object>();
    }
}
