/*
 * Builds, caches and spawns visual effects for the mod's skills. Effect prefabs are loaded from
 * the game's addressable keys, trying each key in order, then cloned under a hidden persistent
 * holder and recoloured. Most results are cached in static fields on first read. RegisterEffects
 * reads the five cloned prefabs, which builds any not yet made, and adds them as EffectDefs to a
 * content pack along with network sound events. The remaining helpers pick auto-aim targets with
 * BullseyeSearch and spawn temporary beams, arcs, light flashes and the Sparagmos beam, burst and
 * thread effects, drawing strands when a cloned prefab is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using RoR2;
using RoR2.ContentManagement;
using BondrewdMod;

namespace BondrewdMod.States
{
    /// <summary>
    /// All members are static. Every clone, copied material, the ramp texture and the beam material
    /// is marked DontDestroyOnLoad, so it outlives scene changes.
    /// </summary>
    internal static class BondrewdVfx
    {
        private static GameObject _sparagmosTracer;
        private static GameObject _sparagmosImpact;
        private static GameObject _sparagmosMuzzle;
        /// <summary>
        /// Set before any clone is built, so a failed load is never retried on a later read. The
        /// three fields then stay null for good, and callers take their null fallbacks.
        /// </summary>
        private static bool _sparagmosVfxBuilt;

        /// <summary>
        /// Warm palette shared by the ramp texture (deep at the low end, halo near the middle, core
        /// at the top), the fallback strands and the light flashes.
        /// </summary>
        public static readonly Color SparagmosCore = new Color(1f, 0.97f, 0.88f);
        public static readonly Color SparagmosHalo = new Color(1f, 0.82f, 0.42f);
        public static readonly Color SparagmosDeep = new Color(1f, 0.58f, 0.16f);

        private static Texture2D _sparagmosRamp;

        /// <summary>
        /// Whichever of these three getters runs first builds all three clones. Any of them can
        /// return null when none of its keys loads.
        /// </summary>
        public static GameObject SparagmosTracer { get { BuildSparagmosVfx(); return _sparagmosTracer; } }
        public static GameObject SparagmosImpact { get { BuildSparagmosVfx(); return _sparagmosImpact; } }
        public static GameObject SparagmosMuzzle { get { BuildSparagmosVfx(); return _sparagmosMuzzle; } }

        /// <summary>
        /// In each call the first key is the preferred source and the second is used only if the
        /// first does not load.
        /// </summary>
        private static void BuildSparagmosVfx()
        {
            if (_sparagmosVfxBuilt) return;
            _sparagmosVfxBuilt = true;

            _sparagmosTracer = CreateLightEffectClone(
                "TracerBondrewdSparagmos",
                "RoR2/DLC1/Railgunner/TracerRailgunLight.prefab",
                "RoR2/Base/Huntress/TracerHuntressSnipe.prefab");
            _sparagmosImpact = CreateLightEffectClone(
                "ImpactBondrewdSparagmos",
                "RoR2/DLC1/Railgunner/ImpactRailgunLight.prefab",
                "RoR2/Base/Huntress/OmniImpactVFXHuntress.prefab");
            _sparagmosMuzzle = CreateLightEffectClone(
                "MuzzleflashBondrewdSparagmos",
                "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamMuzzleflash.prefab",
                "RoR2/Base/Huntress/MuzzleflashHuntress.prefab");
        }

        // ---------------------------------------------------------------
        // TINT-CLONE ASSETS — addressable prefabs, cloned and recoloured
        // ---------------------------------------------------------------
        private static GameObject _gangwayTracer;
        private static GameObject _shakerTracer;
        private static GameObject _hitSpark;
        private static GameObject _slashImpact;
        private static GameObject _voidImpact;
        private static GameObject _abyssExplosion;
        private static GameObject _shakerDetonateVfx;
        /// <summary>
        /// Parent of every clone. Because it is inactive, instantiated clones stay inactive too, so
        /// they sit as templates without running or rendering.
        /// </summary>
        private static GameObject _vfxHolder;

        /// <summary>
        /// Cached through ??= on first read. The main colour goes to the line and trail ends, the
        /// particle start colour and the materials, and the tip colour goes to the line and trail
        /// starts. If none of the four keys loads, the result is null and the next read tries
        /// again.
        /// </summary>
        public static GameObject GangwayTracer => _gangwayTracer ??= CreateTintedEffectClone(
            "TracerBondrewdGangwayPurple",
            new Color(0.82f, 0.25f, 1.00f, 1f),
            new Color(0.95f, 0.65f, 1.00f, 1f),
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamTracer.prefab",
            "RoR2/DLC1/VoidJailer/VoidJailerCaptureTracer.prefab",
            "RoR2/Base/Huntress/TracerHuntressSnipe.prefab",
            "RoR2/Base/Toolbot/TracerToolbotRebar.prefab");

        /// <summary>
        /// Unlike the tinted clones, this and the next four return the loaded addressable prefabs
        /// themselves rather than copies. They are not recoloured and are not registered in
        /// RegisterEffects.
        /// </summary>
        public static GameObject ShakerTracer => _shakerTracer ??=
            Load("RoR2/Base/Toolbot/TracerToolbotRebar.prefab")
            ?? Load("RoR2/Base/Huntress/TracerHuntressSnipe.prefab");

        public static GameObject HitSpark => _hitSpark ??=
            Load("RoR2/Base/Huntress/OmniImpactVFXHuntress.prefab")
            ?? Load("RoR2/Base/Common/VFX/OmniImpactVFX.prefab");

        /// <summary>
        /// The last step falls back to HitSpark, which has its own two-key chain.
        /// </summary>
        public static GameObject SlashImpact => _slashImpact ??=
            Load("RoR2/Base/Merc/OmniImpactVFXSlashMerc.prefab")
            ?? Load("RoR2/Base/Merc/MercSwordSlash.prefab")
            ?? HitSpark;

        public static GameObject VoidImpact => _voidImpact ??=
            Load("RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab")
            ?? Load("RoR2/DLC1/VoidBarnacle/OmniExplosionVFXVoidBarnacle.prefab")
            ?? HitSpark;

        public static GameObject AbyssExplosion => _abyssExplosion ??=
            Load("RoR2/Base/Nullifier/NullifierExplosion.prefab")
            ?? Load("RoR2/Base/Vagrant/VagrantNovaExplosion.prefab");

        /// <summary>
        /// Magenta-to-violet tinted clone. It is one of the five prefabs registered in
        /// RegisterEffects.
        /// </summary>
        public static GameObject ShakerDetonateVfx => _shakerDetonateVfx ??= CreateTintedEffectClone(
            "VfxBondrewdShakerDetonate",
            new Color(0.95f, 0.2f, 0.55f, 1f),
            new Color(0.75f, 0.25f, 1.00f, 1f),
            "RoR2/DLC1/VoidBarnacle/OmniExplosionVFXVoidBarnacle.prefab",
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamImpact.prefab",
            "RoR2/Base/Huntress/OmniImpactVFXHuntress.prefab");

        /// <summary>Register the cloned effect prefabs as EffectDefs and the
        /// network sound events in the content pack.</summary>
        public static void RegisterEffects(ContentPack contentPack)
        {
            // Reading these five properties builds any clone that is still missing. Null results
            // are skipped inside AddIfEffect.
            var effects = new List<EffectDef>();
            AddIfEffect(effects, GangwayTracer);
            AddIfEffect(effects, ShakerDetonateVfx);
            AddIfEffect(effects, SparagmosTracer);
            AddIfEffect(effects, SparagmosImpact);
            AddIfEffect(effects, SparagmosMuzzle);
            // The effect array is added only when at least one clone exists.
            if (effects.Count > 0) contentPack.effectDefs.Add(effects.ToArray());

            // Sound events are registered whether or not any effect was added.
            RegisterNetworkSounds(contentPack);
        }

        /// <summary>
        /// Prepares one prefab as an EffectDef and ensures it carries an EffectComponent. When an
        /// EffectManagerHelper is present, the prefab also gets VFXAttributes with pooling allowed,
        /// and its def is marked for pooling.
        /// </summary>
        private static void AddIfEffect(List<EffectDef> list, GameObject prefab)
        {
            if (prefab == null) return;

            if (prefab.GetComponent<EffectComponent>() == null)
                prefab.AddComponent<EffectComponent>();

            var helper = prefab.GetComponent<EffectManagerHelper>();
            var attr = prefab.GetComponent<VFXAttributes>();
            if (helper != null)
            {
                if (attr == null)
                {
                    attr = prefab.AddComponent<VFXAttributes>();
                    attr.vfxPriority = VFXAttributes.VFXPriority.Medium;
                    attr.vfxIntensity = VFXAttributes.VFXIntensity.Medium;
                }
                // An existing VFXAttributes keeps its priority and intensity, while a newly added
                // one gets Medium for both. Either way DoNotPool is cleared, but only for prefabs
                // with a helper.
                attr.DoNotPool = false;
            }

            var def = new EffectDef(prefab);
            if (helper != null) def.shouldPool = true;
            list.Add(def);
        }

        /// <summary>
        /// Each entry becomes one NetworkSoundEventDef, so the array length is the number of defs
        /// registered.
        /// </summary>
        private static readonly string[] NetworkSoundEventNames =
        {
            "Play_voidman_m2_explode",
            "Play_voidman_R_activate",
            "Play_voidman_R_pop",
            "Play_railgunner_shift_alt_explo"
        };

        private static void RegisterNetworkSounds(ContentPack contentPack)
        {
            // Each def's asset name gets the nseBondrewd_ prefix, while its eventName keeps the
            // raw entry. For example, "Play_voidman_R_pop" yields a def named
            // "nseBondrewd_Play_voidman_R_pop".
            var defs = new NetworkSoundEventDef[NetworkSoundEventNames.Length];
            for (int i = 0; i < NetworkSoundEventNames.Length; i++)
            {
                string eventName = NetworkSoundEventNames[i];
                var def = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
                def.name = "nseBondrewd_" + eventName;
                def.eventName = eventName;
                defs[i] = def;
            }
            contentPack.networkSoundEventDefs.Add(defs);
        }

        /// <summary>Clone an addressable effect prefab, strip its sound,
        /// and recolour its line, trail and particle renderers.</summary>
        private static GameObject CreateTintedEffectClone(string cloneName, Color mainColor, Color tipColor, params string[] keys)
        {
            // The first key that loads wins, and the remaining keys are never loaded.
            GameObject src = null;
            foreach (var k in keys)
            {
                src = Load(k);
                if (src != null) break;
            }
            // Returns null without logging, unlike CreateLightEffectClone, which warns.
            if (src == null) return null;

            // Placing the clone under the inactive holder keeps it inactive while it serves as a
            // template.
            var clone = UnityEngine.Object.Instantiate(src, VfxHolder);
            clone.name = cloneName;

            var ec = clone.GetComponent<EffectComponent>();
            if (ec == null) ec = clone.AddComponent<EffectComponent>();
            // Clearing the sound name makes the clone play silently.
            ec.soundName = string.Empty;

            foreach (var lr in clone.GetComponentsInChildren<LineRenderer>(true))
            {
                // Lines and trails run from the tip colour at their start to the main colour at
                // their end.
                lr.startColor = tipColor;
                lr.endColor = mainColor;
                TintRendererMaterial(lr, mainColor);
            }
            foreach (var tr in clone.GetComponentsInChildren<TrailRenderer>(true))
            {
                tr.startColor = tipColor;
                tr.endColor = mainColor;
                TintRendererMaterial(tr, mainColor);
            }
            foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                // Replaces whatever colour mode the particle start colour had with one constant
                // colour.
                main.startColor = new ParticleSystem.MinMaxGradient(mainColor);
                var r = ps.GetComponent<ParticleSystemRenderer>();
                if (r != null) TintRendererMaterial(r, mainColor);
            }
            return clone;
        }

        /// <summary>
        /// Gives the renderer its own copy of its shared material, so the source prefab's material
        /// is not changed. The copy gets the colour set on its base colour and on each of
        /// _TintColor, _EmColor and _Color that its shader has. A renderer with no shared material
        /// is left alone.
        /// </summary>
        private static void TintRendererMaterial(Renderer r, Color color)
        {
            if (r.sharedMaterial == null) return;
            var mat = new Material(r.sharedMaterial);
            mat.color = color;
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", color);
            if (mat.HasProperty("_EmColor")) mat.SetColor("_EmColor", color);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", color);
            UnityEngine.Object.DontDestroyOnLoad(mat);
            r.sharedMaterial = mat;
        }

        private static Transform VfxHolder
        {
            get
            {
                if (_vfxHolder == null)
                {
                    _vfxHolder = new GameObject("BondrewdVfxHolder");
                    _vfxHolder.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_vfxHolder);
                }
                return _vfxHolder.transform;
            }
        }

        /// <summary>Clone an existing RoR2 particle prefab and recolour it cream/gold,
        /// keeping its mesh/particle structure. Distortion materials are left untouched.</summary>
        private static GameObject CreateLightEffectClone(string cloneName, params string[] keys)
        {
            GameObject src = null;
            foreach (var k in keys)
            {
                src = Load(k);
                if (src != null) break;
            }
            if (src == null)
            {
                // Callers treat null as absent. SpawnSparagmosBeam draws strands in place of a
                // missing tracer, and a missing muzzle or impact is simply skipped.
                BondrewdPlugin.Log?.LogWarning($"{nameof(BondrewdVfx)}: no source prefab for {cloneName}; falling back to drawn beams.");
                return null;
            }

            // Instantiate under the inactive holder
            var clone = UnityEngine.Object.Instantiate(src, VfxHolder);
            clone.name = cloneName;

            var ec = clone.GetComponent<EffectComponent>() ?? clone.AddComponent<EffectComponent>();
            ec.soundName = string.Empty;
            // Both flags are cleared so the effect appears at its EffectData position instead of
            // following a referenced transform.
            ec.positionAtReferencedTransform = false;
            ec.parentToReferencedTransform = false;

            var ramp = SparagmosRamp;

            // Maps each source material to its recoloured copy. A material shared by several
            // renderers or slots in one clone is therefore copied only once, and a Distortion
            // material maps to itself.
            var cache = new Dictionary<Material, Material>();
            foreach (var r in clone.GetComponentsInChildren<Renderer>(true))
            {
                var mats = r.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null) continue;
                    if (!cache.TryGetValue(m, out var recoloured))
                    {
                        recoloured = RecolourLightMaterial(m, ramp);
                        cache[m] = recoloured;
                    }
                    // Distortion materials come back unchanged, so only slots that receive a new
                    // copy count as changed.
                    if (recoloured != m)
                    {
                        mats[i] = recoloured;
                        changed = true;
                    }
                }
                // sharedMaterials returns a copy of the array, so the edited array has to be
                // assigned back to take effect.
                if (changed) r.sharedMaterials = mats;

                // Line and trail renderers are also Renderers, so their gradients are whitened in
                // the same pass that swaps their materials.
                if (r is LineRenderer lr) lr.colorGradient = WhitenGradient(lr.colorGradient);
                else if (r is TrailRenderer tr) tr.colorGradient = WhitenGradient(tr.colorGradient);
            }
            foreach (var ps in clone.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                main.startColor = Whiten(main.startColor);
                var col = ps.colorOverLifetime;
                // The colour over lifetime is whitened only when that module is enabled, and a
                // disabled module is left as it is.
                if (col.enabled) col.color = Whiten(col.color);
            }
            foreach (var light in clone.GetComponentsInChildren<Light>(true))
                light.color = SparagmosHalo;

            return clone;
        }

        /// <summary>
        /// Returns the source itself when its name or shader name contains "Distortion" in any
        /// case. Otherwise it returns a renamed, persistent copy with the ramp and a reworked tint.
        /// </summary>
        private static Material RecolourLightMaterial(Material src, Texture2D ramp)
        {
            if (src.name.IndexOf("Distortion", StringComparison.OrdinalIgnoreCase) >= 0
                || (src.shader != null && src.shader.name.IndexOf("Distortion", StringComparison.OrdinalIgnoreCase) >= 0))
                return src;                               // refraction only — leave as authored

            var m = new Material(src);
            m.name = src.name + "_BondrewdSparagmos";

            // When the shader has _RemapTex, the ramp replaces that texture, so the colour comes
            // from the ramp lookup.
            bool remapped = m.HasProperty("_RemapTex");
            if (remapped)
                m.SetTexture("_RemapTex", ramp);

            if (m.HasProperty("_TintColor"))
            {
                // keep the tint's intensity and alpha, replace its hue
                var tint = m.GetColor("_TintColor");
                // Intensity never drops below 1. A tint of (2.4, 1.0, 0.5, 0.8) gives intensity
                // 2.4, so the new tint is (2.4, 2.4, 2.4, 0.8) with a remap, or halo × 2.4 = (2.4,
                // 1.968, 1.008, 0.8) without one. A dim tint of (0.5, 0.3, 0.2) gives intensity 1.
                float intensity = Mathf.Max(1f, tint.maxColorComponent);
                Color c = remapped ? Color.white : SparagmosHalo;  // remap supplies the chromaticity
                m.SetColor("_TintColor", new Color(c.r * intensity, c.g * intensity, c.b * intensity, tint.a));
            }
            else if (!remapped && m.HasProperty("_Color"))
            {
                m.SetColor("_Color", SparagmosHalo);
            }

            UnityEngine.Object.DontDestroyOnLoad(m);
            return m;
        }

        /// <summary>Deep → halo → core colour ramp with a soft alpha falloff
        /// at the low end.</summary>
        private static Texture2D SparagmosRamp
        {
            get
            {
                if (_sparagmosRamp != null) return _sparagmosRamp;
                const int W = 128, H = 4;
                var tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
                tex.name = "texRampBondrewdSparagmos";
                // Clamping keeps lookups at either end from wrapping to the opposite colour.
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.filterMode = FilterMode.Bilinear;
                var px = new Color[W * H];
                for (int x = 0; x < W; x++)
                {
                    float t = x / (W - 1f);
                    Color c = t < 0.55f
                        ? Color.Lerp(SparagmosDeep, SparagmosHalo, t / 0.55f)
                        : Color.Lerp(SparagmosHalo, SparagmosCore, (t - 0.55f) / 0.45f);
                    c.a = 0.62f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.12f, 0.8f, t));
                    for (int y = 0; y < H; y++)
                        px[y * W + x] = c;
                }
                tex.SetPixels(px);
                // No mipmaps are generated, and the CPU-side copy is dropped, so the pixels cannot
                // be read or rewritten afterward.
                tex.Apply(false, true);
                UnityEngine.Object.DontDestroyOnLoad(tex);
                return _sparagmosRamp = tex;
            }
        }

        /// <summary>
        /// Keeps only the alpha of the colour and sets its hue to white.
        /// </summary>
        private static Color WhiteWithAlpha(Color c) => new Color(1f, 1f, 1f, c.a);

        /// <summary>
        /// The result has two white colour keys, at 0 and 1, and copies the source's alpha keys and
        /// blend mode.
        /// </summary>
        private static Gradient WhitenGradient(Gradient src)
        {
            // colour keys are constant-white (the looked-up texel owns hue); alpha untouched.
            var g = new Gradient { mode = src.mode };
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                src.alphaKeys);
            return g;
        }

        /// <summary>
        /// Each of the four colour and gradient modes keeps its alpha but loses its hue. Any other
        /// mode, such as random colour, is returned unchanged.
        /// </summary>
        private static ParticleSystem.MinMaxGradient Whiten(ParticleSystem.MinMaxGradient g)
        {
            switch (g.mode)
            {
                case ParticleSystemGradientMode.Color: return new ParticleSystem.MinMaxGradient(WhiteWithAlpha(g.color));
                case ParticleSystemGradientMode.TwoColors: return new ParticleSystem.MinMaxGradient(WhiteWithAlpha(g.colorMin), WhiteWithAlpha(g.colorMax));
                case ParticleSystemGradientMode.Gradient: return new ParticleSystem.MinMaxGradient(WhitenGradient(g.gradient));
                case ParticleSystemGradientMode.TwoGradients: return new ParticleSystem.MinMaxGradient(WhitenGradient(g.gradientMin), WhitenGradient(g.gradientMax));
                default: return g;
            }
        }

        internal static GameObject Load(string key) => LoadAsset<GameObject>(key);

        internal static Shader LoadShader(string key) => LoadAsset<Shader>(key);

        /// <summary>Addressable load that returns null for a key with no location.</summary>
        private static T LoadAsset<T>(string key) where T : UnityEngine.Object
        {
            try
            {
                // An unknown key returns null before any asset load starts. Both waits block the
                // calling thread, and any exception also gives null. The location handle is
                // released once its count is read.
                var locHandle = Addressables.LoadResourceLocationsAsync(key);
                var locations = locHandle.WaitForCompletion();
                int locationCount = locations != null ? locations.Count : 0;
                Addressables.Release(locHandle);
                if (locationCount == 0)
                    return null;
                // The asset handle is kept rather than released, so the asset stays loaded under
                // the returned reference.
                return Addressables.LoadAssetAsync<T>(key).WaitForCompletion();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Give a LineRenderer a visible material, built from a game shader,
        /// or borrowed from the gangway tracer when no shader resolves.</summary>
        internal static void SetupBeamMaterial(LineRenderer lr)
        {
            try
            {
                // If neither a shader nor the tracer material resolves, _beamMat stays null, and
                // the whole lookup runs again on the next call.
                if (_beamMat == null)
                {
                    Shader shader = LoadShader("RoR2/Base/Shaders/ParticleSimpleAlpha_switch.shader")
                        ?? LoadShader("RoR2/Base/Shaders/StandardSimple_Unlit_switch.shader")
                        ?? LoadShader("RoR2/Base/Shaders/HGStandard.shader");
                    if (shader == null) shader = Shader.Find("Hopoo Games/Deferred/Standard");
                    if (shader != null)
                    {
                        _beamMat = new Material(shader);
                        // A white colour, main texture and tint leave the line's own start and end
                        // colours to set the hue, when the shader uses them.
                        _beamMat.color = Color.white;
                        if (_beamMat.HasProperty("_MainTex"))
                            _beamMat.SetTexture("_MainTex", Texture2D.whiteTexture);
                        if (_beamMat.HasProperty("_TintColor"))
                            _beamMat.SetColor("_TintColor", Color.white);
                        UnityEngine.Object.DontDestroyOnLoad(_beamMat);
                    }
                    else
                    {
                        // This path takes the tracer's material itself, not a copy, so the beams
                        // and the tracer share one material.
                        var tmpl = GangwayTracer?.GetComponentInChildren<LineRenderer>(true);
                        if (tmpl != null && tmpl.sharedMaterial != null)
                            _beamMat = tmpl.sharedMaterial;
                    }
                }
                if (_beamMat != null)
                    lr.sharedMaterial = _beamMat;
            }
            catch { /* beam keeps its current material */ }
        }

        private static Material _beamMat;

        //  AUTO-AIM AND SPAWNED EFFECTS

        /// <summary>Nearest enemy hurtbox by angle from the aim ray, within range,
        /// cone and line of sight.</summary>
        public static HurtBox GetAutoAimTarget(Ray aimRay, TeamIndex attackerTeam,
            float maxDistance, float maxAngle = 25f)
        {
            BullseyeSearch search = new BullseyeSearch
            {
                teamMaskFilter = TeamMask.GetEnemyTeams(attackerTeam),
                filterByLoS = true,
                searchOrigin = aimRay.origin,
                searchDirection = aimRay.direction,
                maxDistanceFilter = maxDistance,
                maxAngleFilter = maxAngle,
                sortMode = BullseyeSearch.SortMode.Angle
            };
            // Candidates must be gathered before GetResults filters and sorts them.
            search.RefreshCandidates();
            return search.GetResults().FirstOrDefault();
        }

        /// <summary>Direction to the auto-aim target, or the aim direction when there is none.</summary>
        public static Vector3 GetAutoAimDirection(Ray aimRay, TeamIndex attackerTeam,
            float maxDistance, float maxAngle = 25f)
        {
            // The returned direction points from the ray origin to the target's transform
            // position, so it can differ from the aim direction by up to about maxAngle.
            var target = GetAutoAimTarget(aimRay, attackerTeam, maxDistance, maxAngle);
            if (target != null)
                return (target.transform.position - aimRay.origin).normalized;
            return aimRay.direction;
        }

        /// <summary>One temporary beam strand between two points.</summary>
        public static void SpawnTendrilStrand(Vector3 start, Vector3 end,
            Color startColor, Color endColor, float width, float duration,
            float waveAmplitude, float phaseOffset)
        {
            // The new object gets a TemporaryBeamBehaviour and hands every parameter to it, and
            // nothing is returned to the caller.
            new GameObject("BondrewdBeamVfx").AddComponent<TemporaryBeamBehaviour>()
                .Initialize(start, end, startColor, endColor, width,
                            duration, waveAmplitude, phaseOffset);
        }

        /// <summary>Three slash arcs fanned about the forward axis.</summary>
        public static void SpawnSlashArcVfx(Vector3 origin, Vector3 forward, Vector3 up,
            float radius, Color color)
        {
            // i takes the values -1, 0 and 1, giving rolls of -22, 0 and +22 degrees about
            // forward. Rolling about forward leaves forward itself unchanged, so the three arcs
            // share one direction and differ only in their up vector. Each arc also receives its
            // index and a fixed 0.26.
            for (int i = -1; i <= 1; i++)
            {
                var arc = new GameObject("BondrewdSlashArc").AddComponent<TemporaryArcBehaviour>();
                Quaternion roll = Quaternion.AngleAxis(i * 22f, forward);
                arc.Initialize(origin, roll * forward, roll * up, radius, color, 0.26f, i);
            }
        }

        /// <summary>Short light flash just in front of the head.</summary>
        public static void SpawnVisorFlash(Transform head, Color color, float intensity = 4.5f, float duration = 0.25f)
        {
            if (head == null) return;
            var go = new GameObject("BondrewdVisorFlash");
            // Placed 0.22 units ahead of the head along its forward. The range passed is always
            // 4.5, whatever the intensity.
            go.transform.position = head.position + head.forward * 0.22f;
            go.AddComponent<TemporaryLightFlash>().Initialize(color, intensity, 4.5f, duration);
        }

        public static void SpawnLightFlash(Vector3 position, Color color, float intensity, float range, float duration)
        {
            var go = new GameObject("BondrewdLightFlash");
            go.transform.position = position;
            go.AddComponent<TemporaryLightFlash>().Initialize(color, intensity, range, duration);
        }

        private static Color WithAlpha(Color c, float a) => new Color(c.r, c.g, c.b, a);

        /// <summary>Elbow→target Sparagmos beam; <paramref name="blessed"/> adds a faint trailing strand and a
        /// wider, brighter beam. Uses the cloned tracer prefab, falling back to drawn strands.</summary>
        public static void SpawnSparagmosBeam(Vector3 elbow, Vector3 end, bool blessed)
        {
            GameObject tracer = SparagmosTracer;
            if (tracer != null)
            {
                // The tracer runs from the elbow (start) to the target point (origin). It is
                // spawned with transmit false, so only the calling instance shows it.
                EffectManager.SpawnEffect(tracer, new EffectData { origin = end, start = elbow }, false);
            }
            else
            {
                // Without a tracer, two strands are drawn: a wider halo-to-deep strand and a
                // narrower white-to-core strand. Their widths are 0.30 and 0.10 when blessed, or
                // 0.20 and 0.06 otherwise.
                SpawnTendrilStrand(elbow, end, SparagmosHalo, SparagmosDeep, blessed ? 0.30f : 0.20f,
                    0.16f, 0f, 0f);
                SpawnTendrilStrand(elbow, end, Color.white, SparagmosCore, blessed ? 0.10f : 0.06f,
                    0.12f, 0f, 0f);
            }
            // The blessed strand, 0.34 wide, is added whether or not the tracer prefab exists.
            if (blessed)
            {
                // fainter trailing strand
                SpawnTendrilStrand(elbow, end, WithAlpha(SparagmosHalo, 0.55f),
                    WithAlpha(SparagmosDeep, 0.25f), 0.34f, 0.18f, 0f, 0f);
            }
            GameObject muzzle = SparagmosMuzzle;
            if (muzzle != null)
                EffectManager.SpawnEffect(muzzle, new EffectData { origin = elbow, rotation = Util.QuaternionSafeLookRotation(end - elbow) }, false);

            // The flash is 5.5 bright when blessed and 3.8 otherwise, with range 4.5 and duration
            // 0.16 in both cases.
            SpawnLightFlash(elbow, SparagmosHalo, blessed ? 5.5f : 3.8f, 4.5f, 0.16f);
        }

        /// <summary>Impact effect plus a light flash at a point.</summary>
        public static void SpawnSparagmosBurst(Vector3 point)
        {
            GameObject impact = SparagmosImpact;
            if (impact != null)
                EffectManager.SpawnEffect(impact, new EffectData { origin = point }, false);
            // Flash values are fixed: intensity 6, range 7, duration 0.24.
            SpawnLightFlash(point, SparagmosHalo, 6f, 7f, 0.24f);
        }

        /// <summary>Scatter of short thread strands radiating from a point, tilted away from the beam direction.</summary>
        public static void SpawnUnravelThreads(Vector3 point, Vector3 beamDir, int count)
        {
            // A beam direction shorter than 0.01 falls back to world forward, so the later
            // normalizations never work on a near-zero vector.
            Vector3 away = beamDir.sqrMagnitude > 1e-4f ? beamDir.normalized : Vector3.forward;
            for (int i = 0; i < count; i++)
            {
                // A random direction is flattened onto the plane perpendicular to the beam. If it
                // was almost parallel to the beam, the flattened vector is tiny and up is used
                // instead.
                Vector3 tilt = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, away);
                if (tilt.sqrMagnitude < 1e-3f) tilt = Vector3.up;
                // The thread direction then leans 0.35 along the beam and 0.25 upward before
                // normalizing. A sideways tilt of (1, 0, 0) with a forward beam becomes (1, 0.25,
                // 0.35) normalized ≈ (0.92, 0.23, 0.32).
                Vector3 dir = (tilt.normalized + away * 0.35f + Vector3.up * 0.25f).normalized;
                // Each thread has a random length of 0.9–1.7, width of 0.025–0.045 and duration of
                // 0.26–0.38, with wave amplitude 0.09 and a random phase from 0 to 6.28. A count
                // of zero or less spawns nothing.
                SpawnTendrilStrand(point, point + dir * UnityEngine.Random.Range(0.9f, 1.7f),
                    SparagmosCore, WithAlpha(SparagmosDeep, 0.30f),
                    UnityEngine.Random.Range(0.025f, 0.045f), UnityEngine.Random.Range(0.26f, 0.38f),
                    0.09f, UnityEngine.Random.value * 6.28f);
            }
        }
    }
}
