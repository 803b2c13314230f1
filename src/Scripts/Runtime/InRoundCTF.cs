/*
 * Ends the round as soon as either team's flag bank reports an obtained flag. The banks are
 * fetched from each team's start area once entry finishes, and their handlers are removed after
 * the base subscriptions.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "NewState", menuName = "SO/Game Mode/States/InRoundCTF", order = 51)]
public class InRoundCTF : InRound
{
    private FlagsBank _teamABank;
    private FlagsBank _teamBank;
    
    public override void OnEnteredFinished()
    {
        _teamABank = TeamsRegistry.TeamA.StartArea.FlagsBank;
        _teamBank = TeamsRegistry.TeamB.StartArea.FlagsBank;
        
        // A team without a bank is skipped, so only the other team's captures can end the round.
        if(_teamABank != null) _teamABank.FlagObtained += OnFlagObtained;
        if(_teamBank != null) _teamBank.FlagObtained += OnFlagObtained;
    }

    protected override void UnsubscribeFromEvents()
    {
        base.UnsubscribeFromEvents();
        
        if(_teamABank != null) _teamABank.FlagObtained -= OnFlagObtained;
        if(_teamBank != null) _teamBank.FlagObtained -= OnFlagObtained;
    }

    private void OnFlagObtained()
    {
        // Exits to the first configured next state, which must exist.
        OnExited(this, PossibleNextStates[0]);
    }
}
