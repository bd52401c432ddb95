/*
 * Checks the break customization rules: how CustomizationValidator.Normalize cleans quotes, the
 * image folder and pause apps, how PauseAppPolicy picks a running pause app, how
 * CustomizationStore persists and announces a save, and how QuotePool merges and rotates quotes.
 */
using DorteRia.Core.Models;
using DorteRia.Core.Services;
using DorteRia.Core.Settings;
using DorteRia.Core.Storage;

namespace DorteRia.Tests.Core;

public sealed class CustomizationTests
{
    [Fact]
    public void Normalize_TrimsAndDedupesQuotes_AndCleansPauseApps()
    {
        // The expected result shows each rule: an undefined QuoteSource falls back to BuiltIn,
        // quotes are trimmed, blank ones are dropped, duplicates that differ only in case are
        // removed, and a 400-character quote is cut to 300.
        var normalized = CustomizationValidator.Normalize(new BreakCustomization
        {
            QuoteSource = (QuoteSource)7,
            CustomQuotes = ["  Rest.  ", "rest.", "", new string('x', 400)],
            ImageFolder = "   ",
            PauseApps =
            [
                new PauseApp { ExeName = "\"C:\\Games\\Game.EXE\"", DisplayName = "  Game " },
                new PauseApp { ExeName = "game", DisplayName = "Duplicate" },
                new PauseApp { ExeName = "explorer.exe" },
                new PauseApp { ExeName = " ", Path = "/opt/tools/editor" },
            ],
        });

        Assert.Equal(QuoteSource.BuiltIn, normalized.QuoteSource);
        Assert.Equal(["Rest.", new string('x', 300)], normalized.CustomQuotes);
        Assert.Null(normalized.ImageFolder);
        // Pause app names lose their quotes, folder and .exe and are lowercased; the later
        // duplicate game and explorer.exe are dropped, and a blank ExeName is taken from the last
        // segment of Path.
        Assert.Equal(["game", "editor"], normalized.PauseApps.Select(a => a.ExeName));
        Assert.Equal("Game", normalized.PauseApps[0].DisplayName);
    }

    [Fact]
    public void PauseAppPolicy_MatchesTheFirstEnabledRunningApp()
    {
        var customization = new BreakCustomization
        {
            PauseAppsEnabled = true,
            PauseApps =
            [
                new PauseApp { ExeName = "Editor", Enabled = false },
                new PauseApp { ExeName = "dorteria.app" },
                new PauseApp { ExeName = "Player.exe", DisplayName = "Player" },
            ],
        };

        // Names match whatever their case, folder or .exe; neither the disabled Editor entry nor
        // the dorteria.app entry matches, so the result is the Player entry, labelled by its
        // DisplayName.
        Assert.Equal("Player", PauseAppPolicy.Match(["C:\\x\\EDITOR.exe", "player", "DorteRia.App"], customization)?.Label);
        Assert.Null(PauseAppPolicy.Match(["editor"], customization));
        customization.PauseAppsEnabled = false;
        Assert.Null(PauseAppPolicy.Match(["player"], customization));
    }

    [Fact]
    public void Store_GivesDefaultsUntilSaved_ThenPersistsAndRaisesChanged()
    {
        using var db = new TempDatabase();
        var store = new CustomizationStore(db.Factory);
        Assert.Empty(store.Load().CustomQuotes);

        BreakCustomization? raised = null;
        store.Changed += (_, c) => raised = c;
        store.Save(new BreakCustomization { QuoteSource = QuoteSource.Mine, CustomQuotes = ["Breathe."], PauseApps = [new PauseApp { ExeName = "game" }] });

        var loaded = new CustomizationStore(db.Factory).Load();
        Assert.Equal(QuoteSource.Mine, loaded.QuoteSource);
        Assert.Equal(["Breathe."], loaded.CustomQuotes);
        Assert.Equal("game", Assert.Single(loaded.PauseApps).ExeName);
        Assert.Equal(["Breathe."], raised!.CustomQuotes);
    }

    [Fact]
    public void QuotePool_FallsBackToBuiltIn_AndRotatesEvery45Seconds()
    {
        var pool = QuotePool.Build(["a", "b", "c"], [" "], QuoteSource.Mine);

        Assert.Equal(["a", "b", "c"], pool.Quotes);
        // The custom list holds only a blank, so Mine falls back to the built-in quotes; the
        // expected picks fit (start + seconds / 45) mod 3, so 0 + 1 gives b and 2 + 1 = 3 wraps
        // round to a.
        Assert.Equal("b", pool.For(0, 45));
        Assert.Equal("a", pool.For(2, 50));
        // With Both, custom quotes come first, and A is kept beside the built-in a.
        Assert.Equal(["x", "A", "b", "c"], QuotePool.Build(["a", "b", "c"], ["x", "A"], QuoteSource.Both).Quotes);
    }
}
