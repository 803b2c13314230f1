// Stand-in for the Xsolla demo scripts (Xsolla.Demo): singletons, the user-attributes cache, popups and item models.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xsolla.Core;
using Xsolla.UserAccount;

namespace Xsolla.Demo
{
    public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        private static T _instance;

        public static bool IsExist => _instance != null;

        public static T Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = FindObjectOfType<T>();
                }

                if (_instance == null)
                {
                    _instance = new GameObject(typeof(T).Name).AddComponent<T>();
                }

                return _instance;
            }
        }

        protected virtual void Awake()
        {
            if (_instance == null)
            {
                _instance = (T)this;
            }
        }
    }

    // Local copy of the signed-in user's custom attributes; edits stay local until PushChanges.
    public class UserAttributes : MonoSingleton<UserAttributes>
    {
        public enum AttributesError
        {
            NoError,
            NoErrors = NoError,
            None = NoError,
            NONE = NoError,
            Ok = NoError,
            KeyNotFound,
            KeyAlreadyExists
        }

        private List<UserAttribute> _attributes = new List<UserAttribute>();
        private readonly HashSet<string> _changed = new HashSet<string>();
        private readonly HashSet<string> _removed = new HashSet<string>();

        public bool UpdateInProgress { get; private set; }

        public void UpdateAttributes(Action onSuccess, Action<Error> onError) => GetCustomAttributes(_ => onSuccess?.Invoke(), onError);

        public void GetCustomAttributes(Action<List<UserAttribute>> onSuccess, Action<Error> onError)
        {
            UpdateInProgress = true;
            XsollaUserAccount.GetUserAttributesClient(UserAttributeType.CUSTOM, null, null, result =>
            {
                UpdateInProgress = false;
                _attributes = result.items;
                _changed.Clear();
                _removed.Clear();
                onSuccess?.Invoke(new List<UserAttribute>(_attributes));
            }, error =>
            {
                UpdateInProgress = false;
                onError?.Invoke(error);
            });
        }

        public UserAttribute GetAttribute(string key, out AttributesError error)
        {
            var attribute = _attributes.FirstOrDefault(a => a.key == key);
            error = attribute == null ? AttributesError.KeyNotFound : AttributesError.NoError;
            return attribute;
        }

        public void AddNewAttribute(string key, string value, out AttributesError error, bool isPublic = false)
        {
            if (GetAttribute(key, out _) != null)
            {
                error = AttributesError.KeyAlreadyExists;
                return;
            }

            _attributes.Add(new UserAttribute { key = key, value = value, permission = isPublic ? "public" : "private" });
            _changed.Add(key);
            _removed.Remove(key);
            error = AttributesError.NoError;
        }

        public void ChangeValue(string key, string value, out AttributesError error)
        {
            var attribute = GetAttribute(key, out error);
            if (attribute != null)
            {
                attribute.value = value;
                _changed.Add(key);
            }
        }

        public void RemoveAttribute(string key, out AttributesError error)
        {
            var attribute = GetAttribute(key, out error);
            if (attribute != null)
            {
                _attributes.Remove(attribute);
                _changed.Remove(key);
                _removed.Add(key);
            }
        }

        public void PushChanges(Action onSuccess, Action onCancel, Action<Error> onError)
        {
            // Writes straight into XsollaBackend in this process instead of sending requests, and
            // never calls onCancel.
            if (!XsollaBackend.TryCurrent(onError, out var me))
            {
                return;
            }

            foreach (var attribute in _attributes.Where(a => _changed.Contains(a.key)))
            {
                XsollaBackend.SetAttribute(me.Id, attribute.key, attribute.value, attribute.permission == "public");
            }

            foreach (var key in _removed)
            {
                XsollaBackend.RemoveAttribute(me.Id, key);
            }

            _changed.Clear();
            _removed.Clear();
            onSuccess?.Invoke();
        }
    }

    public class DemoController : MonoSingleton<DemoController>
    {
        public Canvas InitialStateCanvas { get; private set; }

        public void SetInitialState(Canvas canvas)
        {
            InitialStateCanvas = canvas;
            canvas.gameObject.SetActive(true);
        }
    }

    public static class StoreDemoPopup
    {
        /// <summary>
        /// Only logs the error to the console. No popup appears, so nothing waits for a player to
        /// dismiss it as the demo's popup would.
        /// </summary>
        public static void ShowError(Error error) => Debug.LogError($"[StoreDemoPopup] {error}");
    }

    public class ItemModel
    {
        public string Sku;
        public string Name;
        public string Description;
        public string ImageUrl;
        public bool IsConsumable;
        public Dictionary<string, string> Attributes;
        public List<string> Groups;
    }

    public class InventoryItemModel : ItemModel
    {
        public string InstanceId;
        public uint? RemainingUses;
    }

    public static class ItemInfoConverter
    {
        public static Dictionary<string, string> ConvertAttributes(Dictionary<string, string> attributes) =>
            new Dictionary<string, string>(attributes);

        public static List<string> ConvertGroups(string[] groups) => groups.ToList();
    }
}
