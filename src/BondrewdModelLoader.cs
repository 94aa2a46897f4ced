/*
 * Reads a custom binary model file once and caches its meshes, bone definitions and materials in
 * static fields. It then rebuilds that model onto prefabs, or into a standalone posed copy.
 * AttachToPrefab reads bind frames from the prefab's existing skinned renderers before destroying
 * them. It then builds a fresh bone hierarchy and one skinned renderer per submesh, hands the
 * bones to BondrewdBoneSync, moves ChildLocator item anchors onto the new bones, recalibrates item
 * display rules and registers three skins. Every public entry point calls EnsureLoaded first.
 * Textures come from a folder beside the plugin through a cache that every caller shares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace BondrewdMod
{
    public static class BondrewdModelLoader
    {
        /// <summary>
        /// These three arrays are assigned together only at the end of a successful EnsureLoaded,
        /// so they are either all null or all set, and nothing here clears them. Submesh i and
        /// material i come from the file in matching order and are paired by index.
        /// </summary>
        private static Mesh[] _cachedSubMeshes;
        private static BoneDef[] _cachedBones;
        private static Material[] _cachedMaterials;
        /// <summary>
        /// Keys carry a "ui:" or "nrm:" prefix for those load modes, so the same file loaded as a
        /// normal map and as a plain texture gives two separate entries.
        /// </summary>
        private static readonly Dictionary<string, Texture2D> TextureCache = new Dictionary<string, Texture2D>();

        /// <summary>
        /// Ties a ChildLocator child name to a bone name in the loaded skeleton. It also holds an
        /// offset in the Captain frame and a uniform scale that AlignChildLocatorToBondrewdBones
        /// uses when it builds the anchor transform.
        /// </summary>
        private readonly struct ItemAnchorSpec
        {
            public readonly string ChildName;
            public readonly string BondrewdBone;
            public readonly Vector3 OffsetInCaptainFrame;
            public readonly float UniformScale;

            public ItemAnchorSpec(string childName, string bondrewdBone, Vector3 offsetInCaptainFrame, float uniformScale = 1f)
            {
                ChildName = childName;
                BondrewdBone = bondrewdBone;
                OffsetInCaptainFrame = offsetInCaptainFrame;
                UniformScale = uniformScale;
            }
        }

        // Joint-relative item anchors. Offsets live in the Captain model frame and are re-expressed
        // relative to each Bondrewd bone when the anchors are created.
        private static readonly ItemAnchorSpec[] ItemAnchorSpecs =
        {
            new ItemAnchorSpec("Head", "Head",          new Vector3(0.000f,  0.032f, 0.020f)),
            new ItemAnchorSpec("Neck", "Neck",          new Vector3(0.000f,  0.015f, 0.010f)),
            new ItemAnchorSpec("Chest", "Chest",        new Vector3(0.000f,  0.005f, 0.005f)),
            new ItemAnchorSpec("Stomach", "Spine",      new Vector3(0.000f, -0.040f, 0.000f)),
            new ItemAnchorSpec("Pelvis", "Hips",        new Vector3(0.000f, -0.010f, 0.008f)),
            new ItemAnchorSpec("Base", "Hips",          new Vector3(0.000f, -0.020f, -0.010f)),
            new ItemAnchorSpec("ClavicleL", "Shoulder.L", new Vector3(0f, 0.015f, 0.010f)),
            new ItemAnchorSpec("ClavicleR", "Shoulder.R", new Vector3(0f, 0.015f, 0.010f)),
            new ItemAnchorSpec("UpperArmL", "UpperArm.L", new Vector3(0f, 0.065f, 0f), 0.95f),
            new ItemAnchorSpec("UpperArmR", "UpperArm.R", new Vector3(0f, 0.065f, 0f), 0.95f),
            new ItemAnchorSpec("LowerArmL", "LowerArm.L", new Vector3(0f, 0.015f, 0f), 0.92f),
            new ItemAnchorSpec("LowerArmR", "LowerArm.R", new Vector3(0f, 0.015f, 0f), 0.92f),
            new ItemAnchorSpec("HandL",   "Hand.L", Vector3.zero, 0.92f),
            new ItemAnchorSpec("HandR",   "Hand.R", Vector3.zero, 0.92f),
            new ItemAnchorSpec("ThighL", "UpperLeg.L", new Vector3(0.012f, 0f, 0f), 0.95f),
            new ItemAnchorSpec("ThighR", "UpperLeg.R", new Vector3(-0.012f, 0f, 0f), 0.95f),
            new ItemAnchorSpec("CalfL", "LowerLeg.L", Vector3.zero, 0.95f),
            new ItemAnchorSpec("CalfR", "LowerLeg.R", Vector3.zero, 0.95f),
            new ItemAnchorSpec("FootL",  "Foot.L", new Vector3(0f, -0.012f, 0.010f), 0.95f),
            new ItemAnchorSpec("FootR",  "Foot.R", new Vector3(0f, -0.012f, 0.010f), 0.95f),
            new ItemAnchorSpec("Finger22R", "IndexMid.R", new Vector3(0f, -0.012f, 0f)),
            new ItemAnchorSpec("Finger42R", "RingMid.R",  new Vector3(0f, -0.012f, 0f)),
        };

        /// <summary>
        /// Used for reflection on fields of game types that are not public, as well as instance
        /// fields that are public.
        /// </summary>
        private static readonly BindingFlags AnyInstanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A bone as stored in the file. ParentIndex points into the same bone array. A negative or
        /// out-of-range index makes the bone a child of the visuals root instead.
        /// </summary>
        private sealed class BoneDef
        {
            public string Name = string.Empty;
            public int ParentIndex;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
        }

        /// <summary>
        /// A material as stored in the file. An empty MainTex or BumpTex means no texture of that
        /// kind is loaded.
        /// </summary>
        private sealed class MaterialDef
        {
            public string Name = string.Empty;
            public Color Color;
            public Color Emission;
            public string MainTex = string.Empty;
            public string BumpTex = string.Empty;
        }

        /// <summary>
        /// Returns true at once when the caches are filled. Otherwise it parses the file in a fixed
        /// order: magic, vertex count, positions, normals, UVs, tangents, a weight count,
        /// per-vertex weights, index groups, bind poses, bones and materials. BinaryReader reads
        /// the numbers as little-endian. Any exception, including a file that ends early, is logged
        /// and gives false with the caches left null, so a later call tries again.
        /// </summary>
        public static bool EnsureLoaded()
        {
            if (_cachedSubMeshes != null && _cachedBones != null && _cachedMaterials != null) return true;

            string binPath = Path.Combine(BondrewdPlugin.PluginDirectory, "Assets", "bondrewd_body.bin");
            if (!File.Exists(binPath))
            {
                BondrewdPlugin.Log?.LogInfo("No extracted Bondrewd model found at " + binPath);
                return false;
            }

            try
            {
                using (FileStream fs = File.OpenRead(binPath))
                using (BinaryReader br = new BinaryReader(fs, Encoding.UTF8))
                {
                    // Exactly five ASCII bytes are compared. A file shorter than five bytes yields
                    // a shorter string and fails the check instead of throwing.
                    string magic = Encoding.ASCII.GetString(br.ReadBytes(5));
                    if (magic != "BNDR1")
                    {
                        BondrewdPlugin.Log?.LogError("Invalid bondrewd_body.bin header: " + magic);
                        return false;
                    }

                    // Counts are stored as unsigned 32-bit values and cast to int. A value above
                    // int.MaxValue becomes negative, array creation throws, and the catch block
                    // returns false.
                    int vertexCount = (int)br.ReadUInt32();
                    Vector3[] vertices = new Vector3[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

                    Vector3[] normals = new Vector3[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

                    Vector2[] uv = new Vector2[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());

                    Vector4[] tangents = new Vector4[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                        tangents[i] = new Vector4(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());

                    // This count is read only to advance the stream. Exactly one BoneWeight per
                    // vertex is read next, whatever the stored value is.
                    br.ReadUInt32(); // bone weight count

                    BoneWeight[] boneWeights = new BoneWeight[vertexCount];
                    for (int i = 0; i < vertexCount; i++)
                    {
                        boneWeights[i] = new BoneWeight
                        {
                            boneIndex0 = br.ReadInt32(),
                            boneIndex1 = br.ReadInt32(),
                            boneIndex2 = br.ReadInt32(),
                            boneIndex3 = br.ReadInt32(),
                            weight0 = br.ReadSingle(),
                            weight1 = br.ReadSingle(),
                            weight2 = br.ReadSingle(),
                            weight3 = br.ReadSingle()
                        };
                    }

                    // Each index group later becomes its own Mesh with a single submesh, not one
                    // submesh of a shared mesh.
                    int subMeshCount = (int)br.ReadUInt32();
                    int[][] triangleGroups = new int[subMeshCount][];
                    for (int i = 0; i < subMeshCount; i++)
                    {
                        int indexCount = (int)br.ReadUInt32();
                        int[] indices = new int[indexCount];
                        for (int j = 0; j < indexCount; j++)
                            indices[j] = br.ReadInt32();
                        triangleGroups[i] = indices;
                    }

                    // The matrices are column-major: the first four floats fill column 0 (m00,
                    // m10, m20, m30), the next four fill column 1, and so on.
                    int matrixCount = (int)br.ReadUInt32();
                    Matrix4x4[] bindposes = new Matrix4x4[matrixCount];
                    for (int i = 0; i < matrixCount; i++)
                    {
                        Matrix4x4 m = new Matrix4x4();
                        m.m00 = br.ReadSingle(); m.m10 = br.ReadSingle(); m.m20 = br.ReadSingle(); m.m30 = br.ReadSingle();
                        m.m01 = br.ReadSingle(); m.m11 = br.ReadSingle(); m.m21 = br.ReadSingle(); m.m31 = br.ReadSingle();
                        m.m02 = br.ReadSingle(); m.m12 = br.ReadSingle(); m.m22 = br.ReadSingle(); m.m32 = br.ReadSingle();
                        m.m03 = br.ReadSingle(); m.m13 = br.ReadSingle(); m.m23 = br.ReadSingle(); m.m33 = br.ReadSingle();
                        bindposes[i] = m;
                    }

                    int boneCount = (int)br.ReadUInt32();
                    BoneDef[] bones = new BoneDef[boneCount];
                    for (int i = 0; i < boneCount; i++)
                    {
                        // Strings are a UInt16 byte length followed by that many UTF-8 bytes, so
                        // names are limited to 65535 bytes.
                        int nameLen = br.ReadUInt16();
                        string name = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
                        int parentIndex = br.ReadInt32();
                        Vector3 pos = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        // Quaternion components are stored in x, y, z, w order.
                        Quaternion rot = new Quaternion(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        Vector3 scale = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        bones[i] = new BoneDef { Name = name, ParentIndex = parentIndex, LocalPosition = pos, LocalRotation = rot, LocalScale = scale };
                    }

                    int materialCount = (int)br.ReadUInt32();
                    MaterialDef[] materials = new MaterialDef[materialCount];
                    for (int i = 0; i < materialCount; i++)
                    {
                        int nameLen = br.ReadUInt16();
                        string name = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
                        Color color = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        Color emission = new Color(br.ReadSingle(), br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                        int mainLen = br.ReadUInt16();
                        string mainTex = Encoding.UTF8.GetString(br.ReadBytes(mainLen));
                        int bumpLen = br.ReadUInt16();
                        string bumpTex = Encoding.UTF8.GetString(br.ReadBytes(bumpLen));
                        materials[i] = new MaterialDef { Name = name, Color = color, Emission = emission, MainTex = mainTex, BumpTex = bumpTex };
                    }

                    // Every submesh Mesh gets the full vertex, normal, UV, tangent, weight and
                    // bind-pose arrays, and only its triangle list differs. The index format
                    // depends on the total vertex count: 65535 vertices keeps UInt16, while 70000
                    // switches to UInt32.
                    Mesh[] subMeshes = new Mesh[subMeshCount];
                    var submeshIndexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
                    for (int i = 0; i < subMeshCount; i++)
                    {
                        // The index format is set in the initializer so it is already in place
                        // when the vertex arrays and triangles are assigned.
                        Mesh mesh = new Mesh { name = $"BondrewdSubMesh_{i}", indexFormat = submeshIndexFormat };
                        mesh.vertices = vertices;
                        mesh.normals = normals;
                        mesh.uv = uv;
                        mesh.tangents = tangents;
                        mesh.boneWeights = boneWeights;
                        mesh.bindposes = bindposes;
                        mesh.subMeshCount = 1;
                        mesh.SetTriangles(triangleGroups[i], 0);
                        mesh.RecalculateBounds();
                        UnityEngine.Object.DontDestroyOnLoad(mesh);
                        subMeshes[i] = mesh;
                    }

                    // Falls back to the built-in Standard shader when the first shader name is not
                    // found. The property names set below are those of the first shader.
                    Shader shader = Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard");
                    Material[] mats = new Material[materialCount];
                    for (int i = 0; i < materialCount; i++)
                    {
                        MaterialDef def = materials[i];
                        Material mat = new Material(shader) { name = def.Name, color = def.Color };
                        mat.SetFloat("_NormalStrength", 1.0f);
                        mat.SetFloat("_SpecularStrength", 0.25f);
                        mat.SetFloat("_Smoothness", 0.25f);

                        // LoadTexture returns null for a missing or undecodable file, and the
                        // material then keeps only its colour.
                        if (!string.IsNullOrEmpty(def.MainTex))
                        {
                            Texture2D tex = LoadTexture(def.MainTex, false, false);
                            if (tex != null) mat.SetTexture("_MainTex", tex);
                        }
                        if (!string.IsNullOrEmpty(def.BumpTex))
                        {
                            // Loaded in normal-map mode, which gives a linear, channel-rearranged
                            // copy rather than the raw image.
                            Texture2D tex = LoadTexture(def.BumpTex, false, true);
                            if (tex != null)
                            {
                                mat.SetTexture("_BumpMap", tex);
                                mat.EnableKeyword("_NORMALMAP");
                            }
                        }
                        // Emission turns on only when some RGB channel exceeds 0.01, and alpha is
                        // ignored. For example, (0, 0, 0.02) enables it, while (0.01, 0.01, 0.01)
                        // does not.
                        if (def.Emission.r > 0.01f || def.Emission.g > 0.01f || def.Emission.b > 0.01f)
                        {
                            mat.EnableKeyword("_EMISSION");
                            mat.SetColor("_EmColor", def.Emission);
                            mat.SetFloat("_EmPower", 1.5f);
                            // Every emissive material asks for the same file, so after the first
                            // load they all share one cached texture.
                            Texture2D tex = LoadTexture("Emission.png", false, false);
                            if (tex != null) mat.SetTexture("_EmTex", tex);
                        }

                        UnityEngine.Object.DontDestroyOnLoad(mat);
                        mats[i] = mat;
                    }

                    // The caches are assigned only after every mesh and material is built, so a
                    // failure partway through never leaves a partial cache behind.
                    _cachedSubMeshes = subMeshes;
                    _cachedBones = bones;
                    _cachedMaterials = mats;
                    BondrewdPlugin.Log?.LogInfo($"Loaded Bondrewd mesh ({vertexCount} verts, {boneCount} bones, {materialCount} materials).");
                    return true;
                }
            }
            catch (Exception ex)
            {
                BondrewdPlugin.Log?.LogError($"Failed to load bondrewd_body.bin: {ex}");
                return false;
            }
        }

        /// <summary>
        /// Replaces the prefab's visible model. It reads bind frames from the old renderers,
        /// destroys them, builds the new bone tree and part renderers, wires BondrewdBoneSync and
        /// then updates CharacterModel, the item anchors, the display rules and the skins.
        /// isDisplay adds display lights and skips the item-anchor and rule-set changes.
        /// </summary>
        public static void AttachToPrefab(GameObject prefab, bool isDisplay)
        {
            // EnsureLoaded already implies the caches are set. The null checks repeat that
            // condition before the arrays are used.
            if (!EnsureLoaded() || _cachedSubMeshes == null || _cachedBones == null || _cachedMaterials == null) return;

            Animator animator = prefab.GetComponentInChildren<Animator>(true);
            // The model root is the first Animator found, inactive ones included, or the prefab
            // itself when it has none.
            Transform modelTransform = animator != null ? animator.transform : prefab.transform;

            // Recover the world-space bind frame of every source bone by inverting the original mesh bind poses.
            Dictionary<Transform, Quaternion> bindWorldRotBySrcBone = new Dictionary<Transform, Quaternion>();
            Dictionary<Transform, Vector3> bindWorldPosBySrcBone = new Dictionary<Transform, Vector3>();
            // Only a renderer with at least 50 bones is used, and only if its transform has local
            // scale within 0.05 of one and local position within 0.05 of zero. Other renderers are
            // skipped.
            foreach (SkinnedMeshRenderer srcSmr in modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh srcMesh = srcSmr.sharedMesh;
                Transform[] srcBones = srcSmr.bones;
                if (srcMesh == null || srcBones == null || srcBones.Length < 50 || Vector3.Distance(srcSmr.transform.localScale, Vector3.one) > 0.05f || Vector3.Distance(srcSmr.transform.localPosition, Vector3.zero) > 0.05f) continue;

                Matrix4x4[] bindposes = srcMesh.bindposes;
                // The bind-pose count must equal the bone count, so index i in one array names the
                // same bone as index i in the other.
                if (bindposes == null || bindposes.Length != srcBones.Length) continue;

                Matrix4x4 rendererWorld = srcSmr.transform.localToWorldMatrix;
                int boneCount = Mathf.Min(srcBones.Length, bindposes.Length);
                for (int i = 0; i < boneCount; i++)
                {
                    Transform srcBone = srcBones[i];
                    if (srcBone == null || bindWorldRotBySrcBone.ContainsKey(srcBone)) continue;

                    // A bind pose is the bone's world-to-local matrix times the renderer's
                    // local-to-world matrix. Inverting it and multiplying by the renderer's world
                    // matrix gives the bone's world matrix at bind time.
                    Matrix4x4 boneBindWorld = rendererWorld * bindposes[i].inverse;
                    // Columns 1 and 2 are the bone's up and forward axes, and column 3 below is
                    // its bind position.
                    Vector3 yAxis = ((Vector3)boneBindWorld.GetColumn(1)).normalized;
                    Vector3 zAxis = ((Vector3)boneBindWorld.GetColumn(2)).normalized;
                    // Normalizing a zero vector leaves it zero, so this check drops bones whose
                    // bind matrix has a collapsed axis.
                    if (yAxis.sqrMagnitude <= 0.01f || zAxis.sqrMagnitude <= 0.01f) continue;

                    // LookRotation rebuilds a rotation whose forward and up match the bind axes.
                    // When a bone appears in more than one renderer, the first entry is kept
                    // because of the ContainsKey check.
                    bindWorldRotBySrcBone[srcBone] = Quaternion.LookRotation(zAxis, yAxis);
                    bindWorldPosBySrcBone[srcBone] = (Vector3)boneBindWorld.GetColumn(3);
                }

                // Stop at the first renderer that yielded bind frames.
                if (bindWorldRotBySrcBone.Count > 0) break;
            }

            // This must come after the bind-frame pass, which reads these renderers' meshes.
            // DestroyImmediate removes them now, so later GetComponent calls on the model no
            // longer see them.
            foreach (SkinnedMeshRenderer smr in modelTransform.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                UnityEngine.Object.DestroyImmediate(smr);
            foreach (MeshRenderer mr in modelTransform.GetComponentsInChildren<MeshRenderer>(true))
                UnityEngine.Object.DestroyImmediate(mr);

            // All generated bones and parts hang under this root. Its -90° X rotation and 1.15
            // scale therefore apply to the whole model.
            GameObject root = new GameObject("BondrewdVisuals");
            root.transform.SetParent(modelTransform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.Euler(-90f, 0f, 0f);
            // Scale up the model on every spawn, including the display prefab.
            root.transform.localScale = Vector3.one * 1.15f;

            // Bones are created first and parented in a second pass. This way a bone whose parent
            // comes later in the array still finds it.
            Transform[] boneTransforms = new Transform[_cachedBones.Length];
            for (int i = 0; i < _cachedBones.Length; i++)
            {
                boneTransforms[i] = new GameObject(_cachedBones[i].Name).transform;
            }

            for (int i = 0; i < _cachedBones.Length; i++)
            {
                BoneDef bd = _cachedBones[i];
                // A negative parent index, or one past the end of the array, attaches the bone to
                // the visuals root.
                Transform parent = bd.ParentIndex >= 0 && bd.ParentIndex < boneTransforms.Length
                    ? boneTransforms[bd.ParentIndex]
                    : root.transform;
                boneTransforms[i].SetParent(parent, false);
                boneTransforms[i].localPosition = bd.LocalPosition;
                boneTransforms[i].localRotation = bd.LocalRotation;
                boneTransforms[i].localScale = bd.LocalScale;
            }

            // Only as many parts as the shorter of the submesh and material arrays are built. Any
            // extra entries are ignored.
            int count = Math.Min(_cachedSubMeshes.Length, _cachedMaterials.Length);
            var rendererList = new List<SkinnedMeshRenderer>();
            var materialList = new List<Material>();
            GameObject hornsPartObject = null;

            for (int i = 0; i < count; i++)
            {
                // The material name is compared case-insensitively. The matching part gets its own
                // cloned, recoloured material, starts inactive and is handed to the sync
                // component. It is left out of the renderer lists, so no renderer info or skin
                // includes it.
                bool isHorns = string.Equals(_cachedMaterials[i].name, "Horns", StringComparison.OrdinalIgnoreCase);
                GameObject partObject = new GameObject("BondrewdPart_" + _cachedMaterials[i].name);
                partObject.transform.SetParent(root.transform, false);

                SkinnedMeshRenderer smr = partObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = _cachedSubMeshes[i];
                smr.bones = boneTransforms;
                // With no bones, the visuals root serves as the root bone.
                smr.rootBone = boneTransforms.Length > 0 ? boneTransforms[0] : root.transform;
                smr.sharedMaterial = _cachedMaterials[i];
                smr.updateWhenOffscreen = true;

                if (isHorns)
                {
                    Material blessedHorns = new Material(_cachedMaterials[i]);
                    blessedHorns.name = "Horns_Blessed";
                    blessedHorns.color = new Color(0.16f, 0.08f, 0.24f, 1f);
                    blessedHorns.EnableKeyword("_EMISSION");
                    blessedHorns.SetColor("_EmColor", new Color(0.95f, 0.22f, 1.45f, 1f));
                    blessedHorns.SetFloat("_EmPower", 2.2f);
                    UnityEngine.Object.DontDestroyOnLoad(blessedHorns);
                    smr.sharedMaterial = blessedHorns;
                    partObject.SetActive(false);
                    hornsPartObject = partObject;
                    continue;
                }

                rendererList.Add(smr);
                materialList.Add(_cachedMaterials[i]);
            }

            // Without an Animator, no sync component is added and the bones stay in the pose read
            // from the file.
            BondrewdBoneSync sync = animator != null
                ? root.AddComponent<BondrewdBoneSync>()
                : null;
            if (animator != null && sync != null)
            {
                sync.SetIsDisplay(isDisplay);
                sync.Initialize(animator, boneTransforms, bindWorldRotBySrcBone, bindWorldPosBySrcBone);
                sync.ConfigureExtras(hornsPartObject, rendererList.ToArray());
            }

            // Only the body prefab gets remapped item anchors. They use the bind rotations
            // collected from the old renderers.
            if (!isDisplay)
                AlignChildLocatorToBondrewdBones(modelTransform, boneTransforms, bindWorldRotBySrcBone);

            if (isDisplay)
            {
                // The three point lights are children of the model transform and exist only on the
                // display prefab.
                GameObject keyLight = new GameObject("BondrewdDisplayKeyLight");
                keyLight.transform.SetParent(modelTransform, false);
                keyLight.transform.localPosition = new Vector3(0.9f, 2.1f, 1.6f);
                Light keyLightComponent = keyLight.AddComponent<Light>();
                keyLightComponent.type = LightType.Point;
                keyLightComponent.color = new Color(0.88f, 0.92f, 1f);
                keyLightComponent.intensity = 2.6f;
                keyLightComponent.range = 6f;

                GameObject rimLight = new GameObject("BondrewdDisplayRimLight");
                rimLight.transform.SetParent(modelTransform, false);
                rimLight.transform.localPosition = new Vector3(-1.1f, 2.2f, -1.2f);
                Light rimLightComponent = rimLight.AddComponent<Light>();
                rimLightComponent.type = LightType.Point;
                rimLightComponent.color = new Color(0.55f, 0.25f, 1f);
                rimLightComponent.intensity = 3.2f;
                rimLightComponent.range = 5.5f;

                GameObject floorLight = new GameObject("BondrewdDisplayFloorLight");
                floorLight.transform.SetParent(modelTransform, false);
                floorLight.transform.localPosition = new Vector3(0f, 0.25f, 0.4f);
                Light floorLightComponent = floorLight.AddComponent<Light>();
                floorLightComponent.type = LightType.Point;
                floorLightComponent.color = new Color(0.55f, 0.25f, 1f);
                floorLightComponent.intensity = 1.45f;
                floorLightComponent.range = 4.5f;
            }

            // rendererList and materialList were filled in step, so entry i of each describes the
            // same part.
            CharacterModel characterModel = modelTransform.GetComponent<CharacterModel>();
            if (characterModel != null)
            {
                CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[rendererList.Count];
                for (int i = 0; i < rendererList.Count; i++)
                {
                    infos[i] = new CharacterModel.RendererInfo
                    {
                        renderer = rendererList[i],
                        defaultMaterial = materialList[i],
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        ignoreOverlays = false
                    };
                }
                characterModel.baseRendererInfos = infos;

                // The shared rule set is not changed in place. A calibrated copy replaces it on
                // the body prefab only.
                if (!isDisplay && characterModel.itemDisplayRuleSet != null)
                    characterModel.itemDisplayRuleSet = BuildCalibratedItemDisplayRuleSet(characterModel.itemDisplayRuleSet);

                ModelSkinController skinController = modelTransform.GetComponent<ModelSkinController>();
                if (skinController != null)
                {
                    // The display and body prefabs get different internal skin names but the same
                    // name tokens and icons.
                    SkinDef defaultSkin = CreateSkinDef(isDisplay ? "skinBondrewdDisplay" : "skinBondrewdDefault", "BONDREWD_SKIN_DEFAULT_NAME", "BondrewdPortrait.png", modelTransform.gameObject, infos);

                    // Each variant skin gets its own cloned materials, built over the same
                    // renderers as the default skin.
                    CharacterModel.RendererInfo[] crimsonInfos = BuildCrimsonRendererInfos(rendererList, materialList);
                    SkinDef crimsonSkin = CreateSkinDef(isDisplay ? "skinBondrewdCrimsonDisplay" : "skinBondrewdCrimson", "BONDREWD_SKIN_CRIMSON_NAME", "JacketIcon.png", modelTransform.gameObject, crimsonInfos);

                    CharacterModel.RendererInfo[] blessedInfos = BuildBlessedSovereignRendererInfos(rendererList, materialList);
                    SkinDef blessedSkin = CreateSkinDef(isDisplay ? "skinBondrewdBlessedDisplay" : "skinBondrewdBlessed", "BONDREWD_SKIN_BLESSED_NAME", "BlessingSkinIcon.png", modelTransform.gameObject, blessedInfos);

                    // The order is default, crimson, then blessed.
                    skinController.skins = new SkinDef[] { defaultSkin, crimsonSkin, blessedSkin };
                }
            }

            BondrewdPlugin.Log?.LogInfo("Attached Bondrewd model to " + (isDisplay ? "Display" : "Body") + " prefab.");
        }

        /// <summary>
        /// Reads ChildLocator's private transformPairs array by reflection. For each pair whose
        /// name has an ItemAnchorSpec and whose target bone exists, it creates an anchor under that
        /// bone and points the pair at it. Pairs without a match keep their original transform.
        /// </summary>
        private static void AlignChildLocatorToBondrewdBones(Transform modelTransform, Transform[] boneTransforms, Dictionary<Transform, Quaternion> bindWorldRotBySrcBone)
        {
            ChildLocator locator = modelTransform.GetComponent<ChildLocator>();
            if (locator == null) return;

            var bonesByName = new Dictionary<string, Transform>(StringComparer.Ordinal);
            // If two bones share a name, the later one wins.
            foreach (Transform t in boneTransforms) bonesByName[t.name] = t;

            var specsByChildName = new Dictionary<string, ItemAnchorSpec>(StringComparer.Ordinal);
            // Duplicate child names in ItemAnchorSpecs resolve to the last entry.
            foreach (ItemAnchorSpec s in ItemAnchorSpecs) specsByChildName[s.ChildName] = s;

            FieldInfo transformPairsField = typeof(ChildLocator).GetField("transformPairs", AnyInstanceFlags);
            // If the field, the array or either pair field cannot be found, the method returns
            // without changing the locator.
            Array pairs = transformPairsField?.GetValue(locator) as Array;
            Type pairType = pairs?.GetType().GetElementType();
            FieldInfo pairNameField = pairType?.GetField("name", AnyInstanceFlags);
            FieldInfo pairTransformField = pairType?.GetField("transform", AnyInstanceFlags);
            if (pairs == null || transformPairsField == null || pairNameField == null || pairTransformField == null) return;

            int remapped = 0;
            for (int i = 0; i < pairs.Length; i++)
            {
                // When the pair type is a struct, GetValue returns a boxed copy. The edited box is
                // therefore written back into the array with SetValue further down.
                object pair = pairs.GetValue(i);
                string childName = pairNameField.GetValue(pair) as string;
                Transform originalTransform = pairTransformField.GetValue(pair) as Transform;
                if (string.IsNullOrEmpty(childName) || originalTransform == null) continue;
                if (!specsByChildName.TryGetValue(childName, out ItemAnchorSpec spec) || !bonesByName.TryGetValue(spec.BondrewdBone, out Transform bondrewdBone)) continue;

                // The rotation falls back in this order: the bind rotation collected earlier, then
                // for "Base" a fixed frame whose forward points down relative to the model, and
                // otherwise the transform's current world rotation.
                if (!bindWorldRotBySrcBone.TryGetValue(originalTransform, out Quaternion originalBindWorldRot))
                    originalBindWorldRot = childName.Equals("Base", StringComparison.Ordinal)
                        ? modelTransform.rotation * Quaternion.LookRotation(-Vector3.up, Vector3.forward)
                        : originalTransform.rotation;

                GameObject anchorObj = new GameObject("ItemAnchor_" + spec.ChildName);
                Transform anchor = anchorObj.transform;
                anchor.SetParent(bondrewdBone, false);

                // Re-express the Captain-frame offset relative to the model's rotation.
                Quaternion captainLocal = Quaternion.Inverse(modelTransform.rotation) * originalBindWorldRot;
                Vector3 worldOffset = modelTransform.TransformVector(captainLocal * spec.OffsetInCaptainFrame);
                anchor.position = bondrewdBone.position + worldOffset;
                anchor.rotation = originalBindWorldRot;

                // Cancel the bone's world scale so the anchor ends up at the model's scale times the spec's scale.
                float modelScale = modelTransform.lossyScale.x;
                float boneScale = bondrewdBone.lossyScale.x;
                float relativeScale = boneScale > 0.0001f
                    ? spec.UniformScale * (modelScale / boneScale)
                    : spec.UniformScale;
                anchor.localScale = Vector3.one * relativeScale;

                pairTransformField.SetValue(pair, anchor);
                pairs.SetValue(pair, i);
                remapped++;
            }
            // The array is assigned back to the locator as well, in case the field getter returned
            // a copy rather than the stored array.
            transformPairsField.SetValue(locator, pairs);

            BondrewdPlugin.Log?.LogInfo($"Remapped {remapped} ChildLocator item-display anchors directly onto Bondrewd bones.");
        }

        /// <summary>
        /// Works on an instantiated copy, so the source rule set stays unchanged. Rules are
        /// calibrated in the key-asset groups and in the two named group arrays. Runtime values are
        /// regenerated only when the static runtimeDependenciesReady field can be read and is true;
        /// a missing field counts as false.
        /// </summary>
        private static ItemDisplayRuleSet BuildCalibratedItemDisplayRuleSet(ItemDisplayRuleSet source)
        {
            ItemDisplayRuleSet ruleSet = UnityEngine.Object.Instantiate(source);
            ruleSet.name = "idrsBondrewd";
            UnityEngine.Object.DontDestroyOnLoad(ruleSet);

            if (ruleSet.keyAssetRuleGroups != null)
            {
                // KeyAssetRuleGroup is copied out, given its calibrated rule group and stored into
                // a new array, which then replaces the old one.
                var groups = new ItemDisplayRuleSet.KeyAssetRuleGroup[ruleSet.keyAssetRuleGroups.Length];
                for (int i = 0; i < groups.Length; i++)
                {
                    ItemDisplayRuleSet.KeyAssetRuleGroup group = ruleSet.keyAssetRuleGroups[i];
                    group.displayRuleGroup = CalibrateRuleGroup(group.displayRuleGroup);
                    groups[i] = group;
                }
                ruleSet.keyAssetRuleGroups = groups;
            }

            CalibrateNamedRuleGroups(ruleSet, "namedItemRuleGroups");
            CalibrateNamedRuleGroups(ruleSet, "namedEquipmentRuleGroups");
            bool runtimeReady = typeof(ItemDisplayRuleSet).GetField("runtimeDependenciesReady", BindingFlags.Static | AnyInstanceFlags)?.GetValue(null) is bool r && r;
            if (runtimeReady) ruleSet.GenerateRuntimeValues();
            return ruleSet;
        }

        /// <summary>
        /// Reaches a group array by field name through reflection. A missing field, a null array or
        /// an empty array leaves the rule set as it is.
        /// </summary>
        private static void CalibrateNamedRuleGroups(ItemDisplayRuleSet ruleSet, string fieldName)
        {
            FieldInfo field = typeof(ItemDisplayRuleSet).GetField(fieldName, AnyInstanceFlags);
            var groups = field?.GetValue(ruleSet) as ItemDisplayRuleSet.NamedRuleGroup[];
            if (groups == null || groups.Length == 0) return;

            var calibrated = new ItemDisplayRuleSet.NamedRuleGroup[groups.Length];
            for (int i = 0; i < groups.Length; i++)
            {
                ItemDisplayRuleSet.NamedRuleGroup group = groups[i];
                group.displayRuleGroup = CalibrateRuleGroup(group.displayRuleGroup);
                calibrated[i] = group;
            }
            field.SetValue(ruleSet, calibrated);
        }

        /// <summary>
        /// An empty or null rule list is returned unchanged. Otherwise a new array of calibrated
        /// rules replaces the old one.
        /// </summary>
        private static DisplayRuleGroup CalibrateRuleGroup(DisplayRuleGroup group)
        {
            if (group.rules == null || group.rules.Length == 0) return group;
            ItemDisplayRule[] rules = new ItemDisplayRule[group.rules.Length];
            for (int i = 0; i < rules.Length; i++) rules[i] = CalibrateRuleForBondrewd(group.rules[i]);
            group.rules = rules;
            return group;
        }

        /// <summary>
        /// Only ParentedPrefab rules with a child name are changed. A few displays, identified by
        /// address GUID or prefab name, get fixed placements. All other rules have only localPos
        /// adjusted per child name, while their angles and scale are kept.
        /// </summary>
        private static ItemDisplayRule CalibrateRuleForBondrewd(ItemDisplayRule rule)
        {
            if (rule.ruleType != ItemDisplayRuleType.ParentedPrefab || string.IsNullOrEmpty(rule.childName)) return rule;

            // Either identifier may be null. MatchesDisplay accepts a match on either one.
            string followerGuid = rule.followerPrefabAddress != null ? rule.followerPrefabAddress.AssetGUID : null;
            string followerName = rule.followerPrefab != null ? rule.followerPrefab.name : null;

            if (MatchesDisplay(followerGuid, followerName, "8d521eec533d0d247b4b91d3fb0e3899", "DisplayGlasses") ||
                MatchesDisplay(followerGuid, followerName, "5a4196c3380b45e409ff79d4171bb6cc", "DisplayGlassesVoid"))
            {
                // Fixed placement for the glasses displays.
                rule.localPos = new Vector3(-0.002f, 0.072f, 0.185f);
                rule.localAngles = new Vector3(5f, 0f, 0f);
                rule.localScale *= 1.18f;
                return rule;
            }

            // These placements apply only when the rule is parented to HandL. The same displays on
            // other children fall through to the general adjustments.
            if (rule.childName == "HandL" &&
                (MatchesDisplay(followerGuid, followerName, "18f21562eeb9eaa45bf1df9f31cc1d3c", "DisplayHelpWake") ||
                 MatchesDisplay(followerGuid, followerName, "d31bff1c6d0e3ff4dae2ed0e0c643e95", "DisplayHexHaunting")))
            {
                rule.localPos = new Vector3(0.032f, 0.085f, -0.015f);
                return rule;
            }

            if (rule.childName == "UpperArmR" && MatchesDisplay(followerGuid, followerName, "36267534a61415d43915a66824c4dae8", "DisplayLightningArmRight"))
            {
                rule.localPos = new Vector3(-0.145f, -0.035f, 0.115f);
                rule.localScale *= 0.9f;
                return rule;
            }

            // Child names without a case below, such as the hands, legs, feet or Neck, are
            // returned unchanged.
            Vector3 p = rule.localPos;
            switch (rule.childName)
            {
                case "Head":
                    // The three Head checks run in sequence on the updated value. A position
                    // raised here to y 0.205 then fails the y ≤ 0.19 test of the third check. For
                    // example, y 0.15 becomes 0.205.
                    if (Mathf.Abs(p.x) < 0.035f && p.z >= -0.09f && p.z <= 0.10f && p.y > 0.12f && p.y < 0.22f)
                        p.y = Mathf.Max(p.y, 0.205f);
                    // This band is pushed 0.048 outward on its own side. For example, x −0.08
                    // becomes −0.128.
                    if (Mathf.Abs(p.x) > 0.045f && Mathf.Abs(p.x) < 0.13f && p.y > -0.020f && p.y < 0.22f && Mathf.Abs(p.z) < 0.14f)
                        p.x += Mathf.Sign(p.x) * 0.048f;
                    // Front z values between 0.050 and 0.175 are remapped into [0.175, 0.195). For
                    // example, z 0.10 becomes 0.175 + 0.05 × 0.16 = 0.183.
                    if (Mathf.Abs(p.x) < 0.045f && p.z > 0.050f && p.z < 0.175f && p.y >= 0.020f && p.y <= 0.19f)
                        p.z = 0.175f + (p.z - 0.050f) * 0.16f;
                    // Example: z 0.34 becomes 0.24 + 0.10 × 0.35 = 0.275.
                    p.z = CompressAbove(p.z, 0.24f, 0.35f);
                    break;
                case "Chest":
                    p.z = CompressBelow(p.z, -0.18f, 0.25f);
                    p.x = CompressSymmetric(p.x, 0.22f, 0.30f);
                    p.y = CompressAbove(p.y, 0.36f, 0.28f);
                    // After compression, positions near the centre line whose z lies between 0.12
                    // and 0.205 snap forward to exactly 0.205.
                    if (Mathf.Abs(p.x) < 0.055f && p.y >= 0.14f && p.y <= 0.27f && p.z >= 0.12f && p.z < 0.205f)
                        p.z = 0.205f;
                    break;
                case "Stomach":
                    p.z = CompressBelow(p.z, -0.15f, 0.25f);
                    p.z = CompressAbove(p.z, 0.18f, 0.35f);
                    p.x = CompressSymmetric(p.x, 0.22f, 0.30f);
                    break;
                case "Pelvis":
                    p.x = CompressSymmetric(p.x, 0.24f, 0.35f);
                    p.z = CompressAbove(p.z, 0.18f, 0.35f);
                    break;
                case "UpperArmL":
                case "UpperArmR":
                case "LowerArmL":
                case "LowerArmR":
                    // Only the x/z distance from the bone axis is compressed; y is kept. Example:
                    // a radius of 0.2 scales by (0.125 + 0.075 × 0.30) / 0.2 = 0.7375, giving a
                    // radius of 0.1475.
                    float radius = Mathf.Sqrt(p.x * p.x + p.z * p.z);
                    if (radius > 0.125f)
                    {
                        float scale = (0.125f + (radius - 0.125f) * 0.30f) / radius;
                        p.x *= scale;
                        p.z *= scale;
                    }
                    break;
            }

            rule.localPos = p;
            return rule;
        }

        /// <summary>
        /// The GUID comparison ignores case and fails when guid is null. The name test is a
        /// case-insensitive prefix match, so a prefab named "DisplayGlassesVoid" also matches the
        /// target "DisplayGlasses".
        /// </summary>
        private static bool MatchesDisplay(string guid, string prefabName, string targetGuid, string targetName)
        {
            return string.Equals(guid, targetGuid, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(prefabName) && prefabName.StartsWith(targetName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The value is unchanged up to the limit, and only the excess is scaled. The result is
        /// continuous at the limit. Example: 0.5 with limit 0.36 and factor 0.28 gives 0.36 + 0.14
        /// × 0.28 = 0.3992.
        /// </summary>
        private static float CompressAbove(float value, float limit, float factor)
        {
            return value <= limit ? value : limit + (value - limit) * factor;
        }

        /// <summary>
        /// This mirrors CompressAbove for values under the limit. Example: −0.3 with limit −0.18
        /// and factor 0.25 gives −0.18 + (−0.12 × 0.25) = −0.21.
        /// </summary>
        private static float CompressBelow(float value, float limit, float factor)
        {
            return value >= limit ? value : limit + (value - limit) * factor;
        }

        /// <summary>
        /// Compresses the magnitude and keeps the sign. Example: −0.4 with absLimit 0.22 and factor
        /// 0.30 gives −(0.22 + 0.18 × 0.30) = −0.274.
        /// </summary>
        private static float CompressSymmetric(float value, float absLimit, float factor)
        {
            return Mathf.Abs(value) <= absLimit ? value : Mathf.Sign(value) * (absLimit + (Mathf.Abs(value) - absLimit) * factor);
        }

        /// <summary>
        /// Builds an unparented, tinted copy of the model in a fixed pose at the given position and
        /// rotation. It has no Animator, sync component or horns part. It returns null when the
        /// model cannot be loaded, and the caller owns the returned object.
        /// </summary>
        public static GameObject CreateUmbraHandVisual(Vector3 position, Quaternion rotation)
        {
            if (!EnsureLoaded() || _cachedSubMeshes == null || _cachedBones == null || _cachedMaterials == null) return null;

            GameObject container = new GameObject("BondrewdUmbraHand");
            container.transform.position = position;
            // Uses the same −90° X correction and 1.15 scale as the visuals root in
            // AttachToPrefab.
            container.transform.rotation = rotation * Quaternion.Euler(-90f, 0f, 0f);
            container.transform.localScale = Vector3.one * 1.15f;

            GameObject glow = new GameObject("UmbraGlow");
            glow.transform.SetParent(container.transform, false);
            glow.transform.localPosition = new Vector3(0f, 0f, 1.3f);
            Light glowLight = glow.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = new Color(0.65f, 0.2f, 1f);
            glowLight.intensity = 3.0f;
            glowLight.range = 5.5f;

            // Bones are built in the same two passes as in AttachToPrefab, with the container as
            // the fallback parent.
            Transform[] bones = new Transform[_cachedBones.Length];
            for (int i = 0; i < _cachedBones.Length; i++)
            {
                bones[i] = new GameObject(_cachedBones[i].Name).transform;
            }
            for (int i = 0; i < _cachedBones.Length; i++)
            {
                BoneDef bd = _cachedBones[i];
                Transform parent = bd.ParentIndex >= 0 && bd.ParentIndex < bones.Length ? bones[bd.ParentIndex] : container.transform;
                bones[i].SetParent(parent, false);
                bones[i].localPosition = bd.LocalPosition;
                bones[i].localRotation = bd.LocalRotation;
                bones[i].localScale = bd.LocalScale;
            }

            int count = Math.Min(_cachedSubMeshes.Length, _cachedMaterials.Length);
            for (int i = 0; i < count; i++)
            {
                if (string.Equals(_cachedMaterials[i].name, "Horns", StringComparison.OrdinalIgnoreCase)) continue;

                GameObject partObject = new GameObject("UmbraPart_" + _cachedMaterials[i].name);
                partObject.transform.SetParent(container.transform, false);

                SkinnedMeshRenderer smr = partObject.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = _cachedSubMeshes[i];
                smr.bones = bones;
                smr.rootBone = bones.Length > 0 ? bones[0] : container.transform;

                // Each call clones a new tinted material per part, so the cached materials are
                // never changed.
                Material mat = new Material(_cachedMaterials[i]);
                mat.color = new Color(0.55f, 0.45f, 0.75f, 1f);
                smr.sharedMaterial = mat;
                smr.updateWhenOffscreen = true;
            }

            var bonesByName = new Dictionary<string, Transform>(StringComparer.Ordinal);
            foreach (Transform t in bones) bonesByName[t.name] = t;

            // Pose the arms relative to the aim direction.
            Vector3 aimForward = rotation * Vector3.forward;
            // Each rotation is premultiplied in world space. The upper arm is set before its lower
            // arm, so the lower arm first inherits the parent's change and then adds its own.
            Vector3 aimRight = rotation * Vector3.right;
            if (bonesByName.TryGetValue("UpperArm.L", out Transform upperArmLeft))
                upperArmLeft.rotation = Quaternion.AngleAxis(34f, aimForward) * Quaternion.AngleAxis(-10f, aimRight) * upperArmLeft.rotation;
            if (bonesByName.TryGetValue("LowerArm.L", out Transform lowerArmLeft))
                lowerArmLeft.rotation = Quaternion.AngleAxis(-24f, aimRight) * lowerArmLeft.rotation;
            if (bonesByName.TryGetValue("UpperArm.R", out Transform upperArmRight))
                upperArmRight.rotation = Quaternion.AngleAxis(-30f, aimForward) * Quaternion.AngleAxis(-38f, aimRight) * upperArmRight.rotation;
            if (bonesByName.TryGetValue("LowerArm.R", out Transform lowerArmRight))
                lowerArmRight.rotation = Quaternion.AngleAxis(-45f, aimRight) * lowerArmRight.rotation;

            // Finger bones named in BondrewdBoneSync.FingerCurlBones that exist in this skeleton
            // rotate +24° about the aim direction for ".L" names and −24° for all others.
            foreach (string fingerBoneName in BondrewdBoneSync.FingerCurlBones)
            {
                if (!bonesByName.TryGetValue(fingerBoneName, out Transform finger)) continue;
                float lateralSign = fingerBoneName.EndsWith(".L", StringComparison.Ordinal) ? 1f : -1f;
                finger.rotation = Quaternion.AngleAxis(24f * lateralSign, aimForward) * finger.rotation;
            }

            return container;
        }

        /// <summary>
        /// Puts the renderer infos into a new SkinDefParams with empty replacement and activation
        /// arrays. A SkinDef with no base skins references it and is baked once every field is set.
        /// The icon is null when the sprite file is missing.
        /// </summary>
        private static SkinDef CreateSkinDef(string name, string nameToken, string iconFile, GameObject rootObject, CharacterModel.RendererInfo[] rendererInfos)
        {
            SkinDefParams skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinDefParams.name = name + "_Params";
            skinDefParams.rendererInfos = rendererInfos;
            skinDefParams.meshReplacements = Array.Empty<SkinDefParams.MeshReplacement>();
            skinDefParams.gameObjectActivations = Array.Empty<SkinDefParams.GameObjectActivation>();
            skinDefParams.projectileGhostReplacements = Array.Empty<SkinDefParams.ProjectileGhostReplacement>();
            skinDefParams.minionSkinReplacements = Array.Empty<SkinDefParams.MinionSkinReplacement>();
            UnityEngine.Object.DontDestroyOnLoad(skinDefParams);

            SkinDef skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = name;
            skin.nameToken = nameToken;
            skin.icon = LoadSprite(iconFile);
            skin.rootObject = rootObject;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.skinDefParams = skinDefParams;

            skin.Bake();
            UnityEngine.Object.DontDestroyOnLoad(skin);
            return skin;
        }

        /// <summary>
        /// Clones every listed material with a "_Crimson" suffix. Top gets the crimson top texture.
        /// Head and Whistle get the devices texture, and Head also gets a new emission colour.
        /// Other parts, or any part whose texture failed to load, keep the cloned original
        /// appearance.
        /// </summary>
        private static CharacterModel.RendererInfo[] BuildCrimsonRendererInfos(List<SkinnedMeshRenderer> renderers, List<Material> baseMaterials)
        {
            Texture2D crimsonTop = LoadTexture("Bondrewd5Colorful_Top_AlbedoTransparency.png", false, false);
            Texture2D crimsonDevices = LoadTexture("Bondrewd5Colorful_Devices_AlbedoTransparency.png", false, false);

            CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[renderers.Count];
            for (int i = 0; i < renderers.Count; i++)
            {
                Material original = baseMaterials[i];
                Material mat = new Material(original);
                mat.name = original.name + "_Crimson";

                if (original.name == "Top" && crimsonTop != null)
                {
                    mat.SetTexture("_MainTex", crimsonTop);
                }
                else if (original.name == "Head" || original.name == "Whistle")
                {
                    if (crimsonDevices != null)
                    {
                        mat.SetTexture("_MainTex", crimsonDevices);
                        if (original.name == "Head")
                        {
                            mat.SetColor("_EmColor", new Color(1.6f, 0.12f, 0.25f, 1f));
                        }
                    }
                }

                UnityEngine.Object.DontDestroyOnLoad(mat);
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = renderers[i],
                    defaultMaterial = mat,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }

            return infos;
        }

        /// <summary>
        /// Works like BuildCrimsonRendererInfos with "_Blessed" textures and a different Head
        /// emission colour, and it also retextures Bottom.
        /// </summary>
        private static CharacterModel.RendererInfo[] BuildBlessedSovereignRendererInfos(List<SkinnedMeshRenderer> renderers, List<Material> baseMaterials)
        {
            Texture2D blessedTop = LoadTexture("Bondrewd5Blessed_Top_AlbedoTransparency.png", false, false);
            Texture2D blessedDevices = LoadTexture("Bondrewd5Blessed_Devices_AlbedoTransparency.png", false, false);
            Texture2D blessedBottom = LoadTexture("Bondrewd5Blessed_Bottom_AlbedoTransparency.png", false, false);

            CharacterModel.RendererInfo[] infos = new CharacterModel.RendererInfo[renderers.Count];
            for (int i = 0; i < renderers.Count; i++)
            {
                Material original = baseMaterials[i];
                Material mat = new Material(original);
                mat.name = original.name + "_Blessed";

                if (original.name == "Top" && blessedTop != null)
                {
                    mat.SetTexture("_MainTex", blessedTop);
                }
                else if (original.name == "Head" || original.name == "Whistle")
                {
                    if (blessedDevices != null)
                    {
                        mat.SetTexture("_MainTex", blessedDevices);
                        if (original.name == "Head")
                        {
                            mat.SetColor("_EmColor", new Color(1.75f, 1.25f, 0.35f, 1f));
                        }
                    }
                }
                else if (original.name == "Bottom" && blessedBottom != null)
                {
                    mat.SetTexture("_MainTex", blessedBottom);
                }

                UnityEngine.Object.DontDestroyOnLoad(mat);
                infos[i] = new CharacterModel.RendererInfo
                {
                    renderer = renderers[i],
                    defaultMaterial = mat,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false
                };
            }

            return infos;
        }

        public static Texture2D LoadTexture(string fileName, bool isUi = false, bool isNormalMap = false)
        {
            // Example: "Foo.png" loaded as UI is cached under "ui:Foo.png". If isUi and
            // isNormalMap are both true, the UI key is used, but the texture is still processed as
            // a normal map.
            string cacheKey = isUi ? "ui:" + fileName : isNormalMap ? "nrm:" + fileName : fileName;
            if (TextureCache.TryGetValue(cacheKey, out Texture2D cached)) return cached;

            string path = ResolveTexturePath(fileName);
            // Missing files and failed decodes are not cached, so every later call tries the disk
            // again.
            if (path == null) return null;

            byte[] data = File.ReadAllBytes(path);
            // The 2×2 size is only a placeholder that LoadImage replaces. Mipmaps are off only for
            // UI textures, and the linear flag follows isNormalMap.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, isUi ? false : true, isNormalMap);
            if (tex.LoadImage(data))
            {
                if (isNormalMap)
                {
                    // Move the tangent X/Y from R/G into A/G and fill R and B with 255.
                    Color32[] pixels = tex.GetPixels32();
                    for (int i = 0; i < pixels.Length; i++)
                    {
                        Color32 p = pixels[i];
                        pixels[i] = new Color32(255, p.g, 255, p.r);
                    }
                    // The swizzled pixels go into a new linear, mipmapped RGBA32 texture, and the
                    // decoded original is destroyed.
                    Texture2D nrm = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, true, true);
                    nrm.SetPixels32(pixels);
                    nrm.Apply(updateMipmaps: true, makeNoLongerReadable: false);
                    UnityEngine.Object.Destroy(tex);
                    tex = nrm;
                }
                tex.name = fileName;
                // UI textures use bilinear filtering, clamping and anisotropy 1. All others use
                // trilinear filtering, repeat wrapping and anisotropy 8.
                tex.filterMode = isUi ? FilterMode.Bilinear : FilterMode.Trilinear;
                tex.wrapMode = isUi ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                tex.anisoLevel = isUi ? 1 : 8;
                UnityEngine.Object.DontDestroyOnLoad(tex);
                TextureCache[cacheKey] = tex;
                return tex;
            }
            return null;
        }

        /// <summary>
        /// Looks in Assets/Textures under the plugin directory. It tries the exact name first, then
        /// the same stem with ".jpg" (so "Emission.png" can fall back to "Emission.jpg"), and
        /// returns null if neither exists.
        /// </summary>
        private static string ResolveTexturePath(string fileName)
        {
            string directory = Path.Combine(BondrewdPlugin.PluginDirectory, "Assets", "Textures");
            string exact = Path.Combine(directory, fileName);
            if (File.Exists(exact)) return exact;
            string jpgFallback = Path.Combine(directory, Path.GetFileNameWithoutExtension(fileName) + ".jpg");
            return File.Exists(jpgFallback) ? jpgFallback : null;
        }

        /// <summary>
        /// Loads the texture in UI mode, which is cached. A new full-size Sprite with a centred
        /// pivot is still created on every call. Returns null when the texture cannot be loaded.
        /// </summary>
        public static Sprite LoadSprite(string fileName)
        {
            Texture2D tex = LoadTexture(fileName, true);
            if (tex == null) return null;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            UnityEngine.Object.DontDestroyOnLoad(sprite);
            return sprite;
        }
    }
}
