/*
 * Opens and closes the HUD menu when the GUI map's Menu action fires. Each toggle flips
 * MenuActive, turns player input off while the menu is open, informs the mover, opens or closes
 * HUDMenu, switches the cursor lock, and raises Opened or Closed. ForbidUsage blocks all further
 * toggles.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SpatialTracking;

public class Player_HUD : MonoBehaviour
{
    public InputActionMap GUI;
    public PlayerData data;
    public GameObject camRollConstraint;
    public Transform handPoint;
    public Transform cameraPoint;
    [Range(0, 5)]
    public float offsetMultiplier;

    [HideInInspector]
    public bool MenuActive;

    public HUDMenu HUDMenu;

    public UnityEvent Closed;
    public UnityEvent Opened;

    private bool _canUse = true;

    private void Awake()
    {
        // The cursor starts locked, which matches the closed state.
        Cursor.lockState = CursorLockMode.Locked;
        // The GUI map is replaced by the one found in data.Actions, whatever was set in the
        // inspector.
        GUI = data.Actions.FindActionMap("GUI");
    }

    private void Update()
    {
        InputHandle();
    }

    private void InputHandle()
    {
        if (GUI.FindAction("Menu").WasPerformedThisFrame())
        {
            ToggleHud();
        }
    }

    private void ToggleHud()
    {
        if (!_canUse)
        {
            return;
        }

        MenuActive = !MenuActive;

        // Input is the inverse of the menu state, so the player cannot act while the menu is open.
        data.Player.ChangeInputState(!MenuActive);
        data.Mover.InMenu(MenuActive);

        Logger.Log($"[{nameof(Player_HUD)}] Menu Active: {MenuActive}");

        if (MenuActive)
        {
            HUDMenu.Open();
            Cursor.lockState = CursorLockMode.Confined;
            Opened?.Invoke();
        }
        else
        {
            HUDMenu.Close();
            Cursor.lockState = CursorLockMode.Locked;
            Closed?.Invoke();
        }
    }

    public void Close()
    {
        // Close only toggles when the menu is open, so calling it twice is harmless.
        if (MenuActive)
        {
            ToggleHud();
        }
    }

    public void ForbidUsage()
    {
        // No method sets this back to true, and Close also goes through ToggleHud, so an open menu
        // cannot be closed afterwards.
        _canUse = false;
    }
}
