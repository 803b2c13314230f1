/*
 * On clients, plays a default haptic clip on the left, right or both controllers whenever one of
 * the listed input actions is performed. When UseSelectEnter is set, it also relays the
 * interactor's select events and, while a Paintball_Pod is selected, forwards that pod's shake and
 * spill events as UnityEvents. Subscriptions made in Start and OnSelectEntered are undone in
 * OnDestroy and OnSelectExited.
 */
using NaughtyAttributes;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.XR.Interaction.Toolkit;
using Controller = Oculus.Haptics.Controller;

public class Oculus_Haptics : MonoBehaviour
{
    /// <summary>
    /// Picks the left or right controller; only read when useBoth is false.
    /// </summary>
    [ShowIf("useBoth", true)] public bool isLeft;
    public bool useBoth;

    [Space]
    public List<InputActionReference> TargetActions = new List<InputActionReference>();

    [Space]
    public Oculus.Haptics.HapticClip DefaultClip;

    [Space]
    public XRBaseControllerInteractor Interactor;
    public bool UseSelectEnter;

    [ShowIf("UseSelectEnter", false)] public UnityEvent SelectEntered;
    public UnityEvent BallsShakeHappened;
    public UnityEvent BallsSpillHappened;

    private const string _logStart = "[Oculus_Haptics]";

    private Oculus.Haptics.HapticClipPlayer _hapticPlayer;

    private void Start()
    {
        // On the server nothing is subscribed and _hapticPlayer stays null, so HapticsDefault
        // returns without playing.
        if (Utils.IsServer)
        {
            return;
        }

        for (int i = 0; i < TargetActions.Count; i++)
        {
            // Unresolved references are logged and skipped instead of stopping the loop; OnDestroy
            // applies the same null check when unsubscribing.
            if (TargetActions[i].action == null)
            {
                Logger.LogError($"{_logStart} Couldn't load action {TargetActions[i].name}!", this);
                continue;
            }

            TargetActions[i].action.performed += OnTargetActionPerformed;
        }

        _hapticPlayer = new Oculus.Haptics.HapticClipPlayer(DefaultClip);

        // Interactor is only required when UseSelectEnter is true; OnDestroy removes these
        // listeners whenever Interactor is set, even if they were never added.
        if (UseSelectEnter)
        {
            Interactor.selectEntered.AddListener(OnSelectEntered);
            Interactor.selectExited.AddListener(OnSelectExited);
        }
    }

    private void OnDestroy()
    {
        for (int i = 0; i < TargetActions.Count; i++)
        {
            if (TargetActions[i].action != null)
            {
                TargetActions[i].action.performed -= OnTargetActionPerformed;
            }
        }

        if(Interactor != null)
        {
            Interactor.selectEntered.RemoveListener(OnSelectEntered);
            Interactor.selectExited.RemoveListener(OnSelectExited);
        }
    }

    private void OnSelectEntered(SelectEnterEventArgs args)
    {
        SelectEntered?.Invoke();

        // The pod is looked up on the root of the selected object, so selecting any child of the
        // pod counts; OnSelectExited removes the same handlers so they do not pile up over
        // repeated grabs.
        if (args.interactableObject.transform.root.TryGetComponent(out Paintball_Pod pod))
        {
            pod.BallsSpillHappened += OnBallsSpillHappened;
            pod.ShakeSoundPerformer.BallsShakeHappened += OnBallsShakeHappened;
        }
    }

    private void OnSelectExited(SelectExitEventArgs args)
    {
        if (args.interactableObject.transform.root.TryGetComponent(out Paintball_Pod pod))
        {
            pod.BallsSpillHappened -= OnBallsSpillHappened;
            pod.ShakeSoundPerformer.BallsShakeHappened -= OnBallsShakeHappened;
        }
    }

    private void OnBallsShakeHappened() => BallsShakeHappened?.Invoke();
    private void OnBallsSpillHappened() => BallsSpillHappened?.Invoke();

    private void OnTargetActionPerformed(InputAction.CallbackContext context)
    {
        HapticsDefault();
    }

    public void HapticsDefault()
    {
        if (_hapticPlayer == null)
        {
            return; 
        }

        // Example: useBoth false and isLeft true plays on Controller.Left; useBoth true ignores
        // isLeft and plays on both.
        var controller = Controller.Both;
        if (useBoth == false)
        {
            controller = isLeft ? Controller.Left : Controller.Right;
        }

        _hapticPlayer.Play(controller);
    }
}
