/*
 * Tests the customization screen: quotes save without a password, changing pause apps in a
 * protected mode needs the guardian password, and the image folder status reports what was found.
 */
using DorteRia.App.Overlays;
using DorteRia.App.ViewModels;
using DorteRia.Core.Models;

namespace DorteRia.Tests.Ui;

public sealed class CustomizeViewModelTests
{
    [Fact]
    public void QuotesSaveFreely_ButPauseAppsNeedThePasswordInAProtectedMode()
    {
        using var app = new AppGraph();
        var customize = app.NewCustomize(new NoopOverlayController());
        customize.Load();
        Assert.True(customize.PasswordRequired);

        // Blank lines are dropped and each line is trimmed, so this text becomes the two quotes
        // that the count and the stored list expect.
        customize.QuotesText = "Breathe.\n\n  Stretch.  ";
        customize.QuoteSourceIndex = 2;
        Assert.Equal("2 quotes", customize.QuoteCountText);
        customize.SaveCommand.Execute(null);
        Assert.Equal("Saved. Your next break uses these.", customize.StatusMessage);
        Assert.Equal(["Breathe.", "Stretch."], app.Customization.Load().CustomQuotes);

        // Adding a row and enabling pause apps is a pause-app change, so in password-locked mode
        // saving without the password is refused and no pause app is stored.
        customize.PauseApps.Add(new PauseAppRowViewModel(new PauseApp { ExeName = "Game.exe" }, _ => { }));
        customize.PauseAppsEnabled = true;
        customize.SaveCommand.Execute(null);
        Assert.StartsWith("Changing which apps hold breaks off needs the password", customize.StatusMessage);
        Assert.Empty(app.Customization.Load().PauseApps);

        customize.Password = AppGraph.Password;
        customize.SaveCommand.Execute(null);
        var saved = app.Customization.Load();
        Assert.True(saved.PauseAppsEnabled);
        // The stored name is lower-cased with its .exe dropped, while the row's title shows the
        // lower-cased name with the extension.
        Assert.Equal("game", Assert.Single(saved.PauseApps).ExeName);
        Assert.Equal("game.exe", Assert.Single(customize.PauseApps).Title);
    }

    [Fact]
    public void ImageFolderStatus_SaysWhatWasFound()
    {
        using var app = new AppGraph();
        var customize = app.NewCustomize(new NoopOverlayController());
        customize.Load();
        var folder = Directory.CreateTempSubdirectory("dorteria-images-").FullName;
        try
        {
            // The files are empty, so the count rests on their names: the .png and the .gif count
            // as images, the .gif also as animated, and the .txt is skipped.
            File.WriteAllBytes(Path.Combine(folder, "a.png"), []);
            File.WriteAllBytes(Path.Combine(folder, "b.gif"), []);
            File.WriteAllBytes(Path.Combine(folder, "notes.txt"), []);

            customize.ImagesEnabled = true;
            // Enabling images before any folder is chosen gives one status color; finding images
            // switches it to the other.
            Assert.Equal("#F6C453", customize.ImageStatusColor);
            customize.ImageFolder = folder;

            Assert.Equal("Found 2 images (1 animated).", customize.ImageStatus);
            Assert.Equal("#A4ABB6", customize.ImageStatusColor);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
