/*
 * Shows the skins of one pack at a time from a cosmetic category, in a grid, and pages through
 * that category's packs after filtering them by grade. Choosing a category rebuilds the filtered
 * pack list and opens its first page. Each page change unsubscribes from the old pack's unlock
 * event, destroys the old items, builds up to _capacity new ones and subscribes to the new pack.
 * Picking an item saves it through Skins and moves the selection indicator onto it. _curPackId
 * indexes _packs, and -1 means no page has been shown yet.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;
using Xsolla.Core;

public class PaintballStand : MonoBehaviour
{
    /// <summary>
    /// Base address for OpenStore, which appends the access token and a remember_me flag as query
    /// parameters.
    /// </summary>
    [SerializeField]
    private string _url;
    // Integer that limits the amount of cosmetic items shown at a given time
    [SerializeField]
    private int _capacity;
    [SerializeField]
    private CategoryPacks _shellCategory;
    [SerializeField]
    private CategoryPacks _paintCategory;
    [SerializeField]
    private GridLayoutGroup _grid;

    /// <summary>
    /// Grade names that PacksWithGrades uses, passed by ref, to filter which packs of the category
    /// become pages.
    /// </summary>
    [SerializeField, PackGradeSelector]
    private List<string> _gradesToInclude = new();
    [SerializeField]
    private TMP_Text _pageNumberView;
    [SerializeField]
    private Image _selectedIndicator;
    [SerializeField]
    private Image _gradeIndicator;

    [SerializeField]
    private StandLock _lock;
    [SerializeField]
    private ColorStandItem _itemTemplate;

    /// <summary>
    /// Items built for the page now shown. Unload empties this list before each rebuild.
    /// </summary>
    private readonly List<ColorStandItem> _items = new();

    private const string _logStart = "[PaintballStand]";

    // Reference to the category for cosmetic items, e.g "Shell" or "Paint"
    private CategoryPacks _curCategory;
    // ID of the pack (subcategory of current category)
    private int _curPackId = -1;
    /// <summary>
    /// Grade-filtered packs of _curCategory. A page number is an index into this list.
    /// </summary>
    private List<Pack> _packs;

    public UnityEvent SkinPicked;
    /// <summary>
    /// Set when a pick is handled and cleared only by OnFrameChanged, so further picks are dropped
    /// until then.
    /// </summary>
    private bool _frameLock;

    private void Awake()
    {
        // If no one is logged in, nothing is built here, and ShellCategory or PaintCategory must
        // be called later.
        if (Auth.ExistsAndLoggedIn)
            ShellCategory();
    }

    public void ShellCategory()
    {
        UpdateCategory(_shellCategory);
    }

    public void PaintCategory()
    {
        UpdateCategory(_paintCategory);
    }

    private void UpdateCategory(CategoryPacks category)
    {
        if (!Auth.ExistsAndLoggedIn)
        {
            Logger.LogError($"{_logStart} Login required!", this);
            return;
        }

        // Choosing the category already shown does nothing, so the current page stays open.
        if (_curCategory == category)
            return;

        // The old pack must be unsubscribed before _packs is replaced, because _curPackId only
        // indexes the old list.
        if (_curPackId != -1)
            _packs[_curPackId].UnlockHappened -= Unlock;
        // With the index at -1, the forward step in NextPack lands on index 0, the first pack.
        _curPackId = -1;
        _curCategory = category;
        _packs = _curCategory.PacksWithGrades(ref _gradesToInclude);
        Init();
    }

    private void Init()
    {
        if (_capacity == 0)
        {
            Logger.LogError($"{_logStart} Capacity is 0!", this);
            return;
        }

        if (_curCategory.Packs == null || _curCategory.Packs.Count == 0)
        {
            Logger.LogError($"{_logStart} CategoryPacks {_curCategory.name} packs list is null or empty!", this);
            return;
        }

        if (_packs == null || _packs.Count == 0)
        {
            Logger.LogError($"{_logStart} _packs list is null or empty!", this);
            return;
        }
        
        // NextPage replaces this right away with the 1-based number of the page it opens.
        _pageNumberView.text = "Page " + 0;

        // NextPage(true) instead of NextPack(true) to ensure that Auth is present
        NextPage(true);
    }

    /// <summary>
    /// Unsubscribes every pack in the current list, not only the one shown, so no pack keeps
    /// calling Unlock after destruction.
    /// </summary>
    private void OnDestroy()
    {
        Unload();

        if (_packs == null)
            return;

        for (int i = 0; i < _packs.Count; i++)
        {
            _packs[i].UnlockHappened -= Unlock;
        }
    }

    public void NextPage(bool forward)
    {
        if (Auth.Instance == null || !Auth.Instance.LoggedIn)
        {
            Logger.LogError($"{_logStart} Login required!", this);
            return;
        }

        NextPack(forward);
    }

    private void NextPack(bool forward)
    {
        Logger.Log($"{_logStart} Start of NextPack method");

        if (_curPackId != -1)
        {
            _packs[_curPackId].UnlockHappened -= Unlock;
        }
            
        Unload();

        int dir = forward ? 1 : -1;

        // Pages wrap around. With 3 packs, going forward from 2 gives 3, which resets to 0. Going
        // back from 0 gives -1, which becomes 2.
        _curPackId += dir;

        if (_curPackId >= _packs.Count)
            _curPackId = 0;

        if (_curPackId < 0)
            _curPackId = _packs.Count - 1;

        Pack pack = _packs[_curPackId];
        bool pickedSkinFound = false;
        // When nothing matches, the target is the indicator itself, so its position stays the same
        // and it is hidden.
        GameObject cursorTarget = _selectedIndicator.gameObject;

        // The bool result is ignored. pickedSkin is null when nothing is picked, and it is only
        // compared when non-null.
        Skins.Instance.TryGetPickedSkin(_curCategory.Category, out SkinItem pickedSkin);
        Logger.Log($"{_logStart} [{_curCategory.Category}] Picked skin {(pickedSkin != null ? pickedSkin.name : "none")}");

        for (int i = 0; i < pack.Skins.Count; i++)
        {
            // Caps the grid at _capacity. With 6 and a 10-skin pack, items 0 to 5 are built and
            // the loop stops at i = 6.
            if (i + 1 > _capacity)
                break;
            
            ColorStandItem item = Instantiate(_itemTemplate, _grid.transform);
            // The cast throws InvalidCastException if a pack holds a skin that isn't a
            // ColorSkinItem.
            ColorSkinItem skin = (ColorSkinItem)pack.Skins[i];
            item.Init(skin, pack.Unlocked);
            item.Interactor.ButtonPressed += OnSkinPicked;
            _items.Add(item);

            if (pickedSkin != null && pack.Skins[i] == pickedSkin)
            {
                pickedSkinFound = true;
                cursorTarget = item.gameObject;
            }
        }

        // Forces the grid layout now, so the new items have their final positions before the
        // indicator copies one of them.
        _grid.CalculateLayoutInputHorizontal();
        _grid.CalculateLayoutInputVertical();
        _grid.SetLayoutHorizontal();
        _grid.SetLayoutVertical();

        // Removing before adding keeps a single subscription even when the same pack is shown
        // again, for example if there is only one pack.
        pack.UnlockHappened -= Unlock;
        pack.UnlockHappened += Unlock;

        UpdateSelectedIndicator(pickedSkinFound, cursorTarget);
        UpdateGradeIndicator(pack);
        // The lock overlay shows while the pack is locked. Unlock hides it later without a
        // rebuild.
        _lock.gameObject.SetActive(!pack.Unlocked);

        _pageNumberView.text = "Page " + (_curPackId + 1); // Human-like page count from 1

        Logger.Log($"{_logStart} End of NextPack method");
    }

    private void UpdateSelectedIndicator(bool active, GameObject target)
    {
        if (target != null)
        {
            // The target needs a RectTransform. Its world position is what the indicator copies.
            RectTransform rTransform = target.GetComponent<RectTransform>();
            Logger.Log($"{_logStart} {target.name}; Pos: {target.transform.position}; Local pos: {target.transform.localPosition}; rPos: {rTransform.position}; rLocalPos: {rTransform.localPosition}; rAnchoredPos: {rTransform.anchoredPosition}");
            Vector3 pos = rTransform.position;
            // Keeps the indicator's own depth, so only x and y follow the target.
            pos.z = _selectedIndicator.transform.position.z;
            _selectedIndicator.transform.position = pos;
        }
        _selectedIndicator.gameObject.SetActive(active);
    }

    private void UpdateGradeIndicator(Pack pack)
    {
        // Looks up the pack's grade by name in the category's grades. An unknown name hides the
        // indicator and logs an error.
        if (_curCategory.Grades.TryGetGradeByName(pack.Grade, out PackGrade grade))
        {
            _gradeIndicator.gameObject.SetActive(true);
            _gradeIndicator.color = grade.Color;
            return;
        }
        else
        {
            _gradeIndicator.gameObject.SetActive(false);
            Debug.LogError($"{_logStart} Couldn't find grade with {pack.Grade} name!", this);
        }
    }

    /// <summary>
    /// Called through the shown pack's UnlockHappened event. It unlocks the existing items in place
    /// instead of rebuilding the page.
    /// </summary>
    private void Unlock()
    {
        for (int i = 0; i < _items.Count; i++)
        {
            _items[i].Unlock();
        }

        _lock.gameObject.SetActive(false);
    }

    private void OnSkinPicked(GameObject target)
    {
        Logger.Log($"{_logStart} [{_curCategory.Category}] [{nameof(OnSkinPicked)}] {target.name}");

        // A pick that arrives while the lock is set is ignored entirely, including the SkinPicked
        // event.
        if (_frameLock)
            return;

        _frameLock = true;
        Utils.W1Frame(OnFrameChanged);

        // SkinPicked fires before the lookup, so listeners are called even when the target turns
        // out not to be one of the items.
        SkinPicked?.Invoke();

        ColorStandItem item = null;

        for (int i = 0; i < _items.Count; i++)
        {
            if (target == _items[i].gameObject)
            {
                item = _items[i];
                break;
            }
        }

        if (item == null)
        {
            Logger.LogError($"{_logStart} OnSkinPicked couldn't find item with gameObject {target.name}!", this);
            return;
        }

        // Saves the skin with the flag set to true. Offline players listening to PickedSkinChanged
        // may then apply it.
        Skins.Instance.SavePickedSkin(item.Skin, true);
        UpdateSelectedIndicator(true, target);
    }

    private void OnFrameChanged()
    {
        _frameLock = false;
    }

    private void Unload()
    {
        // A null target hides the indicator and leaves its position unchanged.
        UpdateSelectedIndicator(false, null);

        if (_items.Count == 0) return;

        for (int i = 0; i < _items.Count; i++)
        {
            // The handler is detached before Dispose, so a disposed item can't call OnSkinPicked.
            _items[i].Interactor.ButtonPressed -= OnSkinPicked;
            _items[i].Dispose();
        }

        _items.Clear();
    }

    public void OpenStore()
    {
        // Does nothing unless the user is logged in and not anonymous.
        if (!Auth.Instance.LoggedIn)
            return;

        if (Auth.Instance.UserInfo.is_anonymous == true)
            return;

        Application.OpenURL(_url + "?token=" + XsollaToken.AccessToken + "&remember_me=false");
    }
}
