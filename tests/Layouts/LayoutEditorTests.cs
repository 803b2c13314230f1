/*
 * Tests the layout editor scene: saving, clearing and loading layouts, cycling environments, the
 * unit limit, and invalid zones. Open registers one scene per environment and a "Layout Editor"
 * scene. That scene's builder creates the unit container, the amount counter, the editor, a tablet
 * with status view and buttons, and the environment switcher. Buttons use persistent listeners by
 * method name, so invoking onClick runs the editor's own handlers. The two steps after LoadScene
 * let the editor scene and its first environment, Field, finish loading. Place puts unit copies
 * into the editor's container, where the editor counts and saves them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;
using Xunit;

namespace Layouts
{
    // The layout editor scene with its tablet, environment switcher and unit counter.
    public class LayoutEditorTests : EngineTest
    {
        private static readonly Color Red = Color.red;
        private Transform _container;
        private TMP_Text _amount, _environment, _status;
        private TMP_InputField _input;
        private TMP_Dropdown _dropdown;
        private Button _save, _load, _clear, _next, _previous;
        private LayoutUnits _units;

        /// <summary>
        /// The listener is registered by target and method name, as a button set up in the scene
        /// would call it.
        /// </summary>
        private static Button Button(string name, Object target, string method)
        {
            var button = new GameObject(name).AddComponent<Button>();
            button.onClick.AddPersistentListener(target, method);
            return button;
        }

        private void Open(int maxUnits = 10)
        {
            // Each unit gets a grab interactable, rigidbody and collider, so it can be held and
            // can hit trigger zones.
            _units = LayoutKit.Units(u =>
            {
                u.Set("_interactable", u.gameObject.AddComponent<XRGrabInteractable>()).Set("_rb", u.gameObject.AddComponent<Rigidbody>());
                u.gameObject.AddComponent<BoxCollider>();
            }, "Can", "Snake");
            foreach (var env in new[] { "Field", "Woods", "Dunes" })
                EngineHost.RegisterScene(env, () => new GameObject(env + "Ground"));
            EngineHost.RegisterScene("Layout Editor", () =>
            {
                _container = new GameObject("Units").transform;
                _amount = new GameObject("Amount").AddComponent<TextMeshProUGUI>();
                // A template whose "{cur}" and "{max}" are filled by the amount view with the
                // current count and the limit.
                _amount.text = "{cur}/{max}";
                var amountView = _amount.gameObject.AddComponent<LayoutUnitAmountView>().Set("_view", _amount).Set("_specialSymbolA", "{cur}")
                    .Set("_specialSymbolB", "{max}").Set("_validColor", Color.white).Set("_invalidColor", Red);
                var editor = new GameObject("LayoutEditor").AddComponent<LayoutEditor>().Set("_maxUnitAmount", maxUnits)
                    .Set("_spawnedUnitsContainer", _container).Set("_layoutUnits", _units).Set("_amountView", amountView)
                    .Set("_environments", new List<LayoutEditor.EnvironmentScene> { new() { Name = "Field" }, new() { Name = "Woods" }, new() { Name = "Dunes" } });

                var tabletGo = new GameObject("Tablet");
                _status = tabletGo.AddComponent<TextMeshProUGUI>();
                var statusView = tabletGo.AddComponent<LayoutEditorStatusView>().Set("_text", _status).Set("_msgDuration", 3f)
                    .Set("_saveMsg", new LayoutEditorStatusView.OpStatusMsg { Success = "Saved", Error = "Not saved" })
                    .Set("_loadMsg", new LayoutEditorStatusView.OpStatusMsg { Success = "Loaded", Error = "Not loaded" });
                _input = new GameObject("Input").AddComponent<TMP_InputField>();
                _dropdown = new GameObject("Dropdown").AddComponent<TMP_Dropdown>();
                var tablet = tabletGo.AddComponent<LayoutEditorTablet>();
                _save = Button("Save", tablet, "Save");
                _load = Button("Load", tablet, "Load");
                _clear = Button("Clear", tablet, "Clear");
                tablet.Set("_saveInput", _input).Set("_loadDropdown", _dropdown).Set("_saveBtn", _save).Set("_statusView", statusView);

                _environment = new GameObject("EnvironmentName").AddComponent<TextMeshProUGUI>();
                var switcher = _environment.gameObject.AddComponent<EnvironmentSwitcher>().Set("_environmentView", _environment);
                _next = Button("Next", switcher, "LoadNext");
                _previous = Button("Previous", switcher, "LoadPrevious");
            });
            // One step loads the editor scene and a second lets it load its first environment,
            // Field.
            SceneManager.LoadScene("Layout Editor");
            EngineHost.Step();
            EngineHost.Step();
        }

        private GameObject Place(string type, Vector3 position, Quaternion rotation) =>
            Object.Instantiate(_units.GetUnitByType(type), position, rotation, _container).gameObject;

        [Fact]
        public void ALayoutIsSavedRoundedWithItsEnvironmentClearedAndLoadedBack()
        {
            Open();
            Assert.Equal("Field", SceneManager.GetActiveScene().name);
            var rotation = Quaternion.Euler(0, 33.3f, 0);
            // A position with three decimals and an off-axis rotation, to show how saving rounds.
            Place("Can", new Vector3(1.234f, 0.005f, -2.675f), rotation);
            Place("Snake", new Vector3(-4f, 0, 7.5f), Quaternion.identity);

            // The name is saved as "Mine", without the surrounding spaces.
            _input.text = " Mine ";
            _save.onClick.Invoke();
            var saved = JsonConvert.DeserializeObject<Layout>(File.ReadAllText(Path.Combine(LayoutKit.Folder, "Mine")));
            Assert.Equal("Field", saved.Environment);
            Assert.Equal(new[] { "Can", "Snake" }, saved.Units.Select(u => u.Type));
            var can = saved.Units[0];
            // Positions are stored to two decimals: 1.234 becomes 1.23, 0.005 becomes 0.01 and
            // -2.675 becomes -2.68.
            Assert.Equal((1.23f, 0.01f, -2.68f), (can.Pos.X, can.Pos.Y, can.Pos.Z));
            // Rotation components are stored rounded to two decimals as well.
            Assert.Equal((float)System.Math.Round(rotation.y, 2), can.Rot.Y);
            Assert.Equal((float)System.Math.Round(rotation.w, 2), can.Rot.W);
            Assert.Equal(new[] { "Mine" }, _dropdown.options.Select(o => o.text));
            // The status text wraps the message in markup, so the test checks ">Saved<".
            Assert.Contains(">Saved<", _status.text);

            _next.onClick.Invoke();
            EngineHost.Step();
            Assert.Equal("Woods", SceneManager.GetActiveScene().name);
            Assert.Equal("Woods", _environment.text);
            // Clearing after the switch to Woods empties the container, so the load below has to
            // rebuild everything.
            _clear.onClick.Invoke();
            EngineHost.Step();
            Assert.Equal(0, _container.childCount);

            _load.onClick.Invoke();
            EngineHost.Step();
            // Loading switches back to the saved environment, Field, and unloads Woods.
            Assert.Equal("Field", SceneManager.GetActiveScene().name);
            Assert.False(SceneManager.GetSceneByName("Woods").isLoaded);
            var units = _container.GetComponentsInChildren<LayoutUnit>();
            Assert.Equal(new[] { "Can", "Snake" }, units.Select(u => u.Type));
            // The unit comes back at the rounded position, not at the one it was placed at.
            Assert.Equal(new Vector3(1.23f, 0.01f, -2.68f), units[0].transform.position);
            Assert.Contains(">Loaded<", _status.text);
        }

        [Fact]
        public void OverTheUnitLimitTheCounterTurnsRedAndNothingIsSaved()
        {
            Open(maxUnits: 2);
            // Three units against a limit of 2.
            for (int i = 0; i < 3; i++) Place("Can", new Vector3(i, 0, 0), Quaternion.identity);
            // 1.1 s of engine time lets the counter refresh before it is read.
            EngineHost.Run(1.1f);
            // The counter reads "3/2" in red, and saving is disabled.
            Assert.Equal(Utils.ToColor("3/2", Red), _amount.text);
            Assert.False(_save.interactable);

            _input.text = "TooMany";
            // Invoking the button directly still saves nothing while over the limit.
            _save.onClick.Invoke();
            Assert.False(File.Exists(Path.Combine(LayoutKit.Folder, "TooMany")));

            // With one unit removed, "2/2" is valid again: white, and saving is enabled.
            Object.Destroy(_container.GetChild(0).gameObject);
            EngineHost.Run(1.1f);
            Assert.Equal(Utils.ToColor("2/2", Color.white), _amount.text);
            Assert.True(_save.interactable);
        }

        [Fact]
        public void EnvironmentsCycleBothWaysAndUnitsInAnInvalidZoneAreDestroyedUnlessHeld()
        {
            Open();
            // Previous from Field wraps to Dunes, the last one, and Next from Dunes wraps back to
            // Field.
            _previous.onClick.Invoke();
            EngineHost.Step();
            Assert.Equal("Dunes", _environment.text);
            _next.onClick.Invoke();
            EngineHost.Step();
            Assert.Equal("Field", SceneManager.GetActiveScene().name);

            // A trigger box marked as an invalid zone, standing in for water.
            var water = new GameObject("Water").AddComponent<BoxCollider>();
            water.isTrigger = true;
            water.gameObject.AddComponent<LayoutUnitInvalidZone>();
            var dropped = Place("Can", Vector3.zero, Quaternion.identity);
            var held = Place("Snake", Vector3.zero, Quaternion.identity);
            var hand = new GameObject("Hand").AddComponent<XRDirectInteractor>();
            // Only the Snake is selected by a hand, through its own interaction manager.
            new GameObject("Manager").AddComponent<XRInteractionManager>().SelectEnter(hand, held.GetComponent<XRGrabInteractable>());

            // Both touch the zone; after one step the dropped Can is destroyed and the held Snake
            // stays.
            dropped.SendMessage("OnTriggerEnter", water);
            held.SendMessage("OnTriggerEnter", water);
            EngineHost.Step();
            Assert.True(dropped == null);
            Assert.False(held == null);
        }
    }
}
