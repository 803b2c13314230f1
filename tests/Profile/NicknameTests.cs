using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;

public class NicknameTests : EngineTest
{
    /// <summary>
    /// One step after building lets the section's start-up code load the nickname before the test
    /// reads the field.
    /// </summary>
    private static NicknameSection Section(out TMP_InputField field)
    {
        NicknameSection section = null;
        TMP_InputField input = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("NicknameSection");
            input = go.AddComponent<TMP_InputField>();
            section = go.AddComponent<NicknameSection>().Set("_xri", ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>())
                .Set("_inputField", input).Set("_nicknameChanged", ScriptableObject.CreateInstance<GameEvent>());
        });
        EngineHost.Step();
        field = input;
        return section;
    }

    /// <summary>
    /// The backend is cleared so the signed-in account is the only one. Its nickname is blanked so
    /// the section must choose one.
    /// </summary>
    private static void SignInWithoutNickname(string user, string email)
    {
        XsollaBackend.Reset();
        XsollaBackend.Register(user, "secret", email).Nickname = "";
        RewardsScene.SignIn(user);
    }

    // An account without a nickname takes its username (when it has an e-mail) and keeps it locally and on the
    // account; a submitted name replaces it, an empty one becomes a random "Player N".
    [Fact]
    public void NicknameFromUsernameThenSubmitted()
    {
        SignInWithoutNickname("ace", "ace@mail");
        Section(out var field);
        Assert.Equal("ace", field.text);
        Assert.Equal("ace", PlayerPrefs.GetString("Nickname"));
        Assert.Equal("ace", XsollaBackend.FindByUsername("ace").Nickname);

        field.text = "Splatter";
        field.onSubmit.Invoke(field.text);
        Assert.Equal("Splatter", PlayerPrefs.GetString("Nickname"));
        Assert.Equal("Splatter", XsollaBackend.FindByUsername("ace").Nickname);
        Assert.Equal("Splatter", Auth.Instance.UserInfo.nickname);
        Assert.True(field.interactable);

        field.text = "";
        field.onSubmit.Invoke("");
        // An empty submit does not store the empty string; it stores a random name.
        Assert.Matches(@"^Player \d+$", XsollaBackend.FindByUsername("ace").Nickname);
    }

    // Without an e-mail the empty nickname becomes "Player N"; an account nickname is kept as is.
    [Fact]
    public void NicknameRandomWithoutEmailOrAccountNickname()
    {
        SignInWithoutNickname("anon", null);
        Section(out var field);
        Assert.Matches(@"^Player \d+$", field.text);
        Assert.Equal(field.text, PlayerPrefs.GetString("Nickname"));

        // The engine is reset so the second section starts from a fresh scene.
        EngineHost.Reset();
        XsollaBackend.Reset();
        XsollaBackend.Register("named", "secret").Nickname = "Named";
        RewardsScene.SignIn("named");
        Section(out field);
        Assert.Equal("Named", field.text);
        Assert.Equal("Named", PlayerPrefs.GetString("Nickname"));
    }

    // The local player's loaded nickname goes to its NetworkVariable; tag and colours stay unset while the colours
    // subscription is not unlocked (unpaid).
    [Fact]
    public void LoadedNicknameIsPublishedWithoutTagWhenUnpaid()
    {
        ProfileScene.SignIn("tagged", ("Tag", "CLAN"), ("Nickname_Color", "#FF0000"));
        PlayerPrefs.SetString("Nickname", "Saved");
        RewardsScene.Host();
        // A newly created subscription stands in for the unpaid colours subscription, so tag and
        // colour stay unset.
        var player = RewardsScene.Player(0, "x", d => d.ColorsSub = ScriptableObject.CreateInstance<Subscription>());

        player.LoadSettings();
        Assert.Equal("Saved", player.Network.NetworkNickname.Value.ToString());
        Assert.Equal("", player.Network.NetworkTag.Value.ToString());
        // A zero vector means no colour was published.
        Assert.Equal(Vector3.zero, player.Network.NetworkNicknameColor.Value);
    }

    // A submitted tag is saved locally and as the account attribute; login loads it, logout deletes the local copy.
    // The colour picker stores "#RRGGBB" and shows it.
    [Fact]
    public void TagAndColourSavedAsAttributes()
    {
        ProfileScene.SignIn("clan", ("Tag", "OLD"));
        TagInputField tag = null;
        TMP_InputField field = null;
        ColorPalletePicker picker = null;
        ColorPalleteHelper swatch = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Tag");
            field = go.AddComponent<TMP_InputField>();
            tag = go.AddComponent<TagInputField>().Set("_inputField", field).Set("_targetAttribute", "Tag");
            var p = new GameObject("Picker");
            picker = p.AddComponent<ColorPalletePicker>().Set("_image", p.AddComponent<Image>()).Set("_audio", p.AddComponent<AudioSource>())
                .Set("_targetAttribute", "Tag_Color");
            var s = new GameObject("Swatch");
            // The swatch is pure green, which the picker stores as "#00FF00".
            s.AddComponent<Image>().color = new Color(0f, 1f, 0f);
            swatch = s.AddComponent<ColorPalleteHelper>().Set("_picker", picker);
        });
        EngineHost.Step();
        Assert.Equal("OLD", field.text);
        Assert.Equal("OLD", PlayerPrefs.GetString("Tag"));

        field.text = "NEW";
        field.onSubmit.Invoke("NEW");
        Assert.Equal("NEW", PlayerPrefs.GetString("Tag"));
        Assert.Equal("NEW", ProfileScene.Attribute("Tag"));
        Assert.True(field.interactable);

        swatch.SendColor();
        Assert.Equal("#00FF00", ProfileScene.Attribute("Tag_Color"));
        Assert.Equal(new Color(0f, 1f, 0f), picker.Get<Image>("_image").color);

        Auth.Instance.LogOut();
        // Logout removes the local copy of the tag.
        Assert.False(PlayerPrefs.HasKey("Tag"));
    }

    // MatchesRequired hides its content under 25 matches and shows how many are left; at 25 or more it shows it.
    [Theory]
    [InlineData("10", false, "15 more")]
    [InlineData("30", true, "_ more")]
    public void MatchesRequiredGatesContent(string matches, bool shown, string message)
    {
        ProfileScene.SignIn("ranked", ("Matches", matches));
        MatchesRequired gate = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Ranked");
            var content = new GameObject("Content");
            var msg = new GameObject("Msg").AddComponent<TextMeshPro>();
            msg.text = "_ more";
            gate = go.AddComponent<MatchesRequired>().Set("_content", content.transform).Set("_msg", msg);
        });
        // The content is hidden right after the build, before any match count has been read.
        Assert.False(gate.Get<Transform>("_content").gameObject.activeSelf);
        // Wait 1.5 s so the match count has been read.
        EngineHost.Run(1.5f);
        Assert.Equal(shown, gate.Get<Transform>("_content").gameObject.activeSelf);
        Assert.Equal(!shown, gate.Get<TMP_Text>("_msg").gameObject.activeSelf);
        // 25 − 10 = 15 matches left. When the content is shown, the message keeps its placeholder.
        if (!shown) Assert.Equal(message, gate.Get<TMP_Text>("_msg").text);
    }
}
