/*
 * Keeps a text field, a locally saved tag and one user attribute in step. While enabled it listens
 * for the field's submit and for login and logout, and if auth is already initialized it loads the
 * attribute at once. On login the attribute's value fills the field and is saved under
 * GeneralSettings.Tag; on logout that saved entry is deleted. A non-empty submit saves the text
 * locally and, when logged in, locks the field, creates or changes the attribute and pushes the
 * change, unlocking the field through the push callbacks or right away if the attribute step
 * reports an error.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Xsolla.Demo;

public class TagInputField : MonoBehaviour
{
    [SerializeField] private TMP_InputField _inputField;
    [SerializeField] private string _targetAttribute;
    private const string _logStart = "[TagInputField]";

    private void OnEnable()
    {
        _inputField.onSubmit.AddListener(OnSubmitHappened);
        BindAuthEvents(true);

        // Catches up when auth finished before this component was enabled, since the LoginFinished
        // subscription only sees later logins.
        if (Auth.ExistsAndInitialized)
        {
            OnLogin();
        }
    }

    private void OnDisable()
    {
        _inputField.onSubmit.RemoveListener(OnSubmitHappened);
        BindAuthEvents(false);
    }

    /// <summary>
    /// Adds or removes both handlers together; with no Auth instance nothing is bound or unbound.
    /// </summary>
    private void BindAuthEvents(bool bind)
    {
        if (Auth.Instance != null)
        {
            if (bind)
            {
                Auth.Instance.LoginFinished += OnLogin;
                Auth.Instance.LogoutHappened += OnLogout;
            }
            else
            {
                Auth.Instance.LoginFinished -= OnLogin;
                Auth.Instance.LogoutHappened -= OnLogout;
            }
        }
    }

    private void OnLogin()
    {
        // The error output is discarded; a null attribute leaves both the field and the saved tag
        // as they are.
        var attribute = UserAttributes.Instance.GetAttribute(_targetAttribute, out _);

        if (attribute != null)
        {
            _inputField.text = attribute.value;
            DataSerializer.Save(GeneralSettings.Tag, attribute.value);
        }
    }

    private void OnLogout()
    {
        DataSerializer.Delete(GeneralSettings.Tag);
    }

    private void OnSubmitHappened(string result)
    {
        // Checks the field's text rather than the submitted string; blank input is ignored so it
        // never overwrites the saved tag.
        if (string.IsNullOrEmpty(_inputField.text))
        {
            return;
        }

        UpdateAttribute(_inputField.text);
    }

    private void UpdateAttribute(string value)
    {
        DataSerializer.Save(GeneralSettings.Tag, value);

        _inputField.text = value;

        // Logged-out users only get the local save; the attribute is touched only while logged in.
        if (Auth.Instance.LoggedIn)
        {
            _inputField.interactable = false;

            // If the attribute already holds this value, neither branch below runs, errorOccured
            // stays false and the change is still pushed.
            var errorOccured = false;
            var attribute = UserAttributes.Instance.GetAttribute(_targetAttribute, out _);

            if (attribute == null)
            {
                UserAttributes.Instance.AddNewAttribute(_targetAttribute, value, out var err);

                if (err != UserAttributes.AttributesError.NONE)
                {
                    errorOccured = true;

                    Logger.LogError($"{_logStart} Error occured during AddNewAttribute process! ErrorType: {err}");
                }
            }
            else if (attribute.value != value)
            {
                UserAttributes.Instance.ChangeValue(_targetAttribute, value, out var err);

                if (err != UserAttributes.AttributesError.NONE)
                {
                    errorOccured = true;

                    Logger.LogError($"{_logStart} Error occured during ChangeValue process! ErrorType: {err}");
                }
            }

            if (!errorOccured)
            {
                // The unlock method is passed as both callbacks, so the field becomes editable
                // again when either one runs.
                Auth.PushChanges(MakeInputInteractable, MakeInputInteractable);
            }
            else
            {
                MakeInputInteractable();
            }
        }
    }

    private void MakeInputInteractable()
    {
        _inputField.interactable = true;
    }
}
