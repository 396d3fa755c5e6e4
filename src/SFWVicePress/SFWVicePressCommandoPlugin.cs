/*
 * Adds an extra skin to the CommandoBody prefab and, whenever that skin is applied to a model,
 * attaches six accessory prefabs that move with DynamicBone physics. At startup the plugin hooks
 * SkinDef.Apply and Language.LoadStrings, loads an embedded asset bundle, and builds the accessory
 * templates. Once the body catalog is ready it registers the new SkinDef. Each later SkinDef.Apply
 * runs the original first. If the skin is this one, a copy of every template is instantiated on
 * the model and recorded in ModifiedObjects; if another skin is applied, the recorded objects,
 * bones and colliders are taken off again.
 */
using BepInEx;
using System.Linq;
using UnityEngine;
using RoR2;
using System.Reflection;
using System;
using System.Collections.Generic;
using RoR2.Skills;
using System.IO;
using MonoMod.RuntimeDetour;
using MonoMod.RuntimeDetour.HookGen;
using RuneFoxMods;
using UnityEngine.Rendering;

namespace SFWVicePressCommando
{

    [BepInPlugin("com.PrinoLor.SFWVicePressCommando", "SFWVicePressCommando", "1.0.0")]
    public class SFWVicePressCommandoPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Shared accessory templates, filled once by AfterStart. They are never instantiated
        /// directly; ApplySkinModifications works on a copy of each.
        /// </summary>
        private static List<Modification> ModificationList = new List<Modification>();
        private Modification Buckle;
        private Modification Buldge;
        private Modification Butt;
        private Modification Collar;
        private Modification Holsters;
        private Modification TubeBase;
        /// <summary>
        /// Maps each model that currently carries accessories to the record of what was added to
        /// it. Its keys are what stops a second Apply of the same skin from adding everything
        /// twice.
        /// </summary>
        private static Dictionary<GameObject, AppliedModifications> ModifiedObjects = new Dictionary<GameObject, AppliedModifications>();

        /// <summary>
        /// Set by ApplySkinModifications to the model that most recently received accessories.
        /// </summary>
        private static GameObject LastModelObject;
        private static AssetBundle assetBundle;
        /// <summary>
        /// The SkinDef built by AddCommandoBodySFWVicePressSkin. SkinDefApply compares against it
        /// by reference to recognise this skin.
        /// </summary>
        public static SkinDef SkinDef1
        {
            get; private set;
        }

        /// <summary>
        /// Detour for SkinDef.Apply; orig is the game's own method. The base skin is applied first,
        /// so accessories are added to or removed from a model that already carries the chosen
        /// skin's meshes and materials. Any exception is logged instead of passed back to the
        /// game's caller.
        /// </summary>
        private static void SkinDefApply(Action<SkinDef, GameObject> orig, SkinDef self, GameObject modelObject)
        {
            orig(self, modelObject);
            // Models destroyed by the game are pruned first, so the lookup below cannot match a
            // dead key.
            RemoveInvalidModelObjects();

            AppliedModifications mods;
            ModifiedObjects.TryGetValue(modelObject, out mods);
            try
            {
                // Another skin is being applied. Accessories left from an earlier use of this skin
                // are removed, and ClearSkinModifications also drops the dictionary entry.
                if (self != SkinDef1)
                {
                    if (mods != null)
                        ClearSkinModifications(modelObject, mods);

                    return;
                }

                // Accessories are added only when the model has no record yet. Applying this skin
                // again to an already modified model changes nothing.
                if (mods == null)
                {
                    mods = new AppliedModifications();
                    ModifiedObjects.Add(modelObject, mods);
                    ApplySkinModifications(modelObject, mods);
                }
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"An error occured while adding accessories to a skin");
                InstanceLogger.LogError(e);
            }
        }


        /// <summary>
        /// A destroyed Unity object converts to false, so this selects dead keys. They are copied
        /// with ToList first because removing entries while enumerating Keys would throw.
        /// </summary>
        private static void RemoveInvalidModelObjects()
        {
            foreach (var obj in ModifiedObjects.Keys.Where((el) => !el).ToList())
            {
                ModifiedObjects.Remove(obj);
            }
        }

        /// <summary>
        /// Undoes ApplySkinModifications for one model and forgets the model. Base-model
        /// modifications are popped newest first: each one removes boneCount bones at its saved
        /// boneIndex, and that index is only right once every bone insertion made after it has been
        /// removed again.
        /// </summary>
        private static void ClearSkinModifications(GameObject modelObject, AppliedModifications modifications)

        {
            while(modifications.BaseModelModifications.Count != 0)
            {
                var modification = modifications.BaseModelModifications.Pop();
                clearModification(modification, modelObject, modifications);
            }
            // Every modification was also added to OtherModifications, so entries cleared by the
            // first loop are already gone. This loop advances only because clearModification
            // removes index 0 from the list each time.
            while (modifications.OtherModifications.Count != 0)
            {
                clearModification(modifications.OtherModifications[0], modelObject, modifications);
            }

            ModifiedObjects.Remove(modelObject);
        }


        /// <summary>
        /// Each template is copied before use, so the instance, bone and collider fields written
        /// below belong to this model alone and the shared templates stay untouched.
        /// </summary>
        private static void ApplySkinModifications(GameObject modelObject, AppliedModifications modifications)
        {
            var characterModel = modelObject.GetComponent<CharacterModel>();

            LastModelObject = modelObject;

            foreach (Modification mod in ModificationList)
            {
                ApplyModification(modelObject, characterModel, mod.Copy(), modifications);
            }
        }

        /// <summary>
        /// Instantiates one accessory on the model, adds and configures a DynamicBone plus its
        /// colliders, and appends the accessory's skinned renderers to the CharacterModel. Every
        /// object created is stored on the modification so clearModification can destroy it later.
        /// </summary>
        private static void ApplyModification(GameObject modelObject, CharacterModel characterModel, Modification modification, AppliedModifications modifications)
        {
            string parent = modification.parentname;
            Transform attachTo =Utils.FindChildInTree(modelObject.transform, parent);

            // Pre Set Init
            // affectsbasemodel is handled in the Instance ifs

            // Instance  ------------------------------------------------ 
            //targeting base model
            GameObject inst;
            if (modification.affectsbasemodel)
            {
                // With worldPositionStays false, the prefab keeps its own local position and
                // rotation relative to the bone it is attached to.
                inst = GameObject.Instantiate(modification.prefab, attachTo, false);
                inst.name = Utils.RemoveCloneNaming(inst.name);

                // .instance = object
                modification.instance = inst;
                modification.inst_armature = inst; // do not move

                // Set Base Model Bone Array
                var baseskinrend = GetBaseSkinRenderers(modelObject);
                // Only renderer 0's bone array is read, and the result is written to every base
                // renderer. All base renderers must therefore share one bone order.
                var BoneList = baseskinrend[0].bones.ToList();
                int i = FindBoneIndex2(attachTo, BoneList); // does not work 100% of the time
                var NewBoneChain = BoneArrayBuilder(modification.instance.transform);
                // The accessory's bones are spliced in as one contiguous block. Index and count
                // are saved so clearModification can cut out exactly that block again.
                BoneList.InsertRange(i, NewBoneChain);

                //save index for cleanup
                modification.boneIndex = i;
                modification.boneCount = NewBoneChain.Length;

                foreach (SkinnedMeshRenderer smr in baseskinrend)
                {
                    // The bones property is replaced as a whole array, so the edited list has to
                    // be assigned back to each renderer.
                    smr.bones = BoneList.ToArray(); 
                }

                modifications.BaseModelModifications.Push(modification);
            }
            else
            {
                // Create Instance 
                inst = GameObject.Instantiate(modification.prefab, modelObject.transform, false);
                inst.name = Utils.RemoveCloneNaming(inst.name);
                modification.instance = inst;
                // Only the armature is moved under the body bone. The instance root, with its
                // mesh, stays a child of the model root.
                var armature = GetArmature(inst);
                armature.transform.SetParent(attachTo, false);
                modification.inst_armature = armature.gameObject;
            }
            //Instance should be done now


            //DYNAMIC BONE
            modification.instance = inst;

            //make DB
            var DB = modification.instance.AddComponent<DynamicBone>();

            modification.inst_dynamicBone = DB;

            //set colliders
            List<DynamicBoneCollider> colliders = new List<DynamicBoneCollider>();

            // One collider is created on the body bone named by each collider entry. They are kept
            // in a fresh list, which also replaces the list reference shared with the template by
            // the shallow copy.
            foreach (var collider_data in modification.dynamicBoneData.m_Colliders)
            {
                Transform t = Utils.FindChildInTree(modelObject.transform, collider_data.m_parent_name);
                DynamicBoneCollider DBC = t.gameObject.AddComponent<DynamicBoneCollider>();
                DBC.m_Direction = collider_data.m_Direction;
                DBC.m_Center = collider_data.m_Center;
                DBC.m_Bound = collider_data.m_Bound;
                DBC.m_Radius = collider_data.m_Radius;
                DBC.m_Height = collider_data.m_Height;

                colliders.Add(DBC);
            }
            modification.inst_DB_colliders = colliders;

            // Set DB Settings
            var root = Utils.FindChildInTree(modification.inst_armature.transform, modification.dynamicBoneData.m_Root);
            DB.m_Root = root;
            DB.m_Damping = modification.dynamicBoneData.m_Damping;
            DB.m_DampingDistrib = modification.dynamicBoneData.m_DampingDistrib;
            DB.m_Elasticity = modification.dynamicBoneData.m_Elasticity;
            DB.m_ElasticityDistrib = modification.dynamicBoneData.m_ElasticityDistrib;
            DB.m_Stiffness = modification.dynamicBoneData.m_Stiffness;
            DB.m_StiffnessDistrib = modification.dynamicBoneData.m_StiffnessDistrib;
            DB.m_Inert = modification.dynamicBoneData.m_Inert;
            DB.m_InertDistrib = modification.dynamicBoneData.m_InertDistrib;
            DB.m_Radius = modification.dynamicBoneData.m_Radius;
            DB.m_RadiusDistrib = modification.dynamicBoneData.m_RadiusDistrib;
            DB.m_EndLength = modification.dynamicBoneData.m_EndLength;
            DB.m_EndOffset = modification.dynamicBoneData.m_EndOffset;
            DB.m_Gravity = modification.dynamicBoneData.m_Gravity;
            DB.m_Force = modification.dynamicBoneData.m_Force;
            DB.m_Colliders = colliders;
            DB.m_Exclusions = new List<Transform>();
            // Exclusion names are searched only under the physics root. Names that are not found
            // are logged and skipped, not treated as errors.
            foreach (var exclusion in modification.dynamicBoneData.m_Exclusions)
            {
                var ex_t = Utils.FindChildInTree(root, exclusion);
                if (ex_t != null) DB.m_Exclusions.Add(ex_t);
                else Debug.Log("Tried to exclude a transform that could not be found");
            }
            DB.m_FreezeAxis = modification.dynamicBoneData.m_FreezeAxis;

            //DYNAMIC BONE DONE


            // make the mesh rendered by the renderer

            SkinnedMeshRenderer[] skinnedMeshRenderers = inst.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            
            // The renderer array grows by the number of skinned renderers found, including
            // inactive ones. The new slots are at the end.
            if(skinnedMeshRenderers.Length != 0 )
            Array.Resize(ref characterModel.baseRendererInfos, characterModel.baseRendererInfos.Length + skinnedMeshRenderers.Length);
            
            if (skinnedMeshRenderers.Length != 0)
            {
                // With 5 existing infos and 2 renderers, the array becomes 7 long. reverse_count 2
                // fills slot 7-2=5 with renderer 0, then reverse_count 1 fills slot 6 with
                // renderer 1, so renderers are appended in their found order.
                int reverse_count = skinnedMeshRenderers.Length;
                foreach (var skinrend in skinnedMeshRenderers)
                {
                    
                    characterModel.baseRendererInfos[characterModel.baseRendererInfos.Length - reverse_count] = new CharacterModel.RendererInfo
                    {
                        
                        renderer = skinnedMeshRenderers[skinnedMeshRenderers.Length - reverse_count], // keep reverse
                        ignoreOverlays = false,
                        defaultShadowCastingMode = ShadowCastingMode.On,
                        defaultMaterial = skinrend.sharedMaterial
                    };
                    reverse_count -= 1;
                }
            }
            
            // Every modification is listed here, including base-model ones that were also pushed
            // onto the stack.
            modifications.OtherModifications.Add(modification);
            // mesh done

        }
        /// <summary>
        /// Destroys what ApplyModification created for one modification and removes it from
        /// OtherModifications. Unity's Destroy takes effect at the end of the frame, not
        /// immediately.
        /// </summary>
        private static void clearModification(Modification modification, GameObject modelObject, AppliedModifications modifications)
        {
            // Remove Colliders
            foreach (var collider in modification.inst_DB_colliders)
            {
                Destroy(collider);

            }

            // The saved boneIndex still lines up only because ClearSkinModifications clears
            // base-model modifications in reverse order of insertion.
            if (modification.affectsbasemodel) {
                // removed added bones
                var baseskinrend = GetBaseSkinRenderers(modelObject);
                var BoneList = baseskinrend[0].bones.ToList();
                BoneList.RemoveRange(modification.boneIndex, modification.boneCount);
                foreach (SkinnedMeshRenderer smr in baseskinrend)
                {
                    smr.bones = BoneList.ToArray();
                }
            }


            Destroy(modification.inst_dynamicBone);
            Destroy(modification.inst_armature);
            Destroy(modification.instance);

            // If the entry is not found, only an error is logged.
            var success = modifications.OtherModifications.Remove(modification);
            if (!success) InstanceLogger.LogError("Skin Modification was not removed");
        }

        /// <summary>
        /// Recursively picks the index of the next bone after targetBone's subtree. A parent named
        /// with "Armature" means the top of the tree, so the bone goes at the end of the list. For
        /// the last sibling, the search moves up to the parent. Otherwise it uses the next
        /// sibling's position, and if that sibling is not in the list, it searches onward from that
        /// sibling.
        /// </summary>
        private static int FindBoneIndex(Transform targetBone, List<Transform> BoneList)
        {

            if (targetBone.parent.name.Contains("Armature")) // if has no parent
            {
                return BoneList.Count;
            }

            var parentbone = targetBone.parent;
            int siblingIndex = targetBone.GetSiblingIndex();
            int totalcount = parentbone.childCount;

            if (siblingIndex == totalcount - 1)
            {
                return FindBoneIndex(targetBone.parent, BoneList);
            }
            else
            {

                Transform nextBone = targetBone.parent.GetChild(siblingIndex + 1);
                // List.FindIndex won't take params, so use lambda function
                // Find the in sibling/next transform in base model tree
                int index = BoneList.FindIndex((x) => x == nextBone);
                //if cant find, recursive call it's sibling
                if (index == -1)
                {
                    index = FindBoneIndex(nextBone, BoneList);
                }
                return index;
            }
        }

        /// <summary>
        /// Walks BoneList in order, marking each bone whose parent is already mapped as inside or
        /// outside targetBone's subtree. It returns the first outside bone that comes after
        /// targetBone, or the list length. Example: [ROOT, pelvis, stomach, chest, thigh] with
        /// target stomach. stomach is found at 2; chest is inside; thigh, whose parent pelvis is
        /// outside, is at 4 &gt; 2, so 4 is returned and the new bones go right after stomach's
        /// subtree.
        /// </summary>
        private static int FindBoneIndex2(Transform targetBone, List<Transform> BoneList) // Might be not 100% accurate if several bone parents occur at endings 
        {
            Dictionary<Transform, bool> ParentMap = new Dictionary<Transform, bool>();

            // Until the target is found, this large starting value keeps the i >
            // TargetBone_Position test false.
            int TargetBone_Position = 99999;

            for (int i = 0; i < BoneList.Count; i++)
            {
                var currentBone = BoneList[i];

                // A bone named ROOT is mapped as outside and is never compared with the target.
                if (currentBone.name == "ROOT")// is the final object, no parent
                {
                    ParentMap.Add(currentBone, false);
                    continue;
                }

                if (currentBone == targetBone) { TargetBone_Position = i; }

                var currentParent = currentBone.transform.parent;
                if (currentParent == targetBone) // is targetbone
                { 
                    ParentMap.Add(currentBone, true);
                    continue;
                }
                // Bones whose parent has not been mapped yet are left out of the map entirely, so
                // their own children are never considered either.
                if (ParentMap.ContainsKey(currentParent))
                {
                    if (ParentMap[currentParent])
                    {
                        ParentMap.Add(currentBone, true);
                    }
                    else
                    {
                        ParentMap.Add(currentBone, false);
                        if (i > TargetBone_Position)
                        {
                            return i; // found the insert spot 
                        }
                    }
                }
                
            }
            return BoneList.Count;
        }

        /// <summary>
        /// Keeps only skinned renderers that are direct children of the model root. Renderers
        /// nested deeper, such as those of accessories parented to bones, are excluded. Callers
        /// index [0], so at least one must exist.
        /// </summary>
        private static SkinnedMeshRenderer[] GetBaseSkinRenderers(GameObject modelObject)
        {
            SkinnedMeshRenderer[] AllSkinnedRendererInList = modelObject.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            List<SkinnedMeshRenderer> BaseSkinnedRenderer = new List<SkinnedMeshRenderer>();

            foreach (var skinrend in AllSkinnedRendererInList)
            {
                if (skinrend.transform.parent == modelObject.transform)
                { 
                    BaseSkinnedRenderer.Add(skinrend);
                }
            }

            return BaseSkinnedRenderer.ToArray();
        }


        /// <summary>
        /// Collects the accessory's bones in depth-first pre-order, starting with the root itself.
        /// This is the order in which they are inserted into the body's bone array.
        /// </summary>
        private static Transform[] BoneArrayBuilder(Transform NewBoneRoot)
        {
            List<Transform> l_bones = new List<Transform>();
            BoneArrayBuilderHelper(NewBoneRoot, l_bones);
            return l_bones.ToArray();
        }

        private static void BoneArrayBuilderHelper(Transform parent, List<Transform> list)
        {
            // Transforms whose name ends in "_end" are left out of the list, but their children
            // are still visited.
            if (!parent.name.EndsWith("_end")) list.Add(parent);
            for (int i = 0; i < parent.childCount; i++)
            {
                BoneArrayBuilderHelper(parent.GetChild(i), list);
            }
        }

        private static Transform GetArmature(GameObject obj)
        {
            return GetArmatureHelper(obj);
        }

        /// <summary>
        /// Depth-first search, starting with obj itself, for the first object whose name contains
        /// "armature" in any case. Returns null if there is none.
        /// </summary>
        private static Transform GetArmatureHelper(GameObject obj)
        {

            if (obj.name.ToLower().Contains("armature"))
            {
                return obj.transform;
            }

            for (int i = 0; i < obj.transform.childCount; i++)
            {
                var armatureTransform = GetArmatureHelper(obj.transform.GetChild(i).gameObject);
                if (armatureTransform)
                    return armatureTransform;
            }

            return null;
        }





        internal static SFWVicePressCommandoPlugin Instance { get; private set; }

        /// <summary>
        /// Null-conditional, so this is null until Awake has set Instance.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource InstanceLogger => Instance?.Logger;

        /// <summary>
        /// Keeps a reference to each material whose shader was replaced at startup.
        /// </summary>
        private static readonly List<Material> materialsWithRoRShader = new List<Material>();

        private void Awake()
        {
            Instance = this;
        }

        /// <summary>
        /// Installs a MonoMod detour so every SkinDef.Apply call goes through SkinDefApply. Apply()
        /// activates the hook at once.
        /// </summary>
        private void BeforeStart()
        {
            Instance = this;
            new Hook(typeof(SkinDef).GetMethod(nameof(SkinDef.Apply)), (Action<Action<SkinDef, GameObject>, SkinDef, GameObject>)SkinDefApply).Apply();

        }

        /// <summary>
        /// The order matters: the bundle must be loaded before ReplaceShaders, AfterStart and the
        /// body catalog callback, because all of them read assetBundle.
        /// </summary>
        private void Start()
        {
            BeforeStart();


            // The bundle is embedded in this assembly under this resource name. The stream can be
            // disposed once the bundle has been loaded from it.
            using (Stream manifestResourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SFWVicePressCommando.prinolorsfwvicepresscommando"))
            {
                assetBundle = AssetBundle.LoadFromStream(manifestResourceStream);
            }

            // BodyCatalogInit runs once the body catalog is ready; the skin cannot be added to the
            // prefab before then.
            BodyCatalog.availability.CallWhenAvailable(BodyCatalogInit);

            // On Language Load Strings
            HookEndpointManager.Add(typeof(Language).GetMethod("LoadStrings"), (Action<Action<Language>, Language>)LanguageLoadStrings);

            ReplaceShaders();
            AfterStart();
        }

        /// <summary>
        /// Builds the six accessory templates. Every one affects the base model, so each takes the
        /// bone-splicing path in ApplyModification. The arguments are, in order: prefab path, body
        /// bone to attach to, body name, the base-model flag, and the bundle.
        /// </summary>
        private void AfterStart()
        {
            Buckle = new Modification("buckleBase.prefab", "stomach", "CommandoBody", true, assetBundle);
            // The DynamicBoneData arguments are positional: physics root name, then damping,
            // elasticity, stiffness and inert, each followed by a null curve. Next come radius and
            // end length with null and 0, then zero end offset, gravity and force, then colliders
            // (bone, axis, centre, bound, radius, height), no exclusions and no frozen axis.
            Buckle.dynamicBoneData = new DynamicBoneData("buckleBase", 0.3f, null, 0.1f, null, 0.1f, null, 0.8f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData>() {
                        new DynamicBoneColliderData("pelvis", DynamicBoneCollider.Direction.X, new Vector3(0.0f, 0.0f, 0.01f), DynamicBoneCollider.Bound.Outside, 0.2f, 0.65f)},
                new List<string>(), DynamicBone.FreezeAxis.None);

            Buldge = new Modification("buldgeBase.prefab", "pelvis", "CommandoBody", true, assetBundle);
            Buldge.dynamicBoneData = new DynamicBoneData("buldgeBase", 0.05f, null, 0.3f, null, 0.1f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData>() { },
                new List<string>(), DynamicBone.FreezeAxis.None);

            Butt = new Modification("buttBase.prefab", "pelvis", "CommandoBody", true, assetBundle);
            Butt.dynamicBoneData = new DynamicBoneData("buttBase", 0f, null, 0.2f, null, 0.9f, null, 0.5f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData>() {
                        new DynamicBoneColliderData("foot.l", DynamicBoneCollider.Direction.X, new Vector3(0.03f, 0.0f, 0.0f), DynamicBoneCollider.Bound.Outside, 0.15f, 0f),
                        new DynamicBoneColliderData("foot.r", DynamicBoneCollider.Direction.X, new Vector3(-0.02f, 0.0f, 0.0f), DynamicBoneCollider.Bound.Outside, 0.15f, 0f)
                },
                new List<string>(), DynamicBone.FreezeAxis.None);


            Collar = new Modification("collarBase.prefab", "chest", "CommandoBody", true, assetBundle);
            Collar.dynamicBoneData = new DynamicBoneData("collarBase", 0.3f, null, 0.6f, null, 0.8f, null, 0.75f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData>() {
                    new DynamicBoneColliderData("head", DynamicBoneCollider.Direction.Y, new Vector3(0f,0.11f,0f), DynamicBoneCollider.Bound.Outside, 0.15f, 0.5f) },
                new List<string>(), DynamicBone.FreezeAxis.None);
            Holsters = new Modification("holsterBase.prefab", "stomach", "CommandoBody", true, assetBundle);
            Holsters.dynamicBoneData = new DynamicBoneData("holsterBase", 0.3f, null, 0.1f, null, 0.55f, null, 0.6f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData>() { 
                    new DynamicBoneColliderData("pelvis", DynamicBoneCollider.Direction.X, new Vector3(0.0f, 0.0f, 0.01f), DynamicBoneCollider.Bound.Outside, 0.2f, 0.65f)},
                new List<string>(), DynamicBone.FreezeAxis.None);

            TubeBase = new Modification("tubeBase.prefab", "head", "CommandoBody", true, assetBundle);
            TubeBase.dynamicBoneData = new DynamicBoneData("tubeBase", 0.2f, null, 0.1f, null, 0.75f, null, 0.75f, null, 0f, null, 0f, new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0f, 0f),
                new List<DynamicBoneColliderData>() { 
                    new DynamicBoneColliderData("head", DynamicBoneCollider.Direction.Y,new Vector3(0f, 0.11f, 0f), DynamicBoneCollider.Bound.Outside, 0.15f, 0.5f) }, 
                new List<string>(), DynamicBone.FreezeAxis.None);

            // Set Modifications
            ModificationList.Add(TubeBase);
            // List order is the order of application, so base-model bones are spliced in this
            // order and removed in the reverse.
            ModificationList.Add(Collar);
            ModificationList.Add(Holsters);
            ModificationList.Add(Buckle);
            ModificationList.Add(Butt);
            ModificationList.Add(Buldge);
        }

        private static void ReplaceShaders()
        {
            materialsWithRoRShader.Add(LoadMaterialWithReplacedShader("Assets/Resources/VPCommando/VPMat.mat", "Hopoo Games/Deferred/Standard"));
        }

        /// <summary>
        /// The shader is looked up by name in the running game and assigned to the bundle's
        /// material. Shader.Find returns null if no shader has that name.
        /// </summary>
        private static Material LoadMaterialWithReplacedShader(string materialPath, string shaderName)
        {
            Material material = assetBundle.LoadAsset<Material>(materialPath);

            material.shader = Shader.Find(shaderName);

            return material;
        }



        /// <summary>
        /// Runs after the game loads its strings, so the skin's name token resolves to the display
        /// name set here.
        /// </summary>
        private static void LanguageLoadStrings(Action<Language> orig, Language self)
        {
            orig(self);
            self.SetStringByToken("PRINOLOR_SKIN_SFWVICEPRESS_NAME", "VicePressSFW");
        }

        /// <summary>
        /// Detour body that never calls orig, so SkinDef.Awake is skipped while this hook is
        /// installed.
        /// </summary>
        private static void Nothing(Action<SkinDef> orig, SkinDef self)
        {
        }

        /// <summary>
        /// ScriptableObject.CreateInstance runs Awake immediately, before the new skin's fields are
        /// filled in. Awake is therefore suppressed only around building the skin, and then
        /// restored for every other SkinDef.
        /// </summary>
        private static void BodyCatalogInit()
        {
            // Replace incomplete awake with nothing
            var awake = typeof(SkinDef).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            HookEndpointManager.Add(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);

            AddCommandoBodySFWVicePressSkin();

            // AddCommandoBodySFWVicePressSkin catches its own exceptions, so the Awake hook is
            // always removed.
            HookEndpointManager.Remove(awake, (Action<Action<SkinDef>, SkinDef>)Nothing);
        }

        /// <summary>
        /// Stores the skin that SkinDefApply will recognise.
        /// </summary>
        private static void CommandoBodySFWVicePressSkinAdded(SkinDef skinDef, GameObject bodyPrefab)
        {
            SkinDef1 = skinDef;
        }

        /// <summary>
        /// Builds the skin on the CommandoBody model, registers it with the skin controller and the
        /// body catalog, and records it. Any failure is logged with the skin and body names.
        /// </summary>
        private static void AddCommandoBodySFWVicePressSkin()
        {
            string bodyName = "CommandoBody";
            string skinName = "SFWVicePress";

            try
            {
                GameObject commandoPrefab = BodyCatalog.FindBodyPrefab(bodyName);
                ModelLocator commandoModelLocator = commandoPrefab.GetComponent<ModelLocator>();
                GameObject commandoModel = commandoModelLocator.modelTransform.gameObject;
                ModelSkinController skinController = commandoModel.GetComponent<ModelSkinController>();
                // Includes inactive renderers. The indexes 6, 0 and 3 used below refer to this
                // array, so they rely on the order of the prefab's hierarchy.
                Renderer[] prefabRenderers = commandoModel.GetComponentsInChildren<Renderer>(true);

                SkinDef commandoSkin = ScriptableObject.CreateInstance<SkinDef>();
                commandoSkin.icon = assetBundle.LoadAsset<Sprite>(@"Assets\SkinMods\SFWVicePressCommando\Icons\SFWVicePressIcon.png");
                commandoSkin.name = skinName;
                commandoSkin.nameToken = "PRINOLOR_SKIN_SFWVICEPRESS_NAME";
                commandoSkin.rootObject = commandoModel;
                // The body's first existing skin is listed as this skin's base.
                commandoSkin.baseSkins = new SkinDef[] { skinController.skins[0] };
                commandoSkin.unlockableDef = null;
                commandoSkin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                commandoSkin.rendererInfos = new CharacterModel.RendererInfo[]
                {
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/VPCommando/VPMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = prefabRenderers[6]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/VPCommando/VPMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = prefabRenderers[0]
                        },
                        new CharacterModel.RendererInfo
                        {
                            defaultMaterial = assetBundle.LoadAsset<Material>(@"Assets/Resources/VPCommando/VPMat.mat"),
                            defaultShadowCastingMode = ShadowCastingMode.On,
                            ignoreOverlays = false,
                            renderer = prefabRenderers[3]
                        },


                };
                commandoSkin.meshReplacements = new SkinDef.MeshReplacement[]
                {
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\SFWVicePressCommando\Meshes\VPSFW.mesh"),
                        renderer = prefabRenderers[6]
                        },
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\SFWVicePressCommando\Meshes\Gun1.mesh"),
                            renderer = prefabRenderers[0]
                        } ,
                        new SkinDef.MeshReplacement
                        {
                            mesh = assetBundle.LoadAsset<Mesh>(@"Assets\SkinMods\SFWVicePressCommando\Meshes\Gun1.001.mesh"),
                        renderer = prefabRenderers[3]
                        }
                };
                commandoSkin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                commandoSkin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                // The array is resized to append the skin, which creates a new array. The catalog
                // entry below is therefore pointed at the new array.
                Array.Resize(ref skinController.skins, skinController.skins.Length + 1);
                skinController.skins[skinController.skins.Length - 1] = commandoSkin;
                BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(commandoPrefab)] = skinController.skins;

                // Recording the skin comes last, so SkinDef1 is set only if every step above
                // succeeded.
                CommandoBodySFWVicePressSkinAdded(commandoSkin, commandoPrefab);
            }
            catch (Exception e)
            {
                InstanceLogger.LogWarning($"Failed to add \"{skinName}\" skin to \"{bodyName}\"");
                InstanceLogger.LogError(e);
            }
        }

        /// <summary>
        /// Template and per-model state for one accessory. The fields from instance down are filled
        /// by ApplyModification on a copy and read by clearModification.
        /// </summary>
        private class Modification
        {
            public string prefabpath;
            public string bodyname;
            public string parentname;
            public GameObject prefab;
            public bool affectsbasemodel;
            public DynamicBoneData dynamicBoneData;
            /// <summary>
            /// boneIndex and boneCount are set only when affectsbasemodel is true.
            /// </summary>
            public int boneIndex;
            public int boneCount;
            public GameObject instance;
            public GameObject inst_armature;
            public DynamicBone inst_dynamicBone;
            /// <summary>
            /// MemberwiseClone copies this list reference; ApplyModification replaces it with a new
            /// list on each copy.
            /// </summary>
            public List<DynamicBoneCollider> inst_DB_colliders = new List<DynamicBoneCollider>();

            public Modification(string PrefabPath, string ParentName, string BodyName, bool AffectsBaseModel, AssetBundle assetBundle)
            {
                bodyname = BodyName;
                prefabpath = PrefabPath;
                parentname = ParentName;
                affectsbasemodel = AffectsBaseModel;
                prefab = assetBundle.LoadAsset<GameObject>(prefabpath);
                if (prefab == null)
                {
                    Debug.Log($"Asset at {PrefabPath} was not loaded");
                }
            }

            // each model gets its own copy, so that its instances, bones and colliders are its own
            public Modification Copy()
            {
                return (Modification)MemberwiseClone();
            }
        }

        /// <summary>
        /// Per-model record. The stack holds base-model modifications for reverse-order removal;
        /// the list holds every modification applied to the model.
        /// </summary>
        private class AppliedModifications
        {
            public Stack<Modification> BaseModelModifications = new Stack<Modification>();
            public List<Modification> OtherModifications = new List<Modification>();
        }

        /// <summary>
        /// Plain settings holder whose fields are copied one by one onto a new DynamicBone. It is
        /// shared by all copies of a template and is only read.
        /// </summary>
        private class DynamicBoneData
        {
            public string m_Root;
            public float m_Damping;
            public AnimationCurve m_DampingDistrib;
            public float m_Elasticity;
            public AnimationCurve m_ElasticityDistrib;
            public float m_Stiffness;
            public AnimationCurve m_StiffnessDistrib;
            public float m_Inert;
            public AnimationCurve m_InertDistrib;
            public float m_Radius;
            public AnimationCurve m_RadiusDistrib;
            public float m_EndLength;
            public Vector3 m_EndOffset;
            public Vector3 m_Gravity;
            public Vector3 m_Force;
            public List<DynamicBoneColliderData> m_Colliders;
            public List<string> m_Exclusions;
            public DynamicBone.FreezeAxis m_FreezeAxis;

            public DynamicBoneData(string root, float damping, AnimationCurve damping_dist, float elasticity, AnimationCurve elasticity_dist, float stiffness, AnimationCurve stiffness_dist, float inert, AnimationCurve inert_dist, float radius, AnimationCurve radius_dist, float end_length, Vector3 end_offset, Vector3 gravity, Vector3 force, List<DynamicBoneColliderData> colliders, List<string> exclusions, DynamicBone.FreezeAxis freeze_axis)
            {
                m_Root = root;
                m_Damping = damping;
                m_DampingDistrib = damping_dist;
                m_Elasticity = elasticity;
                m_ElasticityDistrib = elasticity_dist;
                m_Stiffness = stiffness;
                m_StiffnessDistrib = stiffness_dist;
                m_Inert = inert;
                m_InertDistrib = inert_dist;
                m_Radius = radius;
                m_RadiusDistrib = radius_dist;
                m_EndLength = end_length;
                m_EndOffset = end_offset;
                m_Gravity = gravity;
                m_Force = force;
                m_Colliders = colliders;
                m_Exclusions = exclusions;
                m_FreezeAxis = freeze_axis;
            }
        }

        /// <summary>
        /// Describes one collider: the name of the body bone it is added to and the values copied
        /// onto the DynamicBoneCollider.
        /// </summary>
        private class DynamicBoneColliderData
        {
            public string m_parent_name;
            public DynamicBoneCollider.Direction m_Direction;
            public Vector3 m_Center;
            public DynamicBoneCollider.Bound m_Bound;
            public float m_Radius;
            public float m_Height;

            public DynamicBoneColliderData(string parent_name, DynamicBoneCollider.Direction direction, Vector3 Center, DynamicBoneCollider.Bound bound, float radius, float height)
            {
                m_parent_name = parent_name;
                m_Direction = direction;
                m_Center = Center;
                m_Bound = bound;
                m_Radius = radius;
                m_Height = height;
            }
        }
    }

}
