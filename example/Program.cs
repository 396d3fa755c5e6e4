// The host's part: BepInEx loads the plug-in, then the game builds Commando, loads strings,
// fills the body catalog and applies skins. After each step, what the game would see.
using System;
using System.Linq;
using RoR2;
using SFWVicePressCommando;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<SFWVicePressCommandoPlugin>();
var body = Commando.Build();
// The model is the mdlCommandoDualies child that the ModelLocator points to; its renderers come
// back as CommandoMesh0 to CommandoMesh6 in order, since the armature holds none.
var model = body.GetComponent<ModelLocator>().modelTransform.gameObject;
var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);

var language = new Language();
language.LoadStrings();
Console.WriteLine($"PRINOLOR_SKIN_SFWVICEPRESS_NAME: {language.GetLocalizedStringByToken("PRINOLOR_SKIN_SFWVICEPRESS_NAME")}");

// Filling the catalog makes it available, which runs every callback queued with CallWhenAvailable,
// so skins registered that way show up in the lines below.
BodyCatalog.SetBodyPrefabs(new[] { body });
var skins = model.GetComponent<ModelSkinController>().skins;
Console.WriteLine($"CommandoBody skins: {string.Join(", ", skins.Select(s => s.name))}");
// FindBodyIndex gives 0 for the only body; a body missing from the catalog would give -1 and the
// indexing would throw.
Console.WriteLine($"catalog skins: {string.Join(", ", BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(body)].Select(s => s.name))}");
var skin = SFWVicePressCommandoPlugin.SkinDef1;
foreach (var info in skin.rendererInfos)
    Console.WriteLine($"  renderer {Array.IndexOf(renderers, info.renderer)}: {info.defaultMaterial.name} ({info.defaultMaterial.shader.name})");
foreach (var replacement in skin.meshReplacements)
    Console.WriteLine($"  renderer {Array.IndexOf(renderers, replacement.renderer)}: mesh {replacement.mesh.name}");

Apply("SFWVicePress", skin);
// Applying the same skin again shows whether accessories are added a second time.
Apply("SFWVicePress again", skin);
// Switching back to the default skin shows whether the accessories are cleared.
Apply("default", skins[0]);

void Apply(string step, SkinDef applied)
{
    applied.Apply(model);
    var dynamicBones = model.GetComponentsInChildren<DynamicBone>(true);
    // Commando.Build gives every renderer the same bone array, so the first renderer stands for
    // all of them.
    Console.WriteLine($"{step} skin applied: bones {string.Join(" ", renderers[0].bones.Select(b => b.name))}");
    foreach (var db in dynamicBones)
        Console.WriteLine($"  DynamicBone root {db.m_Root.name} on {db.transform.parent.name}: damping {db.m_Damping}, elasticity {db.m_Elasticity}, " +
            $"stiffness {db.m_Stiffness}, inert {db.m_Inert}, colliders on [{string.Join(", ", db.m_Colliders.Select(c => c.name))}]");
    Console.WriteLine($"  {dynamicBones.Length} DynamicBones, {model.GetComponentsInChildren<DynamicBoneCollider>(true).Length} colliders");
}

// The game's CommandoBody: a model with seven skinned meshes on one bone array, and its default skin.
public static class Commando
{
    /// <summary>
    /// Builds the body, its model, a twelve-bone armature, seven renderers that share that
    /// armature's bones and material, and a default skin that restores them.
    /// </summary>
    public static GameObject Build()
    {
        var body = new GameObject("CommandoBody");
        var model = Child(body, "mdlCommandoDualies");
        body.AddComponent<ModelLocator>().modelTransform = model.transform;
        var root = Child(Child(model, "CommandoArmature"), "ROOT");
        var baseBone = Child(root, "base");
        var pelvis = Child(baseBone, "pelvis");
        Child(Child(pelvis, "thigh.l"), "foot.l");
        Child(Child(pelvis, "thigh.r"), "foot.r");
        var chest = Child(Child(baseBone, "stomach"), "chest");
        foreach (var bone in new[] { "head", "upper_arm.l", "upper_arm.r" }) Child(chest, bone);
        // Depth-first from ROOT this gives ROOT base pelvis thigh.l foot.l thigh.r foot.r stomach
        // chest head upper_arm.l upper_arm.r, the order the tests expect before accessories.
        var bones = root.GetComponentsInChildren<Transform>(true);
        var material = new Material { name = "matCommando" };
        var renderers = Enumerable.Range(0, 7).Select(i => Child(model, $"CommandoMesh{i}").AddComponent<SkinnedMeshRenderer>()).ToArray();
        foreach (var renderer in renderers)
        {
            // All seven renderers hold the same array instance, not copies.
            renderer.bones = bones;
            renderer.sharedMaterial = material;
            // Each mesh is named after its renderer, CommandoMesh0 to CommandoMesh6.
            renderer.sharedMesh = new Mesh { name = renderer.name };
        }
        var characterModel = model.AddComponent<CharacterModel>();
        characterModel.baseRendererInfos = renderers.Select(r => new CharacterModel.RendererInfo { renderer = r, defaultMaterial = material }).ToArray();
        var defaultSkin = ScriptableObject.CreateInstance<SkinDef>();
        defaultSkin.name = "skinCommandoDefault";
        // This is the same array object as baseRendererInfos; the stub's Apply assigns a clone, so
        // applying a skin later does not alias it.
        defaultSkin.rendererInfos = characterModel.baseRendererInfos;
        defaultSkin.meshReplacements = renderers.Select(r => new SkinDef.MeshReplacement { renderer = r, mesh = r.sharedMesh }).ToArray();
        // The catalog takes a reference to this array when the body prefabs are set.
        model.AddComponent<ModelSkinController>().skins = new[] { defaultSkin };
        return body;
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.SetParent(parent.transform, false);
        return child;
    }
}
