/*
 * Reads the GUI "Navigate" 2D input each frame, snaps it to the nearest of four directions while
 * keeping its strength, and uses it to tilt a stick model and to turn and scale an arrow. While
 * the HUD menu is active, a push beyond the dead zone drives the menu's timed interaction.
 * Releasing after such a push fires one flick interaction, then blocks flicks for flickCooldown.
 * Start must run before Update, because navigateAction is looked up there.
 */
using UnityEngine;
using UnityEngine.InputSystem;

public class HUD_Joystick : MonoBehaviour
{
    public Player_HUD hud;
    public HUDMenu menu;

    public GameObject stick;
    public GameObject arrow;

    public float stickMaxAngle;
    public LayerMask interactionLayers;
    public float interactDeathZone;
    private bool flickAvailable = true;
    public float flickCooldown;
    Vector3 convertedAxis;
    Vector3 convertedStickRotation;
    float arrowAngle;
    InputAction navigateAction;
    bool flickStarted;

    public Vector2 navigateInput;
    void Start()
    {
        navigateAction = hud.GUI.FindAction("Navigate");
    }
    void Update()
    {
        navigateInput = navigateAction.ReadValue<Vector2>();

        // The raw reading is kept so that the dead-zone test below uses the real strength, not the
        // snapped vector.
        Vector2 input = navigateInput;



        if (navigateInput.magnitude > 0)
        {
            // Example: raw (0.6, 0.8) has magnitude 1 and snaps to up, giving (0, 1) * 1 = (0, 1).
            navigateInput = SnapDirection(navigateInput) * input.magnitude;
        }




        convertedAxis = new Vector3(navigateInput.x, 0, navigateInput.y);
        convertedAxis = Vector3.ClampMagnitude(convertedAxis, 1);

        convertedStickRotation = new Vector3(navigateInput.x, navigateInput.y, 0);
        convertedStickRotation = Vector3.ClampMagnitude(convertedStickRotation, 1);

        // A zero input normalizes to zero, which gives an angle of 0. The Y rotation below negates
        // the angle so that a right input (-90 here) turns the arrow toward +X.
        arrowAngle = Vector2.SignedAngle(Vector2.up, new Vector2(convertedAxis.x, convertedAxis.z).normalized);

        arrow.transform.localScale = Vector3.one * convertedAxis.magnitude;
        arrow.transform.localRotation = Quaternion.Euler(0, -arrowAngle, 0);
        // Each axis tilts the stick by up to stickMaxAngle degrees: vertical input tilts it around
        // X, and horizontal input tilts it around Z.
        stick.transform.localRotation = Quaternion.Euler(convertedStickRotation.y * stickMaxAngle, 0, -convertedStickRotation.x * stickMaxAngle);

        if (hud.MenuActive)
        {
            if (input.magnitude > interactDeathZone)
            {
                // A flick is armed only when the cooldown has ended, but the timed interaction
                // keeps running either way.
                if (flickAvailable) flickStarted = true;
                menu.TimerInteract();
                return;
            }
            else
            {
                // On release, an armed flick fires Interact once and disables flicks until
                // Utils.WaitAndPerform runs its callback after flickCooldown.
                if (flickStarted)
                {
                    flickStarted = false;
                    flickAvailable = false;
                    menu.Interact();
                    Utils.WaitAndPerform(flickCooldown, () => { flickAvailable = true; });
                    return;
                }
                else menu.ResetTimer();
            }
        }
        else flickStarted = false;
    }
    private void FixedUpdate()
    {
        bool hasInput = navigateAction.ReadValue<Vector2>().magnitude > 0;
    }

    Vector2 SnapDirection(Vector2 dir)
    {
        // The angle from dir to the right axis is divided by 90 and rounded by Convert.ToInt32,
        // with ties going to even, which picks the nearest quarter turn. For (0.6, 0.8) that is
        // -53.13 / 90 = -0.59, which rounds to -1, giving -90°, so cos 0 and -sin(-90°) = 1 make
        // (0, 1).
        float angle = System.Convert.ToInt32(Vector2.SignedAngle(dir, Vector2.right) / 90) * 90 * Mathf.Deg2Rad;
        return new Vector2((float)System.Math.Cos(angle), -(float)System.Math.Sin(angle));
    }
}
