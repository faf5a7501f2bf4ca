using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

public class WindowTests
{
    [Fact]
    public void PreviewCommandWritesTheHomeAndInstallScreens()
    {
        string folder = StandIns.Temporary();
        string launcher = typeof(PublicLauncherWindow).Assembly.Location;
        foreach (string variant in new[] { "", " install" })
        {
            // The empty variant writes preview.png, and " install", once trimmed, writes
            // previewinstall.png.
            string file = Path.Combine(folder, "preview" + variant.Trim() + ".png");
            Assert.Equal(0, StandIns.Run("mono", "\"" + launcher + "\" --preview \"" + file + "\"" + variant));
            // Both screens are rendered at the 1280 by 720 design size.
            using (Image image = Image.FromFile(file)) Assert.Equal(new Size(1280, 720), image.Size);
        }
    }

    [Fact]
    public void WindowOpensAtDesignSizeAndScalesItsCanvasWhenSmaller()
    {
        StandIns.Ui(delegate
        {
            using (PublicLauncherWindow window = new PublicLauncherWindow(new LauncherSettings { route = "Auto" }, StandIns.Downloads))
            {
                Assert.Equal(new Size(1280, 720), window.ClientSize);
                // Half the design width and height gives a canvas that fills the window and a
                // layoutScale of 0.5, since 640 / 1280 = 0.5.
                window.ClientSize = new Size(640, 360);
                Assert.Equal(new Size(640, 360), StandIns.Field<Control>(window, "canvas").Size);
                Assert.Equal(0.5f, StandIns.Field<float>(window, "layoutScale"));
            }
            return Task.FromResult(0);
        });
    }

    [Fact]
    public void StatusBadgeFollowsTheRouteAndShowsPlayersOnline()
    {
        // The window keeps this same settings object, so changing route below changes what the
        // window sees.
        LauncherSettings settings = new LauncherSettings { route = "Public" };
        StandIns.Ui(async delegate
        {
            using (PublicLauncherWindow window = new PublicLauncherWindow(settings, StandIns.Downloads))
            {
                Control badge = StandIns.Field<Control>(window, "status");
                // RefreshServer is awaited directly so that the badge and tooltip are set before
                // the checks.
                await (Task)StandIns.Call(window, "RefreshServer");
                Assert.Equal("Server online", badge.Text);
                Assert.Equal("Public connection · 137 players online", StandIns.Field<ToolTip>(window, "statusDetails").GetToolTip(badge));
                // Nothing listens on the local ports unless the game stand-in was asked to.
                settings.route = "Local";
                await (Task)StandIns.Call(window, "RefreshServer");
                Assert.Equal("Server offline", badge.Text);
                Assert.False(StandIns.Field<bool>(window, "localOnline"));
                System.Reflection.PropertyInfo usesLocal = typeof(PublicLauncherWindow).GetProperty("UsesLocal", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // With route Auto, UsesLocal follows localOnline: false while the local server is
                // offline, true once the field is set.
                settings.route = "Auto";
                Assert.False((bool)usesLocal.GetValue(window));
                StandIns.SetField(window, "localOnline", true);
                Assert.True((bool)usesLocal.GetValue(window));
            }
        });
    }

    [Fact]
    public void RankingsListTheTopTwentyWithoutNamelessRows()
    {
        StandIns.Ui(delegate
        {
            using (PublicLauncherWindow window = new PublicLauncherWindow(new LauncherSettings { route = "Public" }, StandIns.Downloads))
            {
                // Opening the tab refreshes the list.
                StandIns.Call(window, "Display", 3);
                // checkingStatus stays true while the refresh runs, so waiting for it to clear
                // lets the list fill.
                StandIns.Until(() => !StandIns.Field<bool>(window, "checkingStatus"));
                ListView rankings = StandIns.Field<ListView>(window, "rankings");
                // Two of the feed's first twenty players have no name, and places count shown rows.
                Assert.Equal(18, rankings.Items.Count);
                Assert.Equal(Enumerable.Range(1, 18).Select(place => place.ToString()), rankings.Items.Cast<ListViewItem>().Select(row => row.Text));
                // Items[3] is the fourth shown row, and its second column holds the character
                // name.
                Assert.Equal("Elin", rankings.Items[3].SubItems[1].Text);
                Assert.Equal("PvP leaderboard · top 20 characters", StandIns.Field<Label>(window, "rankingNote").Text);
            }
            // A download base with nothing under missing/ makes the rankings fetch fail.
            using (PublicLauncherWindow window = new PublicLauncherWindow(new LauncherSettings { route = "Public" }, new Uri(StandIns.Downloads, "missing/")))
            {
                StandIns.Call(window, "Display", 3);
                StandIns.Until(() => !StandIns.Field<bool>(window, "checkingStatus"));
                Assert.Equal("Rankings are temporarily unavailable.", StandIns.Field<Label>(window, "rankingNote").Text);
            }
            return Task.FromResult(0);
        });
    }

    [Fact]
    public void GoodNewsFeedReplacesTheNewsAndABadOneIsIgnored()
    {
        string feed = Path.Combine(StandIns.Www, "news", "launcher.json");
        string original = File.ReadAllText(feed);
        try
        {
            StandIns.Ui(async delegate
            {
                using (PublicLauncherWindow window = new PublicLauncherWindow(new LauncherSettings { route = "Public" }, StandIns.Downloads))
                {
                    await (Task)StandIns.Call(window, "RefreshNews");
                    Control[] cards = StandIns.Field<Control[]>(window, "homeNews");
                    // The good feed fills the two home cards in order and loads three thumbnails.
                    Assert.Equal(new[] { "Siege season opens", "Olympiad rewards" }, cards.Select(card => card.Text));
                    Image[] thumbs = StandIns.Field<Image[]>(window, "thumbs");
                    Assert.Equal(3, thumbs.Length);

                    // One item linking outside the site makes the whole feed invalid.
                    File.WriteAllText(feed, original.Replace("/news/olympiad.html", "https://elsewhere.example/"));
                    await (Task)StandIns.Call(window, "RefreshNews");
                    Assert.Equal("Olympiad rewards", cards[1].Text);
                    // The same array instance shows that the rejected feed replaced none of the
                    // thumbnails, and the cards keep their titles.
                    Assert.Same(thumbs, StandIns.Field<Image[]>(window, "thumbs"));
                }
            });
        }
        finally { File.WriteAllText(feed, original); }
    }

    [Fact]
    public void DonatePlayButtonInstallsTheClientWhenNotReady()
    {
        string folder = StandIns.Temporary();
        StandIns.Ui(delegate
        {
            using (PublicLauncherWindow window = new PublicLauncherWindow(new LauncherSettings { route = "Public", folder = folder }, StandIns.Downloads))
            {
                // Display(4) opens the donate page, whose detail panel holds the Play ZenveBex
                // button.
                StandIns.Call(window, "Display", 4);
                Control detail = StandIns.Field<Control>(window, "detail");
                StandIns.Click(detail.Controls.OfType<Button>().Single(button => button.Text == "Play ZenveBex"));
                // Clicking with no client installed starts an install; the test waits for ready
                // and then checks the label, the installed version and that L2.exe arrived.
                StandIns.Until(() => StandIns.Field<bool>(window, "ready"));
                Assert.Equal("Ready to play", StandIns.Field<Label>(window, "installOperation").Text);
                Assert.Equal("Client version  1.0.0", StandIns.Field<Label>(window, "version").Text);
                Assert.True(File.Exists(Path.Combine(folder, "system", "L2.exe")));
            }
            return Task.FromResult(0);
        });
    }

    [Fact]
    public void AFolderWithTheGameIsAnExistingClient()
    {
        System.Reflection.MethodInfo isClient = typeof(PublicLauncherWindow).GetMethod("IsClientFolder", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
        string folder = StandIns.Temporary();
        Directory.CreateDirectory(Path.Combine(folder, "system"));
        // A system folder alone is not enough, while an empty L2.exe inside it makes the folder
        // count as a client.
        Assert.False((bool)isClient.Invoke(null, new object[] { folder }));
        File.WriteAllText(Path.Combine(folder, "system", "L2.exe"), "");
        Assert.True((bool)isClient.Invoke(null, new object[] { folder }));
    }
}
