/*
 * Checks how the boot config tweak edits boot.config in the game's data folder. When the two
 * graphics-jobs keys are missing, it adds them and backs up the old file once; it leaves an
 * already configured file alone; and when the tweak is turned off, it only reports. Each test
 * builds a fresh folder and file, resets the tweak's state by reflection and runs it, then
 * compares the file text, the backup and the flags.
 */
using System.IO;
using HarmonyLib;
using OptiHouse.Configuration;
using OptiHouse.Modules;
using Xunit;

namespace OptiHouse.Tests;

/// <summary>
/// The tweak works once per process, so each test clears that guard and the flags, then runs the
/// start's Initialize call again.
/// </summary>
public class BootConfigTests : PluginTest
{
    private static readonly string DataFolder = Path.Combine(GameFolder, "valheim_Data");
    private static readonly string BootConfig = Path.Combine(DataFolder, "boot.config");

    /// <summary>
    /// Deletes and recreates the data folder so that no boot.config or backup from an earlier test
    /// remains. The private guard and the flag setters are reached by reflection.
    /// </summary>
    private static void Initialize(string bootConfig)
    {
        if (Directory.Exists(DataFolder))
        {
            Directory.Delete(DataFolder, true);
        }
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(BootConfig, bootConfig);
        AccessTools.Field(typeof(BootConfigTweaker), "_initialized").SetValue(null, false);
        foreach (string flag in new[] { "IsGfxJobsActive", "RestartRequired", "BackupCreated" })
        {
            AccessTools.Property(typeof(BootConfigTweaker), flag).SetValue(null, false);
        }
        BootConfigTweaker.Initialize();
    }

    [Fact]
    public void BothKeysWrittenOnce_OtherLinesKept_BackupMadeOnceAndKept()
    {
        // Leading spaces, a blank line and an old gfx-enable-gfx-jobs=0 line test how the rewrite
        // treats existing lines.
        string original = "  wait-for-native-debugger=0\n\ngfx-enable-gfx-jobs=0\nvr-enabled=0\n";

        Initialize(original);

        // Both keys come first with =1, the old gfx line is replaced, the blank line is dropped,
        // and the other lines are kept, trimmed.
        Assert.Equal(new[] { "gfx-enable-gfx-jobs=1", "gfx-enable-native-gfx-jobs=1", "wait-for-native-debugger=0", "vr-enabled=0" }, File.ReadAllLines(BootConfig));
        Assert.Equal(original, File.ReadAllText(BootConfig + ".bak"));
        Assert.True(BootConfigTweaker.IsGfxJobsActive);
        Assert.True(BootConfigTweaker.RestartRequired);
        Assert.True(BootConfigTweaker.BackupCreated);

        // Only the guard is reset for this second run, so the flags from the first run stay set.
        // The backup must still hold the first original, not the new one-line file.
        File.WriteAllText(BootConfig, "vr-enabled=1\n");
        AccessTools.Field(typeof(BootConfigTweaker), "_initialized").SetValue(null, false);
        BootConfigTweaker.Initialize();

        Assert.Equal(original, File.ReadAllText(BootConfig + ".bak"));
    }

    [Fact]
    public void AlreadyConfigured_IsLeftUntouched()
    {
        // Both keys are present, one with surrounding spaces, so the tweak must match keys after
        // trimming and must not write.
        string configured = "gfx-enable-native-gfx-jobs=1\n  gfx-enable-gfx-jobs=1 \n\nvr-enabled=0\n";

        Initialize(configured);

        Assert.Equal(configured, File.ReadAllText(BootConfig));
        Assert.False(File.Exists(BootConfig + ".bak"));
        Assert.True(BootConfigTweaker.IsGfxJobsActive);
        Assert.False(BootConfigTweaker.RestartRequired);
    }

    [Fact]
    public void TweakOff_OnlyReportsWhatIsThere()
    {
        ModConfig.EnableGfxJobsTweak.Value = false;

        // Only gfx-enable-gfx-jobs=1 is present; that alone is reported as active, and the file
        // stays as it was.
        Initialize("gfx-enable-gfx-jobs=1\n");

        Assert.Equal("gfx-enable-gfx-jobs=1\n", File.ReadAllText(BootConfig));
        Assert.False(File.Exists(BootConfig + ".bak"));
        Assert.True(BootConfigTweaker.IsGfxJobsActive);
    }
}
