/*
 * Runs a round that ends when either team's start-area button is pressed. Once the round is
 * entered, both buttons are looked up and subscribed. The first press notifies the client-server
 * interactor, drops both subscriptions and moves to the first possible next state.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using Object = UnityEngine.Object;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/InRoundMIVOBEX", order = 51)]
public class InRoundMIVOBEX : InRound
{
    private TeamButton _teamAButton;
    private TeamButton _teamBButton;

    public override void OnEnteredFinished()
    {
        _teamAButton = TeamsRegistry.TeamA.StartArea.TeamButton;
        _teamBButton = TeamsRegistry.TeamB.StartArea.TeamButton;

        // A start area without a button is skipped, so only the other button is subscribed.
        if (_teamAButton != null)
        {
            _teamAButton.Pressed += OnTeamButtonPressed;
        }

        if (_teamBButton != null)
        {
            _teamBButton.Pressed += OnTeamButtonPressed;
        }
    }

    protected override void UnsubscribeFromEvents()
    {
        if (_teamAButton != null)
        {
            _teamAButton.Pressed -= OnTeamButtonPressed;
        }

        if (_teamBButton != null)
        {
            _teamBButton.Pressed -= OnTeamButtonPressed;
        }

        base.UnsubscribeFromEvents();
    }
    
    private void OnTeamButtonPressed()
    {
        Logger.Log($"[{nameof(InRoundMIVOBEX)}] In {nameof(OnTeamButtonPressed)}");

        GameMode.ClientServerInteractor.OnBuzzerPressed();
        
        // Unsubscribing before the transition keeps a second press on either button from starting
        // another exit.
        UnsubscribeFromEvents();
        
        OnExited(this, PossibleNextStates[0]);
    }
}
