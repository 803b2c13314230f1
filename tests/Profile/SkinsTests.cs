/*
 * Tests the skin catalog, stands, presets and the components that put a skin's meshes or models on
 * the scene, built from ProfileScene fixtures. A choice is observed through
 * Skins.TryGetPickedSkin, through the signed-in account's attributes read by
 * ProfileScene.Attribute, or through a model's MeshFilter mesh name, which equals the skin id
 * because ProfileScene.Skin names each mesh that way. Tests that read attributes sign in first,
 * since Attribute looks up the signed-in user.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using Xunit;

public class SkinsTests : EngineTest
{
    // The stand pages through the packs of its grades (capacity per page, wrapping, locked pack disabled); a pick
    // by pointer saves the category's skin to the account attribute.
    [Fact]
    public void StandPagesPacksAndPickSavesSkinAttribute()
    {
        // Signs in first, so the pick at the end has an account to write its Weapon attribute to.
        ProfileScene.SignIn("skinner");
        var a = ProfileScene.Pack("a", ItemCategory.Weapon);
        // hidden has grade Legend, which the stand does not include, so its skin h never appears.
        var hidden = ProfileScene.Pack("hidden", ItemCategory.Weapon, "Legend");
        // b is Rare and locked, and its one skin is w4.
        var b = ProfileScene.Pack("b", ItemCategory.Weapon, "Rare", unlocked: false);
        var w1 = ProfileScene.Skin("w1", ItemCategory.Weapon, a, isDefault: true);
        var w2 = ProfileScene.Skin("w2", ItemCategory.Weapon, a);
        var w3 = ProfileScene.Skin("w3", ItemCategory.Weapon, a);
        var w4 = ProfileScene.Skin("w4", ItemCategory.Weapon, b);
        var h = ProfileScene.Skin("h", ItemCategory.Weapon, hidden);
        var skins = ProfileScene.Skins(w1, w2, w3, w4, h);
        var packs = ProfileScene.SO<CategoryPacks>(("Packs", new List<Pack> { a, hidden, b }), ("Category", ItemCategory.Weapon),
            ("Grades", ProfileScene.SO<PackGrades>(("List", new List<PackGrade> { new PackGrade { Name = "Common" }, new PackGrade { Name = "Rare" } }))));
        // With capacity 2, page 1 holds w1 and w2, page 2 starts with b's w4, and going forward
        // from page 2 wraps back to page 1.
        var stand = ProfileScene.Stand(packs, 2, "Common", "Rare");

        var items = ProfileScene.Items(stand);
        Assert.Equal(new[] { w1, w2 }, items.ConvertAll(i => i.Skin));
        Assert.Equal("Page 1", stand.Get<TMPro.TMP_Text>("_pageNumberView").text);

        // A pointer release on the second item picks w2. After 0.5 s the pick shows both in Skins
        // and in the account's Weapon attribute.
        items[1].Interactor.OnPointerUp(null);
        EngineHost.Run(0.5f);
        Assert.True(skins.TryGetPickedSkin(ItemCategory.Weapon, out var picked));
        Assert.Same(w2, picked);
        Assert.Equal("w2", ProfileScene.Attribute("Weapon"));

        // The locked pack's item is shown but disabled, and the stand's lock object is active.
        stand.NextPage(true);
        Assert.Equal("Page 2", stand.Get<TMPro.TMP_Text>("_pageNumberView").text);
        Assert.Same(w4, ProfileScene.Items(stand)[0].Skin);
        Assert.False(ProfileScene.Items(stand)[0].Interactor.enabled);
        Assert.True(stand.Get<StandLock>("_lock").gameObject.activeSelf);

        // Unlocking b updates the current page without a page change: the item becomes enabled and
        // the lock is hidden.
        b.Unlock();
        Assert.True(ProfileScene.Items(stand)[0].Interactor.enabled);
        Assert.False(stand.Get<StandLock>("_lock").gameObject.activeSelf);

        // Forward from the last page wraps to page 1, and backward (false) from page 1 wraps to
        // page 2.
        stand.NextPage(true);
        Assert.Equal("Page 1", stand.Get<TMPro.TMP_Text>("_pageNumberView").text);
        stand.NextPage(false);
        Assert.Equal("Page 2", stand.Get<TMPro.TMP_Text>("_pageNumberView").text);
    }

    // A preset saves the picked skins as Preset{n}_{category}, another preset shows the defaults, and equipping a
    // preset makes its skins the picked ones.
    [Fact]
    public void PresetSavesLoadsAndEquips()
    {
        ProfileScene.SignIn("preset");
        // None of these skins belong to a pack. Each category in use has exactly one default.
        var w1 = ProfileScene.Skin("w1", ItemCategory.Weapon, isDefault: true);
        var w2 = ProfileScene.Skin("w2", ItemCategory.Weapon);
        var p1 = ProfileScene.Skin("p1", ItemCategory.Pod, isDefault: true);
        var skins = ProfileScene.Skins(w1, w2, p1, ProfileScene.Skin("s1", ItemCategory.PaintballShell, isDefault: true));
        PresetStand stand = null;
        PlayerSkinOffline weapon = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("PresetStand");
            // _presetsLimit 2 gives presets 1 and 2 to move between.
            stand = go.AddComponent<PresetStand>().Set("_presetIdView", go.AddComponent<TMPro.TextMeshPro>()).Set("_presetsLimit", 2);
            // Builds one offline model each for Weapon and Pod, with a MeshFilter and one
            // MeshRenderer. The weapon one is kept for assertions.
            foreach (var (category, start) in new[] { (ItemCategory.Weapon, w1), (ItemCategory.Pod, p1) })
            {
                var model = new GameObject(category.ToString());
                model.transform.SetParent(go.transform);
                model.AddComponent<MeshFilter>();
                var skinnable = model.AddComponent<PlayerSkinOffline>().Set("_category", category)
                    .Set("_renderers", new List<Renderer> { model.AddComponent<MeshRenderer>() });
                if (category == ItemCategory.Weapon) weapon = skinnable;
            }
        });
        // Picks w2 before saving, so preset 1 stores a non-default weapon while the pod keeps its
        // default p1.
        skins.SavePickedSkin(w2, true);

        // Save writes Preset1_Weapon and Preset1_Pod, and the weapon model shows w2, mesh
        // included.
        stand.Save();
        Assert.Equal("w2", ProfileScene.Attribute("Preset1_Weapon"));
        Assert.Equal("p1", ProfileScene.Attribute("Preset1_Pod"));
        Assert.Same(w2, weapon.CurrentSkin);
        Assert.Equal("w2", weapon.GetComponent<MeshFilter>().sharedMesh.name);

        // Preset 2 was never saved, so the weapon shows the default w1.
        stand.Next();
        Assert.Same(w1, weapon.CurrentSkin);
        // Resetting the picked weapon first shows that preset 1 displays its saved w2 rather than
        // the current pick.
        skins.ResetPickedSkin(ItemCategory.Weapon);
        stand.Previous();
        Assert.Same(w2, weapon.CurrentSkin);

        // Equip makes preset 1's weapon the picked skin and writes the Weapon attribute.
        stand.Equip();
        skins.TryGetPickedSkin(ItemCategory.Weapon, out var picked);
        Assert.Same(w2, picked);
        Assert.Equal("w2", ProfileScene.Attribute("Weapon"));
    }

    // Another client's player applies the skin id its owner writes to the NetworkVariable; a model whose
    // renderer count differs from the skin's is left as it was.
    [Fact]
    public void OwnersSkinIdIsAppliedByOtherClients()
    {
        // b1 is every model's start skin. b2 has two RendererInfos and b3 one, while each remote
        // model has one MeshRenderer.
        var b1 = ProfileScene.Skin("b1", ItemCategory.PaintballShell, isDefault: true);
        var b2 = ProfileScene.Skin("b2", ItemCategory.PaintballShell, renderers: 2);
        var b3 = ProfileScene.Skin("b3", ItemCategory.PaintballShell);
        ProfileScene.Skins(b1, b2, b3);
        // Starts the host. Its UnityTransport is then used to connect remote clients.
        var net = RewardsScene.Host();
        var transport = net.GetComponent<Unity.Netcode.Transports.UTP.UnityTransport>();
        // Builds one player model and spawns it, inside ActAsClientProcess(0, …), as the player
        // object of a newly connected remote client id.
        PlayerSkin Remote()
        {
            PlayerSkin skin = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("RemotePlayer");
                go.AddComponent<NetworkObject>();
                go.AddComponent<MeshFilter>();
                skin = go.AddComponent<PlayerSkin>().Set("_category", ItemCategory.PaintballShell).Set("_startSkin", b1)
                    .Set("_view", PersonViews.Third).Set("_renderers", new List<Renderer> { go.AddComponent<MeshRenderer>() });
            });
            var id = transport.ConnectRemoteClient();
            net.ActAsClientProcess(0, () => skin.GetComponent<NetworkObject>().SpawnAsPlayerObject(id));
            return skin;
        }
        var first = Remote();
        var second = Remote();

        // Each owner's skin id is written straight to the NetworkVariable.
        first.NetworkSkin.Value = "b3";
        second.NetworkSkin.Value = "b2";
        // b3 matches the one renderer and is applied, mesh included. b2's two infos do not match,
        // so the second keeps b1 as CurrentSkin and its MeshFilter still has no mesh.
        Assert.Same(b3, first.CurrentSkin);
        Assert.Equal("b3", first.GetComponent<MeshFilter>().sharedMesh.name);
        Assert.Same(b1, second.CurrentSkin);
        Assert.Null(second.GetComponent<MeshFilter>().sharedMesh);
    }

    // Catalog lookups: skin by id and default per category, packs sorted by grade order and filtered by grades, packs
    // by trimmed SKU and subscription packs by id.
    [Fact]
    public void CatalogLookups()
    {
        // The SKU has spaces on both sides, yet TryGetPack finds the pack by c below.
        var common = ProfileScene.Pack(" c ", ItemCategory.Pod);
        var rare = ProfileScene.Pack("r", ItemCategory.Pod, "Rare");
        // Odd is not in the grade list, so Sort places this pack after the Common and Rare ones.
        var odd = ProfileScene.Pack("o", ItemCategory.Pod, "Odd");
        var sub = ScriptableObject.CreateInstance<SubscriptionPack>();
        sub.Sku = "s";
        // The lookup below passes this id padded with spaces and still finds the pack.
        sub.Ids.Add("colours");
        var skin = ProfileScene.Skin("p1", ItemCategory.Pod, common, isDefault: true);
        // Only p1 is a default, so the Pod default is p1 and there is no Weapon default.
        var all = ProfileScene.SO<AllSkins>(("List", new List<SkinItem> { skin, ProfileScene.Skin("p2", ItemCategory.Pod, rare) }));
        Assert.True(all.TryGetSkinByID("p1", out var found) && found == skin);
        Assert.False(all.TryGetSkinByID("x", out _));
        Assert.True(all.TryGetDefaultSkin(ItemCategory.Pod, out found) && found == skin);
        Assert.False(all.TryGetDefaultSkin(ItemCategory.Weapon, out _));

        var packs = ProfileScene.SO<CategoryPacks>(("Packs", new List<Pack> { odd, rare, common }),
            ("Grades", ProfileScene.SO<PackGrades>(("List", new List<PackGrade> { new PackGrade { Name = "Common" }, new PackGrade { Name = "Rare" } }))));
        // Sort follows the grade list's order, with the Odd grade, which is not in the list, after
        // it: odd, rare, common becomes common, rare, odd.
        packs.Sort();
        Assert.Equal(new[] { common, rare, odd }, packs.Packs);
        var grades = new List<string> { "Rare", "Odd" };
        // Keeps the sorted packs whose grade is in the list; grades is passed by ref.
        Assert.Equal(new[] { rare, odd }, packs.PacksWithGrades(ref grades));

        // Normal packs and a subscription pack in one list. TryGetSubsPacks returns just the
        // subscription pack listing the id.
        var allPacks = ProfileScene.SO<AllPacks>(("List", new List<Pack> { common, rare, sub }));
        Assert.True(allPacks.TryGetPack("c", out var pack) && pack == common);
        Assert.False(allPacks.TryGetPack("x", out _));
        Assert.True(allPacks.TryGetSubsPacks(" colours ", out var subs) && subs.Count == 1 && subs[0] == sub);
        Assert.False(allPacks.TryGetSubsPacks("other", out _));
    }

    // In the offline lobby the marker model follows the picked skin: a skin of the same model swaps its visuals
    // (Addressables), a skin of another model replaces the whole model.
    [Fact]
    public void OfflineEquipmentSwapsVisualsOrModel()
    {
        // Makes a model prefab whose Watch holds a Visuals child and sets it as the start skin's
        // SourceModel. It returns the model's Weapon EquipmentSkinOffline.
        EquipmentSkinOffline Model(string name, SkinItem start)
        {
            var prefab = EngineHost.CreatePrefab(name);
            var visuals = new GameObject("Visuals");
            visuals.transform.SetParent(prefab.transform);
            var watch = prefab.AddComponent<Watch>().Set("visuals", visuals);
            start.SourceModel = prefab;
            return prefab.AddComponent<EquipmentSkinOffline>().Set("_category", ItemCategory.Weapon).Set("_startSkin", start).Set("_skinTarget", watch);
        }
        // m1 and m2 will share the Rifle model, while m3 gets the Pistol model.
        var m1 = ProfileScene.Skin("m1", ItemCategory.Weapon, isDefault: true);
        var m2 = ProfileScene.Skin("m2", ItemCategory.Weapon);
        // Registered under m2 again, now with a WatchSkinInfo, for the visuals swap below.
        var m2Visuals = EngineHost.CreatePrefab("m2");
        m2Visuals.AddComponent<WatchSkinInfo>();
        EngineHost.RegisterResource("m2", m2Visuals);
        var m3 = ProfileScene.Skin("m3", ItemCategory.Weapon);
        var rifle = Model("Rifle", m1);
        // m2 uses the same Rifle prefab as m1, so picking it keeps the model and swaps only the
        // visuals.
        m2.SourceModel = rifle.gameObject;
        Model("Pistol", m3);
        var skins = ProfileScene.Skins(m1, m2, m3);
        EquipmentSkinOffline placed = null;
        // The placed copy sits at (1, 0, 0), so the replacing model can be checked to take over
        // its position.
        EngineHost.Build(() => placed = Object.Instantiate(rifle.gameObject, new Vector3(1, 0, 0), Quaternion.identity).GetComponent<EquipmentSkinOffline>());
        EngineHost.Step();
        // Kept to check that the old visuals are destroyed one frame after the swap.
        var oldVisuals = placed.GetComponent<Watch>().Visuals;

        // Same model: CurrentSkin and the visuals change at once, and the old visuals are gone
        // after a step.
        skins.SavePickedSkin(m2, true);
        Assert.Same(m2, placed.CurrentSkin);
        Assert.Equal("m2", placed.GetComponent<Watch>().Visuals.name.Replace("(Clone)", ""));
        EngineHost.Step();
        Assert.True(oldVisuals == null);

        // Different model: after a step the placed object is destroyed. A single
        // EquipmentSkinOffline remains, started with m3 at the old position.
        skins.SavePickedSkin(m3, true);
        EngineHost.Step();
        Assert.True(placed == null);
        var swapped = Assert.Single(Object.FindObjectsOfType<EquipmentSkinOffline>());
        Assert.Same(m3, swapped.StartSkin);
        Assert.Equal(new Vector3(1, 0, 0), swapped.transform.position);
        Assert.True(skins.TryGetPickedSkin(ItemCategory.Weapon, out var picked) && picked == m3);
    }

    // After login the picked skins load from the account's category attributes (an unknown id keeps the
    // default); without login nothing loads; a reset (logout) goes back to the defaults.
    [Fact]
    public void PickedSkinsLoadFromAttributes()
    {
        var w1 = ProfileScene.Skin("w1", ItemCategory.Weapon, isDefault: true);
        var w2 = ProfileScene.Skin("w2", ItemCategory.Weapon);
        var p1 = ProfileScene.Skin("p1", ItemCategory.Pod, isDefault: true);
        var skins = ProfileScene.Skins(w1, w2, p1);
        // Signs in with Weapon set to w2 and Pod set to gone. gone matches no skin, so Pod keeps
        // its default p1.
        ProfileScene.SignIn("loader", ("Weapon", "w2"), ("Pod", "gone"));
        skins.LoadPickedSkins();
        Assert.True(skins.TryGetPickedSkin(ItemCategory.Weapon, out var picked) && picked == w2);
        Assert.True(skins.TryGetPickedSkin(ItemCategory.Pod, out picked) && picked == p1);
        // ResetState puts the picks back to the category defaults.
        skins.ResetState();
        Assert.True(skins.TryGetPickedSkin(ItemCategory.Weapon, out picked) && picked == w1);

        // After logout, LoadPickedSkins leaves the defaults, so the w2 attribute is not applied
        // again.
        Auth.Instance.LogOut();
        skins.LoadPickedSkins();
        Assert.True(skins.TryGetPickedSkin(ItemCategory.Weapon, out picked) && picked == w1);
    }
}
