/*
 * Start builds a mode rig for MIVOBEX with a parked state and a level-loaded state, two maps and a
 * Game on the server. It then adds a "Field" map, connects a remote client and records each
 * map-vote change. Pick writes a layout file and loads it into the PlayerLayout singleton,
 * creating one when none exists. Uploads go through the rig's interactor, and the tests check what
 * the mode's CustomLayout keeps.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Layouts
{
    // A custom bunker layout is uploaded by a client, saved by the game server, offered in the map vote and built on the clients.
    public class CustomLayoutTests : EngineTest
    {
        private ModeRig _rig;
        private ModeLevelLoaded _levelLoaded;
        private Map _field;
        private int _shuffles;
        private string _offered;

        private void Start()
        {
            // The level-loaded state follows a parked state; tests move to it with _rig.Enter.
            _levelLoaded = ModeRig.NewState<ModeLevelLoaded>(ModeRig.NewState<ModeRig.Parked>());
            _rig = ModeRig.Start<GameModeMIVOBEX>(GameMode.Modes.MIVOBEX, new List<State> { ModeRig.NewState<ModeRig.Parked>(), _levelLoaded },
                r => r.Server.gameObject.AddComponent<Game>().Set("_gameScenes", r.Scenes), maps: 2);
            _rig.Server.GetComponent<Game>().Set("_mode", _rig.Mode);
            // the layout editor's environment scene is a map of no mode
            _field = new Map { Name = "Field", SceneName = "Field", Id = _rig.Scenes.AllMaps.Count };
            _rig.Scenes.AllMaps.Add(_field);
            _rig.Scenes.Maps.Add(_field.SceneName, _field);
            _rig.Transport.ConnectRemoteClient();
            // _shuffles counts how often the vote's map list changes and _offered keeps the latest
            // list, which is how the tests tell whether an upload was accepted.
            _rig.Csi.MapVotingServer.CurrentMapsChanged += maps => { _shuffles++; _offered = maps; };
        }

        private static PlayerLayout Pick(string name, Layout layout)
        {
            LayoutKit.Write(name, layout);
            // The existing singleton is reused, so a second Pick replaces the player's current
            // layout.
            var player = PlayerLayout.Instance != null ? PlayerLayout.Instance : LayoutKit.PlayerLayout();
            player.Load(name, null, null);
            return player;
        }

        [Fact]
        public void AnUploadedLayoutIsOfferedInTheVoteAndBuiltOnTheClientsWhenAllHaveLoaded()
        {
            Start();
            var template = EngineHost.CreatePrefab("CustomLayout");
            template.AddComponent<NetworkObject>();
            template.AddComponent<CustomLayout>().Set("_layoutUnits", LayoutKit.Units(null, "Can", "Snake"));
            EngineHost.Build(() => new GameObject("CustomLayoutSpawner").AddComponent<CustomLayoutSpawner>().Set("_customLayoutTemplate", template.GetComponent<CustomLayout>()));

            // 110 "Snake" units in Field make the text long enough to need several parts.
            var layout = LayoutKit.Layout("Field", 110, "Snake");
            var player = Pick("Mine", layout);
            Assert.InRange(player.LayoutTxt.Length, 8001, PlayerLayout.MaxSize); // sent in three parts
            _rig.Csi.CustomLayoutUploadRequest();

            Assert.True(_rig.Mode.CustomLayout.Loaded);
            Assert.Same(_field, _rig.Mode.CustomLayout.Map);
            // The server keeps three parts whose concatenation is exactly the uploaded text.
            Assert.Equal(3, _rig.Mode.CustomLayout.Parts.Length);
            Assert.Equal(player.LayoutTxt, string.Concat(_rig.Mode.CustomLayout.Parts.Select(p => p.ToString())));
            // The offered map list includes the Field map's id followed by a colon.
            Assert.Contains($"{_field.Id}:", _offered);

            // Entering the level-loaded state builds the layout under "Bunkers": 110 children, and
            // child 7 is a Snake at (7, 0, 2.5) as LayoutKit placed it.
            _rig.Enter(_levelLoaded);
            EngineHost.Step();
            var bunkers = GameObject.Find("Bunkers").transform;
            Assert.Equal(110, bunkers.childCount);
            Assert.Equal("Snake(Clone)", bunkers.GetChild(7).name);
            Assert.Equal(new Vector3(7, 0, 2.5f), bunkers.GetChild(7).position);
        }

        [Fact]
        public void TheSameLayoutIsUploadedOnceAndAClosedRoomRefusesUploads()
        {
            Start();
            Pick("Mine", LayoutKit.Layout("Field", 2));
            _rig.Csi.CustomLayoutUploadRequest();
            // A second upload of the same layout changes the vote only once.
            _rig.Csi.CustomLayoutUploadRequest();
            Assert.Equal(1, _shuffles);

            Pick("Mine", LayoutKit.Layout("Scene0", 2)); // loaded anew: another layout
            // After the room closes, an upload of a different layout is refused: no new vote and
            // the map stays Field.
            _rig.Server.CloseRoom(false);
            _rig.Csi.CustomLayoutUploadRequest();
            Assert.Equal(1, _shuffles);
            Assert.Same(_field, _rig.Mode.CustomLayout.Map);
        }

        [Fact]
        public void TheServerSavesOnlyALayoutWithUnitsInAKnownEnvironment()
        {
            Start();
            var server = _rig.Mode.CustomLayout;
            var saved = 0;
            var parts = new FixedString4096Bytes[] { "x" };
            // A layout with no units is not saved; an unknown environment throws
            // KeyNotFoundException. In both cases the callback is not called and Loaded stays
            // false.
            server.Save(Newtonsoft.Json.JsonConvert.SerializeObject(LayoutKit.Layout("Field", 0)), parts, () => saved++);
            Assert.Throws<KeyNotFoundException>(() => server.Save(Newtonsoft.Json.JsonConvert.SerializeObject(LayoutKit.Layout("Nowhere", 1)), parts, () => saved++));
            Assert.False(server.Loaded);
            Assert.Equal(0, saved);
        }
    }
}
