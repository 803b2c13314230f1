/*
 * Card-based HUD menu. Each named Menu supplies the texture, object and timer settings for the
 * fixed set of MenuCard slots. A stack records visited menus for the Return action, and the card
 * with the largest scale counts as selected. Open always restarts at menu 0 and hides the menu
 * hand; Close shows it again.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class HUDMenu : MonoBehaviour
{
    [SerializeField] private UIWindow _menuWindow;
    [SerializeField] private Player_HUD _playerHUD;
    [SerializeField] private List<Menu> _menus = new List<Menu>();

    [SerializeField] private List<MenuCard> _menuCards = new List<MenuCard>();
    [SerializeField] private CardsAnimator _cards;
    [SerializeField] private GameObject _menuHand;
    [SerializeField] private Image _timer;

    private readonly Dictionary<string, int> _nameMenuIdPairs = new Dictionary<string, int>();
    private readonly Stack<int> _menuStack = new Stack<int>();

    private int _currentMenuId = 0;
    private MenuCard _lastActiveCard;

    public UnityEvent CardInteractionHappened;
    
    private void Awake()
    {
        for (int i = 0; i < _menus.Count; i++)
        {
            // Maps each name to its index; a repeated name ends up with its last index.
            _nameMenuIdPairs[_menus[i].Name] = i;
        }
    }

    private void Update()
    {
        if (_playerHUD.GUI.FindAction("Return", throwIfNotFound: false).WasPerformedThisFrame())
        {
            OpenPreviousMenu();
        }
    }

    public void OpenPreviousMenu()
    {
        // The top of the stack is the open menu, so going back needs another entry beneath it.
        if (_menuStack.Count < 2)
        {
            return;
        }

        // Pops the current menu and reopens the one below without pushing it, so that one stays on
        // top.
        _menuStack.Pop();
        OpenMenu(_menuStack.Peek(), false);
    }

    public void OpenMenu(string name)
    {
        // An unknown name throws KeyNotFoundException.
        OpenMenu(_nameMenuIdPairs[name], true);
    }

    private void EnableHandVisuals(bool state)
    {
        _menuHand.active = state;
    }

    public void OpenMenu(int menuId, bool updateStack)
    {
        Logger.Log("[HUDMenu] [OpenMenu] Trying to open Menu " + _menus[menuId].Name);
        // Assign textures
        for (int i = 0; i < _menuCards.Count; i++)
        {
            // Each menu needs at least as many cards as there are _menuCards slots.
            Card mCard = _menus[menuId].Cards[i];
            _menuCards[i].Setup(i, mCard.Texture, mCard.GO, _timer, mCard.HasTimer, mCard.Duration);
            Logger.Log($"[{nameof(HUDMenu)}] [{nameof(OpenMenu)}] " +
                $"Initializing card {i} with gameObject {mCard.GO.name}");
        }

        _currentMenuId = menuId; 
        _cards.AnimateShuffle();

        if (updateStack)
        {
            _menuStack.Push(_currentMenuId);
        }
    }

    private MenuCard GetActiveCard()
    {
        // The card with the largest x scale counts as selected; on a tie the lower index wins.
        float scale = _menuCards[0].transform.localScale.x;
        int id = 0;

        for (int i = 1; i < _menuCards.Count; i++)
        {
            float currentScale = _menuCards[i].transform.localScale.x;

            if (currentScale > scale)
            {
                scale = currentScale;
                id = i;
            }
        }

        return _menuCards[id];
    }

    public void TimerInteract()
    {
        MenuCard card = GetActiveCard();
        // Switching to another card clears timer progress so it doesn't carry over.
        if (card != _lastActiveCard)
        {
            ResetTimer();
        }

        _lastActiveCard = card;

        // Only timer cards are triggered here, and CardInteractionHappened is not raised.
        if (!card.HasTimer)
        {
            return;
        }

        _cards.AnimateSelect();
        card.Interact();
    }

    public void Interact()
    {
        MenuCard card = GetActiveCard();
        if (card != _lastActiveCard)
        {
            ResetTimer();
        }

        _lastActiveCard = card;

        _cards.AnimateSelect();
        card.Interact();
        CardInteractionHappened.Invoke();
    }

    public void ResetTimer()
    {
        _timer.fillAmount = 0;
        for (int i = 0; i < _menuCards.Count; i++)
        {
            _menuCards[i].ResetTimer();
        }
    }

    public void Open()
    {
        // Clearing state first makes every opening start at menu 0 with a one-entry stack.
        ResetState();
        _menuWindow.Open();
        OpenMenu(_currentMenuId, true);
        EnableHandVisuals(false);
    }

    public void Close()
    {
        EnableHandVisuals(true);
        _menuWindow.Close();
    }

    private void ResetState()
    {
        _menuStack.Clear();
        _currentMenuId = 0;
    }
}
