/*
 * Tests of choosing and playing content offline. LayoutPicker fills a dropdown from the saved
 * layout files, selects the saved favourite and loads it into the PlayerLayout after a delay,
 * reporting the outcome as coloured status text. Offline_Board steps through the GameScenes maps
 * and loads the picked scene; its Custom Layout entry plays the loaded layout's environment.
 * Offline_Package objects are expected to disappear while a host runs or in the Layout Editor
 * scene.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace Layouts
{
    // A saved layout or a map is picked in the lobby and played offline.
    public class OfflinePlayTests : EngineTest
    {
        private static readonly Color Green = Color.green, Red = Color.red;
        private TMP_Dropdown _dropdown;
        private TMP_Text _status;
        private LayoutPicker _picker;
        /// <summary>
        /// Counts how many times PickedAndLoaded is raised.
        /// </summary>
        private int _picked;

        /// <summary>
        /// Creates the PlayerLayout first, then the picker with a 1 s load delay and the two status
        /// colours, subscribes the counter and steps one frame. The tests write the layout files
        /// and the favourite before calling this.
        /// </summary>
        private void Picker()
        {
            LayoutKit.PlayerLayout();
            EngineHost.Build(() =>
            {
                var go = new GameObject("LayoutPicker");
                _dropdown = go.AddComponent<TMP_Dropdown>();
                _status = new GameObject("Status").AddComponent<TextMeshProUGUI>();
                _picker = go.AddComponent<LayoutPicker>().Set("_layoutDropdown", _dropdown).Set("_loadAfterSec", 1f)
                    .Set("_statusView", _status).Set("_successColor", Green).Set("_errorColor", Red);
            });
            _picker.PickedAndLoaded += () => _picked++;
            EngineHost.Step();
        }

        /// <summary>
        /// Setting value is how the tests make a new selection; they expect it to clear the status
        /// and start the delay again.
        /// </summary>
        private void Choose(string name) => _dropdown.value = _dropdown.options.FindIndex(o => o.text == name);

        [Fact]
        public void TheFavouriteLayoutIsSelectedAndLoadedAfterTheDelay()
        {
            LayoutKit.Write("Alpha", LayoutKit.Layout("Field", 2));
            LayoutKit.Write("Bravo", LayoutKit.Layout("Woods", 3));
            DataSerializer.Save(GeneralSettings.FavoriteLayout, "Bravo");
            Picker();
            // The options match the layout files in the folder. Their order is not checked, hence
            // the OrderBy.
            Assert.Equal(new[] { "Alpha", "Bravo" }, _dropdown.options.Select(o => o.text).OrderBy(t => t));
            Assert.Equal("Bravo", _dropdown.options[_dropdown.value].text);

            // Nothing is loaded at 0.9 s. By 1.1 s Bravo's Woods environment is loaded, the status
            // reads Loaded in green and the event has fired once.
            EngineHost.Run(0.9f);
            Assert.False(PlayerLayout.ExistsAndLoaded);
            EngineHost.Run(0.2f);
            Assert.Equal("Woods", PlayerLayout.Instance.Layout.Environment);
            Assert.Equal(Utils.ToColor("Loaded", Green), _status.text);
            Assert.Equal(1, _picked);

            Choose("Alpha");
            // Choosing another entry clears the status at once. After the delay Alpha's Field
            // environment loads, and Alpha becomes the saved favourite.
            Assert.Equal("", _status.text);
            EngineHost.Run(1.1f);
            Assert.Equal("Field", PlayerLayout.Instance.Layout.Environment);
            Assert.True(DataSerializer.TryLoadValue(GeneralSettings.FavoriteLayout, out string favourite));
            Assert.Equal("Alpha", favourite);
        }

        [Theory]
        [InlineData("empty")]
        [InlineData("too big")]
        [InlineData("missing")]
        public void AnEmptyTooBigOrMissingLayoutShowsAnError(string kind)
        {
            LayoutKit.Write("Good", LayoutKit.Layout("Field", 2));
            // The "empty" case writes 0 units and the other two cases write 200. The "missing"
            // case deletes the file after the options were built, so Bad is still listed.
            LayoutKit.Write("Bad", kind == "empty" ? LayoutKit.Layout("Field", 0) : LayoutKit.Layout("Field", 200));
            DataSerializer.Save(GeneralSettings.FavoriteLayout, "Good");
            Picker();
            EngineHost.Run(1.1f);
            Assert.True(PlayerLayout.ExistsAndLoaded);

            if (kind == "missing") File.Delete(Path.Combine(LayoutKit.Folder, "Bad"));
            Choose("Bad");
            EngineHost.Run(1.1f);
            // In every case the status shows Error in red, the event is not raised again and the
            // favourite stays Good. For the empty and oversized files, no layout remains loaded
            // afterwards.
            Assert.Equal(Utils.ToColor("Error", Red), _status.text);
            Assert.Equal(1, _picked);
            Assert.Equal("Good", PlayerPrefs.GetString(GeneralSettings.FavoriteLayout.ToString()));
            if (kind != "missing") Assert.False(PlayerLayout.ExistsAndLoaded);
        }

        /// <summary>
        /// A map named "Custom Layout" gets an empty scene name; every other map gets its name plus
        /// "Scene". Only ParkScene and DocksScene are registered as loadable scenes.
        /// </summary>
        private static Offline_Board Board(out TMP_Text name, params string[] maps)
        {
            var scenes = ScriptableObject.CreateInstance<GameScenes>()
                .Set("_allMaps", maps.Select(m => new Map { Name = m, SceneName = m == "Custom Layout" ? "" : m + "Scene" }).ToList());
            foreach (var env in new[] { "ParkScene", "DocksScene" }) EngineHost.RegisterScene(env, null);
            Offline_Board board = null;
            TMP_Text label = null;
            EngineHost.Build(() =>
            {
                var go = new GameObject("Offline_Board");
                board = go.AddComponent<Offline_Board>();
                board._gameScenes = scenes;
                board._image = go.AddComponent<RawImage>();
                board._name = label = new GameObject("Name").AddComponent<TextMeshProUGUI>();
            });
            EngineHost.Step();
            name = label;
            return board;
        }

        [Fact]
        public void TheBoardCyclesTheMapsWithWrappingAndLoadsThePickedOne()
        {
            var board = Board(out var name, "Park", "Docks", "Custom Layout");
            Assert.Equal("Park", name.text);
            // PreviousMap from the first map wraps to the last one, and NextMap from the last
            // wraps back to the first.
            board.PreviousMap();
            Assert.Equal("Custom Layout", name.text);
            board.NextMap();
            Assert.Equal("Park", name.text);
            board.NextMap();
            Assert.Equal("Docks", name.text);

            board.LoadMap();
            Assert.Equal("DocksScene", SceneManager.GetActiveScene().name);
        }

        [Fact]
        public void TheCustomLayoutEntryPlaysTheLayoutsEnvironmentWithItsUnitsOnlyWhenOneIsLoaded()
        {
            var template = EngineHost.CreatePrefab("CustomLayout");
            template.AddComponent<NetworkObject>();
            template.AddComponent<CustomLayout>().Set("_layoutUnits", LayoutKit.Units(null, "Can"));
            EngineHost.Build(() =>
            {
                var net = new GameObject("NetworkManager");
                net.AddComponent<NetworkManager>();
                net.AddComponent<UnityTransport>();
                net.AddComponent<NetworkStarter>();
                // Keeps the network objects alive across the scene loads this test makes.
                Object.DontDestroyOnLoad(net);
            });
            var board = Board(out var name, "Park", "Custom Layout");
            // Loading Field creates a spawner that uses the CustomLayout template holding the Can
            // unit config.
            EngineHost.RegisterScene("Field", () => new GameObject("Spawner").AddComponent<CustomLayoutSpawner>().Set("_customLayoutTemplate", template.GetComponent<CustomLayout>()));
            board.NextMap();
            board.LoadMap();
            // With no layout loaded, the Custom Layout entry leaves the active scene as
            // "Untitled".
            Assert.Equal("Untitled", SceneManager.GetActiveScene().name);

            LayoutKit.Write("Mine", LayoutKit.Layout("Field", 4));
            LayoutKit.PlayerLayout().Load("Mine", null, null);
            board.LoadMap();
            Assert.Equal("Field", SceneManager.GetActiveScene().name);
            EngineHost.Step();
            // One frame after Field loads, the 4 units of the layout are children of a "Bunkers"
            // object and the spawner is gone.
            Assert.Equal(4, GameObject.Find("Bunkers").transform.childCount);
            Assert.Null(GameObject.Find("Spawner"));
        }

        [Fact]
        public void OfflineOnlyObjectsAreRemovedOnlineAndInTheLayoutEditor()
        {
            GameObject offline = null;
            EngineHost.Build(() => offline = new GameObject("OfflineGym").AddComponent<Offline_Package>().gameObject);
            EngineHost.Step();
            // With no network running the object survives a frame. Once a host has started, a new
            // one is destroyed. Shutdown is called before the scene test.
            Assert.False(offline == null);

            EngineHost.Build(() => { var net = new GameObject("Net"); net.AddComponent<NetworkManager>(); net.AddComponent<UnityTransport>(); });
            NetworkManager.Singleton.StartHost();
            EngineHost.Build(() => offline = new GameObject("OfflineGym").AddComponent<Offline_Package>().gameObject);
            EngineHost.Step();
            Assert.True(offline == null);
            NetworkManager.Singleton.Shutdown();

            EngineHost.RegisterScene("Layout Editor", () => offline = new GameObject("OfflineGym").AddComponent<Offline_Package>().gameObject);
            SceneManager.LoadScene("Layout Editor");
            EngineHost.Step();
            // An object created while the Layout Editor scene loads is also destroyed after a
            // frame.
            Assert.True(offline == null);
        }
    }
}
