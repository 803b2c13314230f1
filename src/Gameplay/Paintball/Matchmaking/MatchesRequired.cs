/*
 * Shows content only after the user has played _matchesRequired matches; until then, a message
 * with the remaining count is shown instead. Awake sets the initial state from a count of 0, then
 * loads the "Matches" attribute one second after login, either right away or when LoginFinished
 * fires.
 */
using MasterServerToolkit.Utils;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Demo;
using Xsolla.UserAccount;

public class MatchesRequired : MonoBehaviour
{
    [SerializeField]
    private Transform _content = default;
    [SerializeField]
    private TMP_Text _msg = default;

    [SerializeField]
    private string _specialSymbol = "_";

    [SerializeField]
    private int _matchesRequired = 25;

    private int _matchesPlayed;

    private void Awake()
    {
        UpdateState();

        if (Auth.ExistsAndLoggedIn)
        {
            Utils.WaitAndPerform(1f, Load);
        }
        else
        {
            if (Auth.Instance != null)
            {
                Auth.Instance.LoginFinished += OnLoginFinished;
            }
        }
    }

    private void OnDestroy()
    {
        if (Auth.Instance != null)
        {
            Auth.Instance.LoginFinished -= OnLoginFinished;
        }
    }

    private void OnLoginFinished()
    {
        Utils.WaitAndPerform(1f, Load);
    }

    private void Load()
    {
        // A missing attribute counts as 0 matches played.
        if (!TryLoadStat("Matches", out _matchesPlayed))
        {
            _matchesPlayed = 0;
        }

        // For example, 25 required and 18 played gives 7. The count is clamped at 0 once the
        // requirement is met.
        var challenge = _matchesRequired - _matchesPlayed;
        if (challenge < 0)
        {
            challenge = 0;
        }

        // Every occurrence of _specialSymbol in the current text is replaced with the count.
        _msg.text = _msg.text.Replace(_specialSymbol, challenge.ToString());

        UpdateState();
    }

    private bool TryLoadStat(string key, out int statValue)
    {
        statValue = -1;

        var stat = MonoSingleton<UserAttributes>.Instance.GetAttribute(key, out var error);
        if (stat == null)
        {
            return false;
        }

        // int.Parse throws if the attribute value is not a whole number.
        statValue = int.Parse(stat.value);
        return true;
    }

    private void UpdateState()
    {
        var state = _matchesPlayed >= _matchesRequired;
        _msg.gameObject.SetActive(!state);
        _content.gameObject.SetActive(state);
    }
}
