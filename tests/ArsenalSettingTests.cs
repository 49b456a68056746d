/*
 * Checks the setting row that turns the plugin on or off by renaming its DLL. Switching it off
 * moves the DLL to a .disabled name, and Chainloader.Start then leaves out Plugin.Id; switching it
 * on restores the DLL. Each test reads Host.Player before it looks up any setting.
 */
using System.IO;
using System.Linq;
using BepInEx;
using Xunit;

namespace NewFirearms.Tests;

public class ArsenalSettingTests
{
    private static readonly string Enabled = Path.Combine(Host.Plugins, "NewFirearms.dll");
    private static readonly string Disabled = Enabled + ".disabled";

    /// <summary>
    /// Finds the row by its name and gives null when no such setting is registered, as the second
    /// test expects once the DLL is gone.
    /// </summary>
    private static SettingBool Row() => Settings.GetAllSettings().OfType<SettingBool>().FirstOrDefault(setting => setting.name == "newfirearmsmanage.extendarsenal");

    [Fact]
    public void SwitchingOffDisablesThePluginUntilSwitchedOn()
    {
        _ = Host.Player;
        SettingBool row = Row();
        Assert.True(row.value);
        Assert.Equal("Extend vanilla arsenal?", Locale.currentLang.other["gamesetnewfirearmsmanage.extendarsenal"]);
        Assert.Contains("Restart", Locale.currentLang.other["gamesetnewfirearmsmanage.extendarsenaldsc"]);

        row.value = false;
        row.apply();
        Assert.True(File.Exists(Disabled) && !File.Exists(Enabled));
        Assert.DoesNotContain(Plugin.Id, Chainloader.Start(Host.Game));
        Assert.False(Row().value);

        row.value = true;
        row.apply();
        Assert.True(File.Exists(Enabled) && !File.Exists(Disabled));
        Assert.Contains(Plugin.Id, Chainloader.Start(Host.Game));
    }

    [Fact]
    public void FailedRenameWarnsAndShowsTheRealStateAndNoFileMeansNoRow()
    {
        _ = Host.Player;
        // A file already at the disabled name makes the rename fail. The test then expects a
        // warning, and the row goes back to true, the state on disk.
        File.Copy(Enabled, Disabled);
        SettingBool row = Row();
        row.value = false;
        var logs = Host.Capture(() => row.apply());
        File.Delete(Disabled);
        Assert.Contains(logs, line => line.StartsWith("Warning: New Firearms Manage: Could not rename"));
        Assert.True(row.value);

        // With the DLL moved away, no row is offered. The finally block moves the DLL back even
        // when the assertion fails.
        File.Move(Enabled, Enabled + ".away");
        try { Assert.Null(Row()); }
        finally { File.Move(Enabled + ".away", Enabled); }
    }
}
