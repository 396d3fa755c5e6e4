using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RoR2;
using SFWVicePressCommando;
using UnityEngine;
using Xunit;

// The plug-in's state is static and its hooks process-wide: it starts once, as example/ starts it,
// and the tests share one class so that they run one at a time.
public class PluginTests
{
    /// <summary>
    /// The only body in the catalog; tests that apply skins build fresh models instead, so this one
    /// is only read.
    /// </summary>
    private static readonly GameObject Body;

    /// <summary>
    /// The plug-in is attached before the catalog is filled, as the host does; SetBodyPrefabs then
    /// makes the catalog available, which the registration test depends on.
    /// </summary>
    static PluginTests()
    {
        new GameObject("BepInEx_Manager").AddComponent<SFWVicePressCommandoPlugin>();
        Body = Commando.Build();
        BodyCatalog.SetBodyPrefabs(new[] { Body });
    }

    private static GameObject Model(GameObject body) => body.GetComponent<ModelLocator>().modelTransform.gameObject;

    [Fact]
    public void StartGivesVPMatTheGameShader()
    {
        var material = SFWVicePressCommandoPlugin.SkinDef1.rendererInfos[0].defaultMaterial;
        // With the stub's Shader.Find, the shader's name is exactly the name the plug-in asked
        // for.
        Assert.Equal(("VPMat", "Hopoo Games/Deferred/Standard"), (material.name, material.shader.name));
    }

    [Fact]
    public void LoadingStringsNamesTheSkin()
    {
        var language = new Language();
        language.LoadStrings();
        // The stub's LoadStrings adds nothing, and an unknown token comes back unchanged, so this
        // passes only if the skin's name was set while strings loaded.
        Assert.Equal("VicePressSFW", language.GetLocalizedStringByToken("PRINOLOR_SKIN_SFWVICEPRESS_NAME"));
    }

    [Fact]
    public void CatalogAvailabilityRegistersTheSkinOnCommando()
    {
        var skin = SFWVicePressCommandoPlugin.SkinDef1;
        var skins = Model(Body).GetComponent<ModelSkinController>().skins;
        var renderers = Model(Body).GetComponentsInChildren<Renderer>(true);
        // The catalog took the controller's array before the skin was added, so this passes only
        // if the controller and the catalog end up holding the same array.
        Assert.Same(skins, BodyCatalog.skins[(int)BodyCatalog.FindBodyIndex(Body)]);
        Assert.Equal(new[] { "skinCommandoDefault", "SFWVicePress" }, skins.Select(s => s.name));
        Assert.Same(skin, skins[1]);
        Assert.Equal("PRINOLOR_SKIN_SFWVICEPRESS_NAME", skin.nameToken);
        Assert.Equal(new[] { skins[0] }, skin.baseSkins);
        // For this model, renderer index i is CommandoMesh{i}: the armature holds no renderers,
        // and the meshes were added in order 0 to 6.
        var onRenderers = new[] { renderers[6], renderers[0], renderers[3] };
        Assert.Equal(onRenderers, skin.rendererInfos.Select(i => i.renderer));
        Assert.All(skin.rendererInfos, i => Assert.Equal("VPMat", i.defaultMaterial.name));
        Assert.Equal(onRenderers, skin.meshReplacements.Select(r => r.renderer));
        // The mesh names come from the bundle's file names, because the stub's LoadAsset names
        // each asset after its file without the extension.
        Assert.Equal(new[] { "VPSFW", "Gun1", "Gun1.001" }, skin.meshReplacements.Select(r => r.mesh.name));
    }

    [Fact]
    public void ApplyingTheSkinHangsEachAccessoryOnItsBoneWithItsDynamicBone()
    {
        // A fresh model, so this test does not depend on what other tests did to theirs.
        var model = Model(Commando.Build());
        var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        SFWVicePressCommandoPlugin.SkinDef1.Apply(model);

        // Each accessory's bone comes right after its parent bone's subtree.
        var bones = "ROOT base pelvis thigh.l foot.l thigh.r foot.r buttBase buldgeBase stomach chest head tubeBase upper_arm.l upper_arm.r collarBase holsterBase buckleBase";
        // All seven renderers must get the extended bone list, not just the ones the skin replaces
        // meshes on.
        Assert.All(renderers, r => Assert.Equal(bones, string.Join(" ", r.bones.Select(b => b.name))));
        // Accessory: the bone it hangs from, then the bones its colliders sit on.
        var expected = new Dictionary<string, string>
        {
            ["tubeBase"] = "head head", ["collarBase"] = "chest head", ["holsterBase"] = "stomach pelvis",
            ["buckleBase"] = "stomach pelvis", ["buttBase"] = "pelvis foot.l foot.r", ["buldgeBase"] = "pelvis",
        };
        var dynamicBones = model.GetComponentsInChildren<DynamicBone>(true);
        // Both sides are sorted, so the comparison ignores the order in which the components were
        // found in the tree.
        Assert.Equal(expected.Keys.Order(), dynamicBones.Select(db => db.name).Order());
        foreach (var db in dynamicBones)
        {
            // Each DynamicBone sits on the accessory bone itself and uses that bone as its root.
            Assert.Same(db.transform, db.m_Root);
            // A component's name is its GameObject's name, so db.name is the accessory bone, and
            // each collider's name is the bone it sits on.
            Assert.Equal(expected[db.name], string.Join(" ", db.m_Colliders.Select(c => c.name).Prepend(db.transform.parent.name)));
        }
        var tube = dynamicBones.Single(db => db.name == "tubeBase");
        Assert.Equal((0.2f, 0.1f, 0.75f, 0.75f), (tube.m_Damping, tube.m_Elasticity, tube.m_Stiffness, tube.m_Inert));
        var collider = tube.m_Colliders[0];
        Assert.Equal((DynamicBoneCollider.Direction.Y, 0.11f, 0.15f, 0.5f), (collider.m_Direction, collider.m_Center.y, collider.m_Radius, collider.m_Height));

        // A second Apply of the same skin must leave the bone list unchanged and keep six of each
        // component, so accessories are not added twice.
        SFWVicePressCommandoPlugin.SkinDef1.Apply(model);
        Assert.Equal(bones, string.Join(" ", renderers[0].bones.Select(b => b.name)));
        Assert.Equal(6, model.GetComponentsInChildren<DynamicBone>(true).Length);
        Assert.Equal(6, model.GetComponentsInChildren<DynamicBoneCollider>(true).Length);
    }

    [Fact]
    public void SwitchingToAnotherSkinClearsTheAccessories()
    {
        var model = Model(Commando.Build());
        var renderers = model.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        // The default bone array is kept so it can be compared after switching back.
        var original = renderers[0].bones;
        var defaultSkin = model.GetComponent<ModelSkinController>().skins[0];
        // A second model wears the skin at the same time, to show that clearing one model does not
        // touch the other.
        var other = Model(Commando.Build());
        SFWVicePressCommandoPlugin.SkinDef1.Apply(model);
        SFWVicePressCommandoPlugin.SkinDef1.Apply(other);
        var otherBones = other.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones;
        // The stub's Apply alone resets only renderer infos and meshes; the test expects the bones
        // restored and the accessories gone as well.
        defaultSkin.Apply(model);

        Assert.All(renderers, r => Assert.Equal(original, r.bones));
        // Every accessory bone ends in "Base"; the Commando bone "base" does not match, because
        // EndsWith is case-sensitive.
        Assert.DoesNotContain(model.GetComponentsInChildren<Transform>(true), t => t.name.EndsWith("Base"));
        Assert.Empty(model.GetComponentsInChildren<DynamicBone>(true));
        Assert.Empty(model.GetComponentsInChildren<DynamicBoneCollider>(true));
        // A second model wearing the skin at the same time keeps its accessories.
        Assert.Equal(otherBones, other.GetComponentsInChildren<SkinnedMeshRenderer>(true)[0].bones);
        Assert.Equal(6, other.GetComponentsInChildren<DynamicBone>(true).Length);
        Assert.Equal(6, other.GetComponentsInChildren<DynamicBoneCollider>(true).Length);
        // The model is forgotten, so the skin dresses it again.
        SFWVicePressCommandoPlugin.SkinDef1.Apply(model);
        Assert.Equal(6, model.GetComponentsInChildren<DynamicBone>(true).Length);
    }

    [Fact]
    public void AModelMissingABoneIsLoggedAndDoesNotThrow()
    {
        var model = Model(Commando.Build());
        // Renaming head means no bone named head can be found, although tubeBase and collarBase
        // need it.
        RuneFoxMods.Utils.FindChildInTree(model.transform, "head").name = "skull";
        var log = new StringWriter();
        var console = Console.Out;
        // The stub logger writes to Console, so redirecting Console.Out captures the plug-in's
        // warning and error.
        Console.SetOut(log);
        try
        {
            SFWVicePressCommandoPlugin.SkinDef1.Apply(model);
        }
        finally
        {
            // The console is restored in finally, so a throwing Apply does not leave later output
            // redirected.
            Console.SetOut(console);
        }
        Assert.Contains("[Warning:SFWVicePressCommando] An error occured while adding accessories to a skin", log.ToString());
        // The missing bone surfaces as a NullReferenceException that is logged, not thrown: an
        // exception escaping Apply would fail the test before these asserts.
        Assert.Contains("[Error  :SFWVicePressCommando] System.NullReferenceException", log.ToString());
    }
}
