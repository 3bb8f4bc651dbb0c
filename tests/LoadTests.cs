/*
 * Checks plugin loading: every hook is reported armed, the config file holds the expected sections
 * and defaults, and a patch target that cannot be found counts as attempted but not armed.
 */
using System.IO;
using System.Linq;
using AskaTidyTerrain;
using HarmonyLib;
using Xunit;

namespace Tests;

public class LoadTests
{
    [Fact]
    public void Load_binds_the_settings_writes_the_config_and_arms_every_hook()
    {
        Loader.EnsureLoaded();
        var lines = Loader.LoadLines;
        // Eighteen [armed] lines match the 18/18 summary line.
        Assert.Equal(18, lines.Count(l => l.Contains("[armed] ")));
        Assert.Contains(lines, l => l.Contains("[TidyTerrain] armed 18/18 patches."));
        var config = Loader.LoadConfig;
        foreach (var entry in new[] { "[TidyTerrain]", "Enabled = true", "AutoComplete = false", "Bulldozer = false",
                     "[TidyTerrain.Boulders]", "ExplosionEffects = true", "Big = Resnap", "Large = Resnap" })
            Assert.Contains(entry, config);
    }

    [Fact]
    public void A_target_that_cannot_be_found_is_logged_and_counted_as_attempted_only()
    {
        Loader.EnsureLoaded();
        // The counters are read after loading, so the test compares against them rather than fixed
        // numbers.
        int armed = ArmingReport.Armed, attempted = ArmingReport.Attempted;
        Assert.False(ArmingReport.TryPatch(new Harmony("tests"), null, "SSSGame.Missing.Method"));
        Assert.Equal(armed, ArmingReport.Armed);
        Assert.Equal(attempted + 1, ArmingReport.Attempted);
        Assert.True(World.Logged("[arm-fail] SSSGame.Missing.Method: target method not found"));
    }
}
