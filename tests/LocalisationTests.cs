/*
 * Checks that the Language setting changes both the follower-count overlay drawn on screen and the
 * group line of a tame's hover text, and that the switch takes effect after a config change. With
 * Auto, the host's language is used, and unknown or null languages fall back to English.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class LocalisationTests
{
    /// <summary>
    /// Repeated draws of the same text count once, so a steady overlay compares as one string.
    /// </summary>
    static string Overlay() { return string.Join(" | ", GUI.Drawn.Select(d => d.Text).Distinct()); }

    /// <summary>Changing the Language config switches the follower-count overlay and the hover text.</summary>
    [Fact]
    public void LanguageSwitchesTheTexts()
    {
        Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Run(5);
        // The command-all key makes the nearby wolf follow, which gives the overlay its count of
        // one.
        ZInput.PressKey(KeyCode.H);
        Scene.Run(10);
        Assert.Equal("1 tame(s) following you", Overlay());

        Scene.Set("Language", "German");
        Scene.Run(10);

        Assert.Equal("1 Tame(s) folgen dir", Overlay());
        Assert.EndsWith("] Alle folgen / bleiben", wolf.GetComponent<Tameable>().GetHoverText());
    }

    /// <summary>Auto takes the host's language, maps its Portuguese and Chinese variants, and falls back to English.</summary>
    [Theory]
    [InlineData("French", "Tous suivent / restent")]
    [InlineData("Portuguese_Brazilian", "Todos seguem / ficam")]
    [InlineData("Chinese_Trad", "全体跟随 / 停留")]
    [InlineData("Klingon", "All follow / stay")]
    [InlineData(null, "All follow / stay")]
    public void AutoFollowsTheHostLanguage(string hostLanguage, string expected)
    {
        Scene.Fresh();
        var wolf = Scene.Tame("Wolf", new Vector3(4, 0, 0));
        Scene.Set("Language", "Auto");
        // Null tests the English fallback.
        Localization.instance.m_language = hostLanguage;
        Scene.Run(5);

        // Only the text after the bracketed key is compared.
        Assert.EndsWith("] " + expected, wolf.GetComponent<Tameable>().GetHoverText());
    }
}
