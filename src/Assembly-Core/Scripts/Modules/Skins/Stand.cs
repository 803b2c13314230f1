/*
 * Shows one category's skins as pages, where each page is one pack from the grade-filtered list.
 * Awake builds that list, and Init checks the login, capacity and pack lists before opening the
 * first page. NextPage refuses to start while a previous page load is still running. NextPack
 * clears the old items, steps the pack index with wraparound and instantiates up to _capacity
 * items, loading each model through AssetLoader one after another. It then updates the selection,
 * grade, lock and page-number displays. Pressing an unlocked item saves that skin as picked
 * through Skins. An unlock event from the shown pack enables the items and hides the lock.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xsolla.Core;

public class Stand : MonoBehaviour
{
    public ItemCategory ItemCategory => _categoryPacks.Category;
    public UnityEngine.Events.UnityEvent SkinPicked;

    private const string _itemFoldout = "Grid Settings";
    private const string _logStart = "[Stand]";

    /// <summary>
    /// Maximum number of items on one page. A value of 0 stops Init.
    /// </summary>
    [SerializeField] private int _capacity;
    [SerializeField] private CategoryPacks _categoryPacks;
    [SerializeField] private GridLayoutGroup _grid;
    [SerializeField] private TMP_Text _pageNumberView;
    [SerializeField] private Image _selectedIndicator;
    [SerializeField] private Image _gradeIndicator;
    [PackGradeSelector][SerializeField] private List<string> _gradesToInclude = new();
    [SerializeField] private StandLock _lock;
    [SerializeField][Foldout(_itemFoldout)] private StandItem _itemTemplate;
    [SerializeField][Foldout(_itemFoldout)] private Vector3 _offset;
    [SerializeField][Foldout(_itemFoldout)] private Vector3 _rotation;
    [SerializeField][Foldout(_itemFoldout)] private float _scale;

    private readonly List<StandItem> _items = new();
    /// <summary>
    /// The page load still in progress, used to reject overlapping page changes.
    /// </summary>
    private Task _curTask;
    private List<Pack> _packs;
    /// <summary>
    /// -1 means no page has been shown yet, so the first forward step lands on index 0.
    /// </summary>
    private int _curPackId = -1;
    private bool _frameLock = false;


    private void Awake()
    {
        // Init validates both the full pack list of _categoryPacks and this filtered result.
        _packs = _categoryPacks.PacksWithGrades(ref _gradesToInclude);

        Init();
    }

    public void Init()
    {
        if (Auth.Instance == null || !Auth.Instance.LoggedIn)
        {
            Logger.LogError($"{_logStart} Login required!", this);
            return;
        }

        if (_capacity == 0)
        {
            Logger.LogError($"{_logStart} Capacity is 0!", this);
            return;
        }

        if (_categoryPacks.Packs == null || _categoryPacks.Packs.Count == 0)
        {
            Logger.LogError($"{_logStart} CategoryPacks {_categoryPacks.name} packs list is null or empty!", this);
            return;
        }

        if (_packs == null || _packs.Count == 0)
        {
            Logger.LogError($"{_logStart} _packs list is null or empty!", this);
            return;
        }

        // This placeholder stays until NextPack finishes loading every item and writes the real
        // page number.
        _pageNumberView.text = "Page 0";
        NextPage(true);
    }

    private void OnDestroy()
    {
        Unload();

        // The handler on the currently shown pack is still attached, so it is removed from every
        // pack here.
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

        // Page changes are ignored while an earlier NextPack is still awaiting asset loads.
        if (_curTask != null && !_curTask.IsCompleted)
        {
            Logger.LogError($"{_logStart} Can't load new page because there is an unfinished task! Task status: {_curTask.Status}", this);
            return;
        }

        // The task is stored, not awaited. Any exception it throws is captured in _curTask.
        _curTask = NextPack(forward);
    }

    private async Task NextPack(bool forward)
    {
        Logger.Log($"{_logStart} Start of NextPack method");
        if (_curPackId != -1)
        {
            _packs[_curPackId].UnlockHappened -= Unlock;
        }

        Unload();

        // Example with 3 packs: forward from index 2 gives 3, which wraps to 0. Backward from 0
        // gives -1, which wraps to 2.
        int dir = forward ? 1 : -1;
        _curPackId += dir;
        if (_curPackId >= _packs.Count)
        {
            _curPackId = 0;
        }

        if (_curPackId < 0)
        {
            _curPackId = _packs.Count - 1;
        }

        Pack curPack = _packs[_curPackId];
        bool selectedIndicatorActive = false;
        GameObject indicatorTarget = _selectedIndicator.gameObject;

        Skins.Instance.TryGetPickedSkin(_categoryPacks.Category, out var pickedSkin);

        for (int i = 0; i < curPack.Skins.Count; i++)
        {
            // Example: with a capacity of 4 and a pack of 6 skins, only indices 0 to 3 are shown.
            if (i + 1 > _capacity)
            {
                break;
            }
            StandItem obj = Instantiate(_itemTemplate, _grid.transform);
            SkinItem skin = curPack.Skins[i];

            // Models are loaded one at a time. Each item already exists before its model arrives.
            GameObject go = await AssetLoader.Load(skin.AssetID);
            go.transform.SetParent(obj.transform);
            go.transform.localPosition = _offset;
            var quaternion = Quaternion.identity;
            quaternion.eulerAngles = _rotation;
            go.transform.localRotation = quaternion;
            // Multiplies the model's existing scale rather than replacing it.
            go.transform.localScale *= _scale;
            // In a locked pack, each item starts with its interactor disabled.
            obj.Init(skin, go, curPack.Unlocked);
            obj.Interactor.ButtonPressed += OnSkinPicked;
            _items.Add(obj);

            // Reference comparison of skin assets. A match moves the indicator onto this item.
            if (pickedSkin != null && skin == pickedSkin)
            {
                selectedIndicatorActive = true;
                indicatorTarget = obj.gameObject;
            }
        }

        // Removing before adding keeps the handler attached only once when the same pack is shown
        // again.
        curPack.UnlockHappened -= Unlock;
        curPack.UnlockHappened += Unlock;

        // If no item matched, the target is the indicator's own GameObject, so the indicator keeps
        // its position and is hidden.
        UpdateSelectedIndicator(selectedIndicatorActive, indicatorTarget);
        UpdateGradeIndicator(curPack);
        _lock.gameObject.SetActive(!curPack.Unlocked);

        _pageNumberView.text = "Page " + (_curPackId + 1);
        Logger.Log($"{_logStart} End of NextPack method");
    }

    private void UpdateSelectedIndicator(bool active, GameObject target)
    {
        // Copies the target's x and y but keeps the indicator's own z.
        var pos = target.transform.localPosition;
        pos.z = _selectedIndicator.transform.localPosition.z;
        _selectedIndicator.transform.localPosition = pos;
        _selectedIndicator.gameObject.SetActive(active);
    }

    private void UpdateGradeIndicator(Pack pack)
    {
        // An unknown grade name hides the indicator and logs an error.
        if (_categoryPacks.Grades.TryGetGradeByName(pack.Grade, out var grade))
        {
            _gradeIndicator.gameObject.SetActive(true);
            _gradeIndicator.color = grade.Color;
        }
        else
        {
            _gradeIndicator.gameObject.SetActive(false);
            Debug.LogError($"{_logStart} Couldn't find grade with " + pack.Grade + " name!", this);
        }
    }

    private void Unlock()
    {
        // Enables every item on the current page and hides the lock overlay.
        for (int i = 0; i < _items.Count; i++)
        {
            _items[i].Unlock();
        }

        _lock.gameObject.SetActive(false);
    }

    private void OnSkinPicked(GameObject target)
    {
        if (_frameLock) return;
        // The flag stays set until the callback handed to Utils.W1Frame clears it. Further presses
        // before then return early.
        _frameLock = true;
        Utils.W1Frame(() => { _frameLock = false; });
        SkinPicked?.Invoke();
        StandItem skinItem = null;
        // Finds the item whose GameObject is the one that was pressed.
        for (int i = 0; i < _items.Count; i++)
        {
            if (target == _items[i].gameObject)
            {
                skinItem = _items[i];
                break;
            }
        }
        if (skinItem == null)
        {
            Logger.LogError($"{_logStart} OnSkinPicked couldn't find item with gameObject " + target.name + "!", this);
            return;
        }

        // Stores the choice globally and moves the indicator to the pressed item.
        Skins.Instance.SavePickedSkin(skinItem.Skin, true);
        UpdateSelectedIndicator(true, target);
    }

    private void Unload()
    {
        if (_items.Count == 0) return;

        for (int i = 0; i < _items.Count; i++)
        {
            // Detaches the handler before disposing, so a destroyed item cannot call back.
            _items[i].Interactor.ButtonPressed -= OnSkinPicked;
            _items[i].Dispose();
        }

        _items.Clear();
    }

    public void OpenStore()
    {
        // Logged-out and anonymous users get no store link.
        if (!Auth.Instance.LoggedIn) return;

        if (Auth.Instance.UserInfo.is_anonymous == true) return;

        var url = Shop.Instance.GetUrlForCategory(ItemCategory);
        var token = XsollaToken.AccessToken;
        // The category URL gets the access token and remember_me=false appended as query
        // parameters.
        Application.OpenURL(url + "?token=" + token + "&remember_me=false");
    }
}
