/*
 * Checks that booting the game starts the plugin as its loader would: the log reports patches
 * applied with none skipped, the core object is hidden and persistent and carries its components,
 * and one config file holds the expected keys.
 */
using System.IO;
using System.Linq;
using LCF.Game;
using LCF.UI;
using UnityEngine;
using Xunit;

namespace LCF.Tests;

public class StartTests
{
    // Booted before a test method is compiled: its server and network types load only after the boot.
    public StartTests() => Game.Boot();

    [Fact]
    public void PluginStartsAsTheLoaderStartsIt()
    {
        Game.Boot();
        string log = Game.Log.ToString();
        // Any number of patches may be applied, but the skipped count must be exactly zero.
        Assert.Matches(@"LCF: \d+ patches applied, 0 skipped", log);
        var core = Core.I;
        Assert.NotNull(core);
        Assert.Equal(HideFlags.HideAndDontSave, core.gameObject.hideFlags);
        Assert.NotNull(core.GetComponent<Ui>());
        Assert.NotNull(core.GetComponent<GameDirector>());
        Assert.NotNull(core.GetComponent<SpectateJoin>());
        Assert.NotNull(core.GetComponent<CorpseCamera>());
        Assert.NotNull(core.GetComponent<MenuMusic>());
        // Single throws unless the config directory holds exactly one .cfg file.
        string cfg = File.ReadAllText(Directory.GetFiles(Game.ConfigDir, "*.cfg").Single());
        foreach (var key in new[] { "Url", "Enabled", "StreamerMode", "Language" }) Assert.Contains(key, cfg);
    }
}
