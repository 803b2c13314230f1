/*
 * Keeps the player's nickname the same in a text field, in local storage and in the user account.
 * When account info arrives, an existing account nickname is shown and stored. Otherwise a
 * fallback name is chosen and pushed. Submitting the field stores its text, or a random name if
 * the field is empty. Pushes to the account happen only when a token exists, and they lock the
 * field until the response returns.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xsolla.UserAccount;

public class NicknameSection : MonoBehaviour
{
    [SerializeField] private InputActionAsset _xri;
    [SerializeField] private TMP_InputField _inputField;

    [SerializeField] private GameEvent _nicknameChanged;

    private const string _logStart = "[NicknameSection]";

    void Awake()
    {
        _xri.Enable();

        _inputField.onSubmit.AddListener(OnSubmitHappened);

        _inputField.text = string.Empty;
    }

    void Start()
    {
        // Subscribing before checking the current info covers both cases: info already loaded is
        // applied at once, and later info arrives through the event.
        Auth.Instance.UserInfoAvailable += OnUserInfoAvailable;

        if (Auth.Instance.UserInfo != null)
        {
            OnUserInfoAvailable(Auth.Instance.UserInfo);
        }
    }

    void OnDestroy()
    {
        _inputField.onSubmit.RemoveListener(OnSubmitHappened);

        Auth.Instance.UserInfoAvailable -= OnUserInfoAvailable;
    }

    public void ResetValues()
    {
        DataSerializer.Delete(GeneralSettings.Nickname);
    }

    private void OnUserInfoAvailable(Xsolla.Core.UserInfo info)
    {
        string newNickname;
        if (string.IsNullOrEmpty(info.nickname))
        {
            // The username is used only when both email and username are present. Otherwise a
            // random nickname is generated.
            if (!string.IsNullOrEmpty(info.email) && !string.IsNullOrEmpty(info.username))
            {
                newNickname = info.username;
            }
            else
            {
                newNickname = Player.GenerateRandomNickname();
            }

            SetNickname(newNickname);
        }
        else
        {
            // An existing account nickname is only shown and saved locally; it is not sent back to
            // the account.
            newNickname = info.nickname;

            _inputField.text = newNickname;
            DataSerializer.Save(GeneralSettings.Nickname, newNickname);
        }
    }

    private void OnSubmitHappened(string result)
    {
        Save();
    }

    private void Save()
    {
        string newNickname;

        if (string.IsNullOrEmpty(_inputField.text))
        {
            newNickname = Player.GenerateRandomNickname();
        }
        else
        {
            newNickname = _inputField.text;
        }

        SetNickname(newNickname);
    }

    private void SetNickname(string newNickname)
    {
        _inputField.text = newNickname;
        DataSerializer.Save(GeneralSettings.Nickname, newNickname);

        if (Xsolla.Core.XsollaToken.Exists)
        {
            // The field is disabled while the request is pending and is enabled again on both
            // success and error.
            _inputField.interactable = false;
            XsollaUserAccount.UpdateUserInfo(new UserInfoUpdate()
            {
                nickname = newNickname,
            }, (info) =>
            {
                // On success, the nickname returned by the account is stored in the auth data
                // before the change event is raised.
                Auth.Instance.UpdateUserInfoNickname(info.nickname);

                _inputField.interactable = true;

                _nicknameChanged.Raise(true);
            }, (error) =>
            {
                Logger.LogError($"{_logStart} Could not update user info!");

                _inputField.interactable = true;

                Xsolla.Demo.StoreDemoPopup.ShowError(error);
            });
        }
    }
}
