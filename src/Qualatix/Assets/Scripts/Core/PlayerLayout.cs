/*
 * Persistent singleton that holds the layout the player chose, read from a JSON file under
 * persistentDataPath/UserLayouts. The first instance registers itself and survives scene loads,
 * and later instances remove their component. Load reads the named file, rejects text longer than
 * MaxSize characters and deserializes it with Newtonsoft.Json into a Layout. It reports the result
 * through the callbacks. ExistsAndLoaded is true only while a layout with at least one unit is
 * held.
 */
using System.IO;
using UnityEngine;
using Newtonsoft.Json;
using System;

public class PlayerLayout : MonoBehaviour
{       
        /// <summary>
        /// Limit measured in characters of the file text, not in bytes.
        /// </summary>
        public const int MaxSize = 12000;
        
        private string _loadFromPath;
        private string _layoutTxt;
        private Layout _layout;
        private const string _logStart = "[PlayerLayout]";

        public static PlayerLayout Instance { get; private set; }
        public static bool ExistsAndLoaded => Instance != null && Instance.Layout != null && Instance.Layout.Units.Count > 0;
        public string LayoutTxt => _layoutTxt;
        public Layout Layout => _layout;

        private void Awake()
        {
                if (Instance != null)
                {
                        // Only the duplicate component is destroyed; its GameObject stays in the
                        // scene.
                        Destroy(this);
                        return;
                }

                Instance = this;
                DontDestroyOnLoad(gameObject);
                _loadFromPath = Path.Combine(Application.persistentDataPath, "UserLayouts");
        }
        
        public void Load(string name, Action onSuccess, Action onError)
        {
                // Failures at this point leave the previously loaded _layout and _layoutTxt
                // untouched.
                if (!Directory.Exists(_loadFromPath))
                {
                        onError?.Invoke();
                        return;        
                }
                
                // Leading and trailing whitespace is trimmed from the name before the path is
                // built.
                string path = Path.Combine(_loadFromPath,  name.Trim());
                    
                if (!File.Exists(path))
                {
                        onError?.Invoke();
                        return;
                }
        
                // Clears both fields, so ExistsAndLoaded becomes false after a rejected file.
                void OnError(string msg)
                {
                        _layoutTxt = string.Empty;
                        _layout = null;
                        Logger.LogError($"{_logStart} {msg}", this);
                        onError?.Invoke();        
                }

                try
                {
                        _layoutTxt = File.ReadAllText(path);
                        Logger.Log($"{_logStart} Layout {name} size: {_layoutTxt.Length}");

                        // Checked before parsing, so oversized text is never deserialized; 12000
                        // characters pass and 12001 fail.
                        if (_layoutTxt.Length > MaxSize)
                        {
                                OnError("Layout file is too big!");
                                return;                                
                        }

                        JsonSerializer serializer = JsonSerializer.Create();
                        JsonTextReader reader = new JsonTextReader(new StringReader(_layoutTxt));
                        
                        _layout = serializer.Deserialize<Layout>(reader);

                        // A layout with no units counts as a failure, which matches the unit-count
                        // condition in ExistsAndLoaded.
                        if (_layout == null || _layout.Units.Count == 0)
                        {
                                OnError("Layout is null or empty!");
                                return;
                        }
                        
                        Logger.Log($"{_logStart} Layout {name} successfully loaded!");
                        onSuccess?.Invoke();
                }
                catch (Exception e)
                {
                        Logger.LogException(e, $"Load");
                        _layoutTxt = string.Empty;
                        onError?.Invoke();
                }
        }
}
