/*
 * Binds the player-options toggles to saved settings: it loads stored values into the toggles and,
 * from then on, saves each change and pushes it to the local player if one exists. Settings are
 * stored as 0 or 1 integers.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

public class PlayerOptions : MonoBehaviour
{
    [SerializeField] Toggle _l, _r, _b, _autoSprint, _headDirection, _console;

    [SerializeField] GameObject _debugView;

    IEnumerator Start()
    {
        yield return null;
        yield return null;
        // Toggles are filled before listeners are attached, so loading does not trigger any saves.
        LoadOptions();

        _l.onValueChanged.AddListener(OnInputValueChanged);
        _r.onValueChanged.AddListener(OnInputValueChanged);
        _b.onValueChanged.AddListener(OnInputValueChanged);  
        
        _autoSprint.onValueChanged.AddListener(OnAutoSprintValueChanged);
        _headDirection.onValueChanged.AddListener(OnHeadDirectionValueChanged);

        
    
    
        if(_console != null)
            _console.onValueChanged.AddListener(OnConsoleValueChanged);
    }


    void OnDestroy()
    {
        _l.onValueChanged.RemoveListener(OnInputValueChanged);
        _r.onValueChanged.RemoveListener(OnInputValueChanged);
        _b.onValueChanged.RemoveListener(OnInputValueChanged);

        _autoSprint.onValueChanged.RemoveListener(OnAutoSprintValueChanged);
        _headDirection.onValueChanged.RemoveListener(OnHeadDirectionValueChanged);


        if (_console != null)
            _console.onValueChanged.RemoveListener(OnConsoleValueChanged);
    }

    void OnConsoleValueChanged(bool value)
    {
        _debugView.SetActive(value);
    }

    void LoadOptions()
    {
        // Ambidextrous input defaults to on when nothing is saved.
        bool ambiInput = true;

        if (DataSerializer.TryLoadValue(GeneralSettings.UseAmbiInput, out int ambi))
        {
            ambiInput = Convert.ToBoolean(ambi);
        }

        // The saved hand is applied only when ambidextrous input is off; the right toggle is set
        // to the opposite of the left.
        if (!ambiInput && DataSerializer.TryLoadValue(GeneralSettings.LeftHandDominant, out int hand))
        {
            _l.isOn = Convert.ToBoolean(hand);
            _r.isOn = !_l.isOn;
        }


        _b.isOn = ambiInput;

        if (DataSerializer.TryLoadValue(GeneralSettings.UseHeadDirection, out int head))
        {
            _headDirection.isOn = Convert.ToBoolean(head);
        }

        if (DataSerializer.TryLoadValue(GeneralSettings.AltSprint, out int altSprint))
        {
            _autoSprint.isOn = Convert.ToBoolean(altSprint);
        }
    }

    void OnInputValueChanged(bool value)
    {
        // Reads the toggle states directly and ignores the passed value, which lets Save call it
        // with any argument.
        var leftHand = Convert.ToInt32(_l.isOn);
        var ambiInput = Convert.ToInt32(_b.isOn);

        DataSerializer.Save(GeneralSettings.LeftHandDominant, leftHand);
        DataSerializer.Save(GeneralSettings.UseAmbiInput, ambiInput);

        if(PlayerUtils.LocalPlayerExists)
            PlayerUtils.LocalPlayer.LoadMoveHandSettings();
    }

    void OnAutoSprintValueChanged(bool value)
    {
        var altSprint = Convert.ToInt32(value);

        DataSerializer.Save(GeneralSettings.AltSprint, altSprint);

        if (PlayerUtils.LocalPlayerExists)
            PlayerUtils.LocalPlayer.LoadAutoSprintSetting();
    }

    void OnHeadDirectionValueChanged(bool value)
    {
        var headDir = Convert.ToInt32(value);

        DataSerializer.Save(GeneralSettings.UseHeadDirection, headDir);

        if (PlayerUtils.LocalPlayerExists)
            PlayerUtils.LocalPlayer.LoadHeadDirectionSetting();
    }

    public void Save()
    {
        // Writes all three settings from the current toggles and refreshes the local player.
        OnInputValueChanged(true);
        OnAutoSprintValueChanged(_autoSprint.isOn);
        OnHeadDirectionValueChanged(_headDirection.isOn);
    }
}
