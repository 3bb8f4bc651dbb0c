/*
 * Checks ModStrings.Get: it formats a key's text from an embedded table in the
 * LocalizationManager's language, falls back to English with one warning per key and language,
 * shows the key itself when English text is absent, and returns the unformatted text when the
 * arguments don't fit.
 */
using System;
using System.Linq;
using AskaShared.Game;
using BepInEx.Logging;
using SandSailorStudio.Localization;
using Xunit;

namespace Tests;

public class ModStringsTests
{
    private static readonly ManualLogSource Log = new("ModStringsTests");

    /// <summary>
    /// Counts log lines holding both "Warning" and the fragment, so a repeated warning would count
    /// more than once.
    /// </summary>
    private static int Warnings(string fragment) => Loader.Log().Count(l => l.Contains("Warning") && l.Contains(fragment));

    [Fact]
    public void Get_reads_the_embedded_table_in_the_current_language_and_falls_back_to_english()
    {
        using var world = new World(spawnPlayer: false);
        ModStrings.Init(Log, "[strings]");
        // With no LocalizationManager, Get uses the English text.
        LocalizationManager.Instance = null;
        Assert.Equal("armed 3/5 patches.", ModStrings.Get("armed", 3, 5));
        LocalizationManager.Instance = new UnityEngine.GameObject("Localization").AddComponent<LocalizationManager>();
        LocalizationManager.Instance.SystemLanguage = Language.german;
        Assert.Equal("3/5 Patches aktiv.", ModStrings.Get("armed", 3, 5));
        LocalizationManager.Instance.SystemLanguage = Language.french;
        // French has no 'armed' text, so both calls get the English pattern, unformatted since no
        // arguments are given, yet the warning is logged only once.
        Assert.Equal("armed {0}/{1} patches.", ModStrings.Get("armed"));
        Assert.Equal("armed {0}/{1} patches.", ModStrings.Get("armed"));
        Assert.Equal(1, Warnings("'armed' has no french text; showing english"));
        Assert.False(World.Logged("could not be read"));
        // Reset so that later tests start with no language set.
        LocalizationManager.Instance = null;
    }

    [Fact]
    public void A_key_without_english_text_shows_the_key_with_one_warning()
    {
        using var world = new World(spawnPlayer: false);
        ModStrings.Init(Log, "[strings]");
        Assert.Equal("no.such.key", ModStrings.Get("no.such.key"));
        Assert.Equal("no.such.key", ModStrings.Get("no.such.key"));
        Assert.Equal(1, Warnings("'no.such.key' has no english text; showing the key"));
    }

    [Fact]
    public void A_bad_placeholder_falls_back_to_the_unformatted_text_with_a_warning()
    {
        using var world = new World(spawnPlayer: false);
        ModStrings.Init(Log, "[strings]");
        // 'armed' needs {0} and {1}; with one argument the formatting fails and the raw text comes
        // back.
        Assert.Equal("armed {0}/{1} patches.", ModStrings.Get("armed", 7));
        Assert.Equal(1, Warnings("'armed' has a bad placeholder"));
    }
}
