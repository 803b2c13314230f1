/*
 * Builds the lobby profile fixtures used by the skin tests: packs, skins with a registered prefab,
 * the Skins component over an AllSkins catalog, and stands wired to a CategoryPacks. When Skin is
 * given a pack, it adds the new skin to that pack. SignIn resets XsollaBackend before signing in.
 * Attribute reads from that same backend under the signed-in user's name, so it needs a prior
 * SignIn. Skins and Stand create their components inside EngineHost.Build and return the instance
 * assigned in that callback.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Auth;
using Xsolla.Core;

// The lobby's profile objects as the scene holds them: a signed-in Auth, the Skins singleton with its catalog, skins
// registered as Addressables (a prefab per AssetID) and stands.
internal static class ProfileScene
{
    /// <summary>
    /// Forwards the field/value pairs unchanged to RewardsScene.SO.
    /// </summary>
    public static T SO<T>(params (string Field, object Value)[] fields) where T : ScriptableObject => RewardsScene.SO<T>(fields);

    public static Auth SignIn(string user, params (string Key, string Value)[] attributes)
    {
        // The reset runs before RewardsScene.SignIn, so the user and attributes it creates go into
        // a backend that was just cleared.
        XsollaBackend.Reset();
        return RewardsScene.SignIn(user, attributes);
    }

    public static string Attribute(string key)
    {
        // Finds the account by the username in Auth.Instance.UserInfo, so it fails without a
        // signed-in user. The bool result of TryGetAttribute is ignored, so a missing key returns
        // whatever TryGetAttribute left in value.
        XsollaBackend.TryGetAttribute(XsollaBackend.FindByUsername(Auth.Instance.UserInfo.username).Id, key, out var value);
        return value;
    }

    // A skin and its Addressables prefab: a model whose SkinInfo holds `renderers` infos for each view.
    public static SkinItem Skin(string id, ItemCategory category, Pack pack = null, bool isDefault = false, int renderers = 1)
    {
        var skin = ScriptableObject.CreateInstance<SkinItem>();
        skin.name = id;
        skin.AssetID = id;
        skin.Category = category;
        skin.Default = isDefault;
        skin.Source = pack;
        // Skipped when pack is null, as for the skins the preset and network tests build without a
        // pack.
        pack?.Add(skin);
        var prefab = EngineHost.CreatePrefab(id);
        var infos = new List<RendererInfo>();
        // Each RendererInfo gets a mesh named after the skin id and an empty material array. The
        // tests check the applied skin through MeshFilter.sharedMesh.name, and renderers = 2
        // yields two entries.
        for (int i = 0; i < renderers; i++) infos.Add(new RendererInfo { Mesh = new Mesh { name = id }, Materials = new Material[0] });
        // The same list goes into both _fpvInfo and _tpvInfo, so both views have the same renderer
        // count.
        prefab.AddComponent<SkinInfo>().Set("_fpvInfo", infos).Set("_tpvInfo", infos);
        // Registered under the id, which is also the skin's AssetID.
        EngineHost.RegisterResource(id, prefab);
        return skin;
    }

    public static Pack Pack(string sku, ItemCategory category, string grade = "Common", bool unlocked = true)
    {
        var pack = ScriptableObject.CreateInstance<Pack>();
        // The Unity object name and the SKU are both set to sku exactly as given, with no
        // trimming.
        pack.name = pack.Sku = sku;
        pack.Category = category;
        pack.Grade = grade;
        pack.Unlocked = unlocked;
        return pack;
    }

    public static Skins Skins(params SkinItem[] skins)
    {
        Skins result = null;
        var all = ScriptableObject.CreateInstance<AllSkins>();
        // The catalog is filled with a copy of the given array, in argument order.
        all.Fill(new List<SkinItem>(skins));
        // result is assigned inside the build callback and is only read after Build returns.
        EngineHost.Build(() => result = new GameObject("Skins").AddComponent<Skins>()
            .Set("_allSkins", all).Set("_pickedSkinChanged", ScriptableObject.CreateInstance<GameEvent>()));
        return result;
    }

    // A stand with its grid, page text, indicators and lock; its items are clones of a template with a pointer button.
    public static Stand Stand(CategoryPacks packs, int capacity, params string[] grades)
    {
        // The template's StandItem has its _interactor pointed at a ButtonPointerInteractor on the
        // same object. Tests use it to pick a skin through Interactor.OnPointerUp.
        var template = EngineHost.CreatePrefab("StandItem");
        template.AddComponent<StandItem>().Set("_interactor", template.AddComponent<ButtonPointerInteractor>());
        Stand stand = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Stand");
            // Local helper that creates each named part as a child of the stand object.
            GameObject Child(string name) { var c = new GameObject(name); c.transform.SetParent(go.transform); return c; }
            // _gradesToInclude gets a copy of grades, and _scale is fixed at 1.
            stand = go.AddComponent<Stand>().Set("_capacity", capacity).Set("_categoryPacks", packs)
                .Set("_grid", Child("Grid").AddComponent<GridLayoutGroup>()).Set("_pageNumberView", Child("Page").AddComponent<TextMeshPro>())
                .Set("_selectedIndicator", Child("Selected").AddComponent<Image>()).Set("_gradeIndicator", Child("Grade").AddComponent<Image>())
                .Set("_gradesToInclude", new List<string>(grades)).Set("_lock", Child("Lock").AddComponent<StandLock>())
                .Set("_itemTemplate", template.GetComponent<StandItem>()).Set("_scale", 1f);
        });
        return stand;
    }

    /// <summary>
    /// Reads the stand's private _items list. After a page change it holds the items of the new
    /// page, as the skin tests show.
    /// </summary>
    public static List<StandItem> Items(Stand stand) => stand.Get<List<StandItem>>("_items");
}
