/*
 * A borderless WinForms launcher window that installs and repairs a game client, launches it and
 * shows server status, rankings and news. Every control is laid out in a 1280×720 design space on
 * one backdrop canvas, and FitCanvas rescales the whole tree when the window size changes.
 * UpdateClient runs ClientInstaller on a worker task and reports progress back to the UI thread,
 * while Launch starts the client and, for the public route, two ZenveBexRelay instances. Two
 * timers drive RefreshServer, RefreshNews and the update checks. The fields sync, game, ready and
 * resumable are the state every button reads, so RenderButtons is called after each of them
 * changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class PublicLauncherWindow : Form
{
    /// <summary>
    /// Base for the pages opened through Web and for the status, news and news-image requests;
    /// paths are appended as plain strings, so every appended path starts with a slash.
    /// </summary>
    private const string SiteUrl = "https://zenvebex.example";
    private const string GameHost = "game.zenvebex.example";
    private const int LocalLogin = 2106, LocalWorld = 7777, PublicLogin = 12660, PublicWorld = 11780;
    private static readonly Color Accent = Color.FromArgb(255, 101, 77);
    private static readonly Color Ink = Color.FromArgb(250, 246, 241);
    private static readonly Color Muted = Color.FromArgb(179, 174, 184);
    private static readonly Color Dim = Color.FromArgb(142, 139, 155);
    private static readonly Color Coal = Color.FromArgb(21, 22, 27);
    private static readonly Color CardColor = Color.FromArgb(26, 27, 34);
    private static readonly Color Border = Color.FromArgb(45, 47, 57);
    private static readonly Color HomeHighlight = Color.FromArgb(47, 32, 37);
    /// <summary>
    /// Every coordinate passed to the layout helpers is in this design space; Pixels and
    /// DesignBounds convert it to the current layoutScale.
    /// </summary>
    private static readonly Size DesignSize = new Size(1280, 720);
    /// <summary>
    /// The index into this array is the page number used by Display and by the navigation buttons;
    /// index 0 is the home panel and every other index renders into the detail panel.
    /// </summary>
    private readonly string[] pages = { "Home", "News", "Community", "Rankings", "Donate", "Settings" };
    private readonly LauncherSettings settings;
    private readonly Uri releaseSource;
    /// <summary>
    /// Fires RefreshServer every 45 seconds.
    /// </summary>
    private readonly System.Windows.Forms.Timer statusTimer = new System.Windows.Forms.Timer { Interval = 45000 };
    /// <summary>
    /// Fires every 10 minutes and refreshes news, plus the client and launcher update checks when
    /// auto updates are enabled.
    /// </summary>
    private readonly System.Windows.Forms.Timer updateTimer = new System.Windows.Forms.Timer { Interval = 600000 };
    private readonly NotifyIcon gameTrayIcon = new NotifyIcon();
    private readonly ListView rankings = new ListView();
    private LauncherBackdrop canvas;
    private Panel home, install, detail;
    private EmberButton[] navigation;
    /// <summary>
    /// The home panel has only two news cards, while the feed can hold up to three articles, so the
    /// third appears only on the News page.
    /// </summary>
    private readonly EmberButton[] homeNews = new EmberButton[2];
    private Button play, repair, setupAction, browseFolder, viewProgress;
    private Label homeStatus, message, footPercent, version, installFooter, installPath, installOperation, installPercent, installBytes, installHint;
    private Label rankingNote;
    private Label settingsPath;
    private StatusBadge status;
    private VineProgress meter, installMeter;
    /// <summary>
    /// Non-null while a launched client process is tracked; it blocks installs, folder changes and
    /// launcher updates until GameEnded clears it.
    /// </summary>
    private Process game;
    private ZenveBexRelay loginRelay, worldRelay;
    /// <summary>
    /// Non-null only while UpdateClient is running; cancelling it is how the Pause button stops a
    /// transfer.
    /// </summary>
    private CancellationTokenSource sync;
    private bool checkingLauncherUpdate;
    /// <summary>
    /// When set, CheckLauncherUpdate returns at once, so no self-update is attempted.
    /// </summary>
    private readonly bool updateRecovery;
    private bool ready, checkingStatus, localOnline, publicOnline, dragging, previewing, showingInstall, resumable;
    /// <summary>
    /// Null when the rankings feed could not be read, which drops the player count from the status
    /// tooltip.
    /// </summary>
    private int? onlinePlayers;
    private Point dragMouse, dragWindow;
    private int page;
    /// <summary>
    /// Last fraction passed to SetProgress; a failed or paused update redraws the bars at this
    /// value so they do not jump back.
    /// </summary>
    private double progressFraction;
    /// <summary>
    /// Ratio between the current canvas size and DesignSize; FitCanvas scales by the change in this
    /// value, so it must always match the scale the controls currently have.
    /// </summary>
    private float layoutScale = 1f;
    /// <summary>
    /// Built-in articles shown until a news feed is accepted; entries line up index for index with
    /// thumbs.
    /// </summary>
    private LauncherArticle[] news = new[]
    {
        new LauncherArticle { title = "Community Board", description = "Explore the redesigned Alt+B menu.", badge = "Update v1.2", article = "/news/community-board.html" },
        new LauncherArticle { title = "Soulshots & arrows", description = "Combat ammunition stays in your inventory.", article = "/news/combat.html" },
        new LauncherArticle { title = "Getting started", description = "Set up the client and create your game account.", article = "/downloads/#start" }
    };
    private readonly Image homeArt, installArt;
    /// <summary>
    /// Index-aligned with news; RefreshNews replaces both arrays together and disposes the old
    /// images.
    /// </summary>
    private Image[] thumbs = { LoadArt("news-board.png"), LoadArt("news-combat.jpg"), LoadArt("news-start.jpg") };
    private readonly ToolTip statusDetails = new ToolTip();
    /// <summary>
    /// Raw bytes of the last accepted news feed; a download with identical bytes is ignored without
    /// decoding the images again.
    /// </summary>
    private byte[] lastNewsFeed;
    private bool refreshingNews;

    /// <summary>
    /// Builds every control at design size first: CreateLayout needs homeArt for the canvas, and
    /// Display and RenderButtons need all controls to exist. Only then is the window shrunk to the
    /// screen, and FitCanvas scales the tree once.
    /// </summary>
    internal PublicLauncherWindow(LauncherSettings preferences = null, Uri source = null, bool updateRecovery = false)
    {
        settings = preferences ?? LauncherSettings.Load();
        releaseSource = source ?? ReleaseFeed.Production;
        this.updateRecovery = updateRecovery;
        Text = "ZenveBex Launcher";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        gameTrayIcon.Icon = Icon;
        gameTrayIcon.Text = "ZenveBex Launcher - Click to open";
        gameTrayIcon.MouseClick += delegate(object sender, MouseEventArgs args) { if (args.Button == MouseButtons.Left) RestoreFromGameTray(); };
        BackColor = Color.FromArgb(9, 10, 14);
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = DesignSize;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;
        // The templates and figure are only inputs to Compose and are disposed here; the composed
        // homeArt and installArt belong to the form and are released in Dispose.
        using (Image figure = LoadArt("dark-elf.png"))
        using (Image homeTemplate = LoadArt("ember-home.png"))
        using (Image installTemplate = LoadArt("ember-install.png"))
        {
            homeArt = LauncherBackdrop.Compose(homeTemplate, figure, false);
            installArt = LauncherBackdrop.Compose(installTemplate, figure, true);
        }

        CreateLayout();
        SetupRankings();
        Display(0);
        RenderButtons();

        // Example: on a 1024×600 working area the ratios are 0.8 and 0.833, so the minimum 0.8
        // gives a 1024×576 client area that keeps the design aspect.
        Rectangle work = Screen.FromPoint(Cursor.Position).WorkingArea;
        if (work.Width < DesignSize.Width || work.Height < DesignSize.Height)
        {
            float ratio = Math.Min((float)work.Width / DesignSize.Width,
                                   (float)work.Height / DesignSize.Height);
            ClientSize = new Size((int)(DesignSize.Width * ratio), (int)(DesignSize.Height * ratio));
        }
        FitCanvas();

        statusTimer.Tick += async delegate { await RefreshServer(); };
        // News refresh starts first so it runs alongside the client and launcher checks and is
        // awaited last.
        updateTimer.Tick += async delegate { Task newsRefresh = RefreshNews(); if (settings.autoUpdates) { await UpdateClient(true); await CheckLauncherUpdate(); } await newsRefresh; };
        Shown += async delegate
        {
            // SavePreview sets previewing before calling Show, so a preview render starts no
            // timers and no network work.
            if (previewing) return;
            statusTimer.Start(); updateTimer.Start();
            Task status = RefreshServer();
            Task newsRefresh = RefreshNews();
            // A quick check runs only when a folder was already chosen; a first install waits for
            // the user.
            if (settings.folder != null) await UpdateClient(true);
            if (settings.autoUpdates) await CheckLauncherUpdate();
            await Task.WhenAll(status, newsRefresh);
        };
        FormClosing += ClosingLauncher;
    }

    /// <summary>
    /// The list is created once and reused on every visit to the Rankings tab, so its rows survive
    /// page changes.
    /// </summary>
    private void SetupRankings()
    {
        rankings.View = View.Details;
        rankings.FullRowSelect = true;
        rankings.BackColor = Color.FromArgb(31, 27, 25);
        rankings.ForeColor = Ink;
        rankings.HeaderStyle = ColumnHeaderStyle.Nonclickable;
        rankings.Font = new Font("Segoe UI", 11f);
        rankings.Columns.Add("#", 70);
        rankings.Columns.Add("Character", 330);
        rankings.Columns.Add("Level", 110);
        rankings.Columns.Add("PvP", 110);
        rankings.Columns.Add("PK", 110);
        SizeRankings();
    }

    private void SizeRankings()
    {
        // Bounds, font and column widths are set from design values times layoutScale, so the
        // result is the same whether or not the list was inside the canvas when the tree was last
        // scaled.
        rankings.Bounds = new Rectangle(Pixels(36), Pixels(127), Pixels(840), Pixels(282));
        float fontSize = 11f * layoutScale;
        // Example: at scale 0.8 the target is 8.8; the font is only replaced when it differs by
        // more than 0.1, which avoids creating a new font on every resize.
        if (Math.Abs(rankings.Font.Size - fontSize) > 0.1f) rankings.Font = new Font("Segoe UI", fontSize);
        int[] widths = { 70, 330, 110, 110, 110 };
        for (int i = 0; i < rankings.Columns.Count; i++) rankings.Columns[i].Width = Pixels(widths[i]);
    }

    /// <summary>
    /// Rebuilds the detail panel from scratch on each call; it is async void because the Rankings
    /// tab ends by awaiting RefreshServer.
    /// </summary>
    private async void Display(int tab)
    {
        page = tab;
        SetScreen(false);
        // The home tab has no detail content; SetScreen has already shown the home panel.
        if (tab == 0) return;
        // Clears old page controls from the front; rankings is detached but kept because it is a
        // long-lived field disposed only with the form.
        while (detail.Controls.Count != 0)
        {
            Control old = detail.Controls[0];
            detail.Controls.RemoveAt(0);
            if (!ReferenceEquals(old, rankings)) old.Dispose();
        }
        // These labels are being disposed, so the fields are reset to keep RefreshServer and
        // SelectFolder from writing to them.
        rankingNote = settingsPath = null;
        // Detail controls are created at raw design coordinates and scaled together at the end of
        // this method.
        Label(detail, pages[tab], 34, 21, 700, 55, 29, Ink, true, "Georgia");
        if (tab == 1)
        {
            for (int i = 0; i < news.Length; i++)
            {
                // A copy of the loop index is captured so each click handler keeps its own article
                // number.
                int article = i;
                EmberButton story = new EmberButton(ButtonStyle.News, 18)
                {
                    Bounds = new Rectangle(34, 101 + i * 95, 505, 80)
                };
                // The article is looked up at click time, and RefreshNews rebuilds this page when
                // the feed changes, so the index stays in range.
                story.Click += delegate { Web(news[article].article); };
                detail.Controls.Add(story);
                SetNewsCard(story, i);
            }
        }
        else if (tab == 2)
        {
            Label(detail, "ZenveBex player accounts and community support.", 35, 98, 900, 41, 13, Ink);
            Button(detail, "Open Community", 35, 169, 175, 45, delegate { Web("/community/"); });
            Button(detail, "My Account", 226, 169, 158, 45, delegate { Web("/account/"); });
            Button(detail, "Email Support", 400, 169, 158, 45, delegate { Open("mailto:support@zenvebex.example"); });
        }
        else if (tab == 3)
        {
            rankingNote = Label(detail, "PvP leaderboard · top 20 characters", 35, 77, 690, 39, 11, Muted);
            detail.Controls.Add(rankings);
            Button(detail, "Refresh", 806, 79, 130, 36, async delegate { await RefreshServer(); });
            // An empty list means no refresh has filled it yet; RefreshServer replaces this text
            // when it finishes.
            if (rankings.Items.Count == 0) rankingNote.Text = "Loading the leaderboard…";
        }
        else if (tab == 4)
        {
            Label(detail, "Open Alt+B in game and select Donation Shop.", 35, 98, 920, 43, 13, Ink);
            Label(detail, "For donation questions, contact support@zenvebex.example.", 35, 145, 920, 40, 12, Muted);
            // Switches to home before calling Primary so the home or install screen is showing
            // while the install or launch runs.
            Button(detail, "Play ZenveBex", 35, 216, 172, 44, async delegate { Display(0); await Primary(); });
            Button(detail, "Contact Support", 225, 216, 172, 44, delegate { Open("mailto:support@zenvebex.example"); });
        }
        else if (tab == 5)
        {
            Label(detail, "INSTALLATION FOLDER", 35, 76, 385, 33, 9, Accent, true);
            settingsPath = Label(detail, settings.folder ?? "No installation folder selected", 35, 106, 925, 36, 12, Ink);
            // After a new folder is chosen, this returns to home, shows the install screen and
            // runs a full, not quick, synchronisation.
            Button(detail, "Choose Folder", 35, 158, 159, 43, async delegate { if (!SelectFolder()) return; Display(0); SetScreen(true); await UpdateClient(false); });
            Button(detail, "Open Folder", 211, 158, 150, 43, delegate { if (Directory.Exists(settings.folder)) Open(settings.folder); else message.Text = "Choose the installation folder first."; });
            Label(detail, "SERVER CONNECTION", 35, 235, 300, 32, 9, Accent, true);
            ComboBox connection = new ComboBox
            {
                Bounds = new Rectangle(35, 273, 190, 36),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Font = new Font("Segoe UI", 11f),
                FlatStyle = FlatStyle.Flat,
                BackColor = CardColor,
                ForeColor = Ink
            };
            connection.Items.AddRange(new object[] { "Auto", "Public", "Local" });
            // A route string that is not one of the three items leaves the box with no selection.
            connection.SelectedItem = settings.route;
            // SelectionChangeCommitted fires only on a user choice, so setting SelectedItem above
            // does not save settings again.
            connection.SelectionChangeCommitted += delegate { settings.route = (string)connection.SelectedItem; SaveSettings(); PaintServer(); };
            detail.Controls.Add(connection);
            CheckBox automatic = new CheckBox
            {
                Text = "Check for updates while the launcher is open",
                Checked = settings.autoUpdates,
                Bounds = new Rectangle(35, 335, 605, 37),
                BackColor = Coal,
                ForeColor = Ink,
                Font = new Font("Segoe UI", 11f)
            };
            automatic.CheckedChanged += delegate { settings.autoUpdates = automatic.Checked; SaveSettings(); };
            detail.Controls.Add(automatic);
        }

        // Controls added above are still at design size; rankings is skipped because SizeRankings
        // already sized it for layoutScale.
        if (layoutScale != 1f)
            foreach (Control control in detail.Controls)
                if (!ReferenceEquals(control, rankings)) ScaleControls(control, layoutScale);
        // Visiting Rankings triggers a refresh; RefreshServer returns at once if a check is
        // already running.
        if (tab == 3) await RefreshServer();
    }

    /// <summary>
    /// Chooses and validates a folder, then stores it and resets the verified state. With
    /// existingClient it needs a folder holding the client executable under system; otherwise it
    /// picks an install target. Any validation failure is shown and returns false without changing
    /// settings.
    /// </summary>
    private bool SelectFolder(bool existingClient = false)
    {
        // Changing the folder under a running transfer or game would leave them pointing at the
        // old location.
        if (sync != null || game != null) { message.Text = "Pause the update or close the game before changing folders."; return false; }
        using (FolderBrowserDialog dialog = new FolderBrowserDialog
        {
            Description = existingClient
                ? "Choose the folder that contains your Interlude system folder."
                : "Choose where to install ZenveBex Interlude.",
            ShowNewFolderButton = !existingClient
        })
        {
            dialog.SelectedPath = Directory.Exists(settings.folder)
                ? settings.folder
                : Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            if (dialog.ShowDialog(this) != DialogResult.OK) return false;
            string selected;
            try
            {
                selected = Path.GetFullPath(dialog.SelectedPath);
                // Network share paths, which start with two backslashes, are rejected.
                if (selected.StartsWith(@"\\", StringComparison.Ordinal))
                    throw new IOException("Choose a local Windows drive.");
                if (existingClient)
                {
                    // Picking the system folder itself steps up one level; for example,
                    // ...\Client\system becomes ...\Client when the executable is found there.
                    if (string.Equals(Path.GetFileName(selected), "system", StringComparison.OrdinalIgnoreCase)
                        && File.Exists(Path.Combine(selected, "L2.exe")))
                        selected = Path.GetDirectoryName(selected);
                    if (!File.Exists(Path.Combine(selected, "system", "L2.exe")))
                        throw new IOException("Choose an Interlude client folder that contains system\\L2.exe.");
                }
                else if (!IsClientFolder(selected) && Directory.EnumerateFileSystemEntries(selected).Any())
                {
                    selected = Path.Combine(selected, "ZenveBex Interlude");
                }
                // The limit applies to the final path, including any appended subfolder.
                if (selected.Length > 132) throw new IOException("Choose a shorter installation path.");
                // Checked again on the final path because an appended subfolder may already exist
                // with unrelated content.
                if (Directory.Exists(selected) && Directory.EnumerateFileSystemEntries(selected).Any()
                    && !IsClientFolder(selected))
                    throw new IOException("Choose an empty folder or an existing game client.");
                // The instance is discarded; any exception from the constructor lands in the catch
                // below and the folder is not saved.
                new ClientInstaller(selected, releaseSource);
                settings.folder = selected;
                if (page == 5 && settingsPath != null) settingsPath.Text = selected;
                // A new folder is unverified until the next UpdateClient succeeds, so Play is
                // withdrawn here.
                ready = false;
                version.Text = "Not verified";
                SetProgress(0, false);
                SaveSettings();
                RenderButtons();
                return true;
            }
            catch (Exception exception)
            {
                message.Text = exception.Message;
                MessageBox.Show(this, exception.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }
    }

    /// <summary>
    /// Any one of three markers is enough: the client executable, the install record file or the
    /// cache folder.
    /// </summary>
    private static bool IsClientFolder(string path)
    {
        return File.Exists(Path.Combine(path, "system", "L2.exe"))
            || File.Exists(Path.Combine(path, ".zenvebex-install.json"))
            || Directory.Exists(Path.Combine(path, ".zenvebex-cache"));
    }

    /// <summary>
    /// Save failures are shown in the footer instead of thrown, so the event handlers that call
    /// this continue.
    /// </summary>
    private void SaveSettings()
    {
        try { settings.Save(); }
        catch (Exception exception) { message.Text = "Could not save settings. " + exception.Message; }
    }

    /// <summary>
    /// Prepares a launcher update on a worker task with a 35-second limit. If a staged file is
    /// returned and nothing is busy, it hands the file to LauncherUpdater.Start and closes the
    /// window. Every exception is swallowed, so a failed check leaves the launcher running.
    /// </summary>
    private async Task CheckLauncherUpdate()
    {
        if (updateRecovery || checkingLauncherUpdate || LauncherUpdateBusy()) return;
        checkingLauncherUpdate = true;
        string staged = null;
        try
        {
            string executable = Application.ExecutablePath;
            using (CancellationTokenSource limit = new CancellationTokenSource(TimeSpan.FromSeconds(35)))
                staged = await Task.Run(() => LauncherUpdater.Prepare(executable, limit.Token));
            // Busy state and the setting are checked again because an install, a launch or an
            // unticked checkbox can happen during the download.
            if (staged == null || LauncherUpdateBusy() || !settings.autoUpdates) return;

            LauncherUpdater.Start(staged, executable);
            // After Start takes the staged file, the field is cleared so the finally block does
            // not clean it up.
            staged = null;
            message.Text = "Installing launcher update…";
            Close();
        }
        catch (Exception) { }
        finally
        {
            LauncherUpdater.Clean(staged);
            checkingLauncherUpdate = false;
        }
    }

    private bool LauncherUpdateBusy()
    {
        // && binds tighter than ||, so the process scan runs only when a folder is set;
        // GameIsRunning needs one to build its path.
        return IsDisposed || sync != null || game != null
            || settings.folder != null && GameIsRunning();
    }

    /// <summary>
    /// The main action: launch when verified, otherwise make sure a folder exists, then show the
    /// install screen and run a full sync.
    /// </summary>
    private async Task Primary()
    {
        if (ready) { Launch(); return; }
        if (settings.folder == null && !SelectFolder()) return;
        ShowInstall();
        await UpdateClient(false);
    }

    /// <summary>
    /// Runs ClientInstaller.Synchronize on a worker task. quick marks timer and start-up checks,
    /// which stay silent when the game is running. Progress is marshalled to the UI thread, and the
    /// final state is written after the await. sync holds the cancellation source for the whole run
    /// and is cleared in finally.
    /// </summary>
    private async Task UpdateClient(bool quick)
    {
        if (sync != null || game != null || string.IsNullOrEmpty(settings.folder)) return;
        if (GameIsRunning())
        {
            if (!quick) message.Text = "Close the running game before installing or repairing.";
            return;
        }

        using (CancellationTokenSource cancellation = new CancellationTokenSource())
        {
            // sync is set before RenderButtons so the buttons already show Pause and Updating.
            sync = cancellation;
            ready = false;
            resumable = false;
            InstallPhase? previous = null;
            RenderButtons();
            // Progress<T> is created on the UI thread, so this callback runs there; reports from a
            // run that is no longer current, or that arrive after the form closed, are dropped.
            Progress<InstallProgress> reporter = new Progress<InstallProgress>(delegate(InstallProgress value)
            {
                if (IsDisposed || !ReferenceEquals(sync, cancellation)) return;
                // Complete is ignored here because the final text and the full bar are written
                // after the await.
                if (value.Phase == InstallPhase.Complete) return;
                installOperation.Text = ProgressTitle(value);
                message.Text = installOperation.Text;
                installBytes.Text = ProgressDetails(value);
                // The bar animates only within one phase; when the phase changes, for example from
                // downloading at 1.0 to installing at 0, it jumps instead of sliding backwards.
                SetProgress(value.Fraction, previous == value.Phase);
                previous = value.Phase;
            });
            try
            {
                ClientInstaller installer = new ClientInstaller(settings.folder, releaseSource);
                ClientInstaller.Result result = await Task.Run(delegate
                {
                    ClientInstaller.Result synchronized = installer.Synchronize(reporter, cancellation.Token, true, quick);
                    // A pause that makes Synchronize return normally still ends in the catch
                    // block, so a cancelled run is never marked ready.
                    cancellation.Token.ThrowIfCancellationRequested();
                    CameraProfile.Normalize(Path.GetDirectoryName(installer.GamePath));
                    return synchronized;
                });
                if (IsDisposed) return;
                ready = true;
                version.Text = "Client version  " + result.Release.version;
                message.Text = result.Offline ? "Using the verified installed client" : "Client up to date";
                installOperation.Text = "Ready to play";
                installBytes.Text = result.Offline ? "Download service is offline." : "Installation complete.";
                SetProgress(1, false);
            }
            catch (Exception exception)
            {
                // Pausing and failing both land here and make Resume available; a pause keeps the
                // last byte text, and a failure replaces it with the reason.
                if (!IsDisposed)
                {
                    resumable = true;
                    installOperation.Text = cancellation.IsCancellationRequested ? "Download paused" : "Update interrupted";
                    if (!cancellation.IsCancellationRequested)
                        installBytes.Text = exception is WebException
                            ? "Could not reach the download service. Select Resume to retry."
                            : exception.Message;
                    message.Text = installOperation.Text;
                    // The bar is redrawn at the last reported fraction, so a paused download keeps
                    // its position.
                    SetProgress(progressFraction, false);
                }
            }
            finally
            {
                // Cleared before the using block disposes the source, so no later code can cancel
                // a disposed source through this field.
                sync = null;
                if (!IsDisposed) RenderButtons();
            }
        }
    }

    /// <summary>
    /// A total of zero means the installer has not yet counted any work, so the phase is still the
    /// update check.
    /// </summary>
    private static string ProgressTitle(InstallProgress value)
    {
        if (value.Phase == InstallPhase.Downloading) return "Downloading client";
        if (value.Phase == InstallPhase.Installing) return "Installing client files";
        return value.Total == 0 ? "Checking for updates" : "Checking client files";
    }

    /// <summary>
    /// Downloads report bytes and the other phases report file counts. Example: a total of
    /// 5,476,083,302 bytes is at least 1 GiB, so with 3,006,477,107 completed it gives "2.8 of 5.1
    /// GiB".
    /// </summary>
    private static string ProgressDetails(InstallProgress value)
    {
        if (value.Total == 0) return "";
        if (value.Phase != InstallPhase.Downloading) return string.Format("{0:N0} of {1:N0} files", value.Completed, value.Total);
        double unit = value.Total >= 1024.0 * 1024 * 1024 ? 1024.0 * 1024 * 1024
            : value.Total >= 1024.0 * 1024 ? 1024.0 * 1024 : 1024.0;
        string suffix = unit == 1024.0 * 1024 * 1024 ? "GiB" : unit == 1024.0 * 1024 ? "MiB" : "KiB";
        return string.Format("{0:0.0} of {1:0.0} {2}", value.Completed / unit, value.Total / unit, suffix);
    }

    /// <summary>
    /// Looks for a process with the client's name whose executable path matches the selected
    /// folder, case-insensitively. A process whose module cannot be read counts as running, so it
    /// still blocks installs and launches; a process that exited during the scan is skipped. Needs
    /// settings.folder set.
    /// </summary>
    private bool GameIsRunning()
    {
        foreach (Process process in Process.GetProcessesByName("L2"))
            using (process)
            {
                try
                {
                    if (string.Equals(process.MainModule.FileName, Path.Combine(settings.folder, "system", "L2.exe"), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch (Win32Exception) { return true; }
                catch (InvalidOperationException) { }
            }
        return false;
    }

    /// <summary>
    /// Local when forced, or on Auto when the last probe found both local ports open; &amp;&amp;
    /// binds tighter than ||.
    /// </summary>
    private bool UsesLocal { get { return settings.route == "Local" || settings.route == "Auto" && localOnline; } }

    /// <summary>
    /// Starts the verified client. On the public route the two relays are started before the
    /// process so they exist when the client starts. The Exited handler marshals back to the UI
    /// thread through BeginInvoke. The window hides to the tray while the game runs.
    /// </summary>
    private void Launch()
    {
        if (GameIsRunning()) { message.Text = "This game client is already running."; return; }
        try
        {
            ClientInstaller installer = new ClientInstaller(settings.folder, releaseSource);
            string path = installer.GamePath;
            CameraProfile.Normalize(Path.GetDirectoryName(path));
            // The route is read once, so the launch message and the relay decision agree even if a
            // later status refresh changes localOnline.
            bool local = UsesLocal;
            if (!local)
            {
                loginRelay = new ZenveBexRelay(LocalLogin, GameHost, PublicLogin);
                worldRelay = new ZenveBexRelay(LocalWorld, GameHost, PublicWorld);
                WatchRelay(loginRelay.RunAsync());
                WatchRelay(worldRelay.RunAsync());
            }
            game = Process.Start(new ProcessStartInfo(path)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(path)
            });
            if (game == null) throw new InvalidOperationException("Windows did not start the game.");
            // Exited is raised off the UI thread; BeginInvoke moves GameEnded onto it, and a
            // handle torn down in between raises InvalidOperationException, which is ignored.
            game.Exited += delegate
            {
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke(new Action(GameEnded)); }
                catch (InvalidOperationException) { }
            };
            game.EnableRaisingEvents = true;
            message.Text = local ? "Game launched on the local server." : "Game launched on the public server.";
            RenderButtons();
            // A process that already exited keeps the window visible, since the tray icon is the
            // only way back.
            if (!game.HasExited)
            {
                gameTrayIcon.Visible = true;
                Hide();
            }
        }
        catch (Exception exception)
        {
            // GameEnded disposes any relays created before the failure; a socket error here comes
            // from the relay setup, hence the hint to switch to Local.
            GameEnded();
            message.Text = exception is SocketException ? "Connection ports are in use. If this PC hosts ZenveBex, select Local." : exception.Message;
        }
    }

    /// <summary>
    /// async void so relay failures surface as a footer message; only socket errors are handled
    /// here.
    /// </summary>
    private async void WatchRelay(Task listener)
    {
        try { await listener; }
        catch (SocketException)
        {
            if (!IsDisposed) message.Text = "The relay stopped. Close the game and try again.";
        }
    }

    /// <summary>
    /// Shared cleanup for a game exit, a failed launch and window closing; each field is checked
    /// for null, so repeated calls are harmless.
    /// </summary>
    private void GameEnded()
    {
        if (game != null) game.Dispose();
        if (loginRelay != null) loginRelay.Dispose();
        if (worldRelay != null) worldRelay.Dispose();
        game = null; loginRelay = worldRelay = null;
        if (!IsDisposed)
        {
            RenderButtons();
            message.Text = ready ? "Ready to play." : "Ready to install.";
            RestoreFromGameTray();
        }
    }

    /// <summary>
    /// Does nothing unless the window was hidden for a game, so cleanup after a failed launch does
    /// not move or activate the window.
    /// </summary>
    private void RestoreFromGameTray()
    {
        if (!gameTrayIcon.Visible) return;
        gameTrayIcon.Visible = false;
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Show();
        Activate();
    }

    /// <summary>
    /// Reads at most 128 KiB and deserialises it; any failure yields default(T), which is null for
    /// the feed classes, and callers treat null as unavailable.
    /// </summary>
    private static T Read<T>(Uri endpoint)
    {
        try
        {
            byte[] payload = ReleaseFeed.Read(endpoint, 128 * 1024, CancellationToken.None);
            return ReleaseFeed.Json().Deserialize<T>(Encoding.UTF8.GetString(payload));
        }
        catch (Exception) { return default(T); }
    }

    /// <summary>
    /// Reports whether something accepts a connection on the local port within 1800 ms; refused,
    /// timed-out and disposed connections all return false.
    /// </summary>
    private static async Task<bool> LocalOpen(int port)
    {
        TcpClient client = new TcpClient();
        try
        {
            Task connection = client.ConnectAsync("127.0.0.1", port);
            if (await Task.WhenAny(connection, Task.Delay(1800)) != connection)
            {
                ObserveFailure(connection);
                return false;
            }
            await connection;
            return true;
        }
        catch (SocketException) { return false; }
        catch (ObjectDisposedException) { return false; }
        finally { client.Dispose(); }
    }

    // A late TcpClient.Connect failure may occur after the timeout has won the race.
    private static void ObserveFailure(Task operation)
    {
        // Reading Exception marks the fault as observed, so a connect that fails after the timeout
        // does not become an unobserved task exception; the continuation runs only on fault.
        operation.ContinueWith(
            failed => GC.KeepAlive(failed.Exception),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    /// <summary>
    /// Runs the two local probes, the public status request and the rankings request concurrently,
    /// then applies the results on the UI thread. The checkingStatus flag drops overlapping calls
    /// from the timer, the Refresh button and the Rankings tab. PaintServer runs in finally, so the
    /// badge leaves the checking state even on failure.
    /// </summary>
    private async Task RefreshServer()
    {
        if (checkingStatus) return;
        checkingStatus = true;
        try
        {
            Task<bool[]> localStatus = Task.WhenAll(LocalOpen(LocalLogin), LocalOpen(LocalWorld));
            Task<ServerStatus> publicStatus = Task.Run(delegate
            {
                return Read<ServerStatus>(new Uri(SiteUrl + "/api/status"));
            });
            Task<RankingsFeed> rankingsFeed = Task.Run(delegate
            {
                return Read<RankingsFeed>(new Uri(releaseSource, "server/rankings.json"));
            });
            await Task.WhenAll(localStatus, publicStatus, rankingsFeed);
            if (IsDisposed) return;

            // localOnline is left unchanged while a login relay exists, since the probes target
            // the same local ports the relays were created with.
            if (loginRelay == null) localOnline = localStatus.Result.All(open => open);
            publicOnline = publicStatus.Result != null && publicStatus.Result.login && publicStatus.Result.world;
            RankingsFeed feed = rankingsFeed.Result;
            // A missing feed clears the count, and a negative count is clamped to zero.
            onlinePlayers = feed == null ? (int?)null : Math.Max(0, feed.online);
            rankings.BeginUpdate();
            rankings.Items.Clear();
            if (feed != null && feed.players != null)
            {
                int place = 0;
                // The first 20 entries are taken before empty ones are skipped, so the list can
                // show fewer than 20 rows; place counts only rows actually added, so numbering has
                // no gaps.
                foreach (RankedPlayer player in feed.players.Take(20))
                {
                    if (player == null || String.IsNullOrEmpty(player.name)) continue;
                    rankings.Items.Add(new ListViewItem(new[]
                    {
                        (++place).ToString(), player.name, player.level.ToString(),
                        player.pvp.ToString(), player.pk.ToString()
                    }));
                }
            }
            rankings.EndUpdate();
            if (rankingNote != null)
                rankingNote.Text = feed == null ? "Rankings are temporarily unavailable."
                    : rankings.Items.Count == 0 ? "No PvP rankings yet." : "PvP leaderboard · top 20 characters";
        }
        finally
        {
            checkingStatus = false;
            if (!IsDisposed) PaintServer();
        }
    }

    /// <summary>
    /// Shows the status of the route in use. "Checking" appears only while a check runs and that
    /// route is not already known online, so an online badge does not flicker on each poll.
    /// </summary>
    private void PaintServer()
    {
        bool online = UsesLocal ? localOnline : publicOnline;
        status.Text = checkingStatus && !online ? "Checking server…" : online ? "Server online" : "Server offline";
        status.Online = online;
        status.AccessibleDescription = (UsesLocal ? "Local" : "Public") + " connection"
            + (onlinePlayers.HasValue ? " · " + onlinePlayers.Value + " players online" : "");
        statusDetails.SetToolTip(status, status.AccessibleDescription);
        status.Invalidate();
    }

    /// <summary>
    /// Asks for confirmation only when a user closes the window while the game runs through relays,
    /// since closing disposes them. It then stops the timers, cancels any transfer and runs the
    /// shared game cleanup.
    /// </summary>
    private void ClosingLauncher(object sender, FormClosingEventArgs args)
    {
        if (game != null && worldRelay != null && args.CloseReason == CloseReason.UserClosing)
        {
            DialogResult answer = MessageBox.Show(this, "Closing the launcher will disconnect the game. Close now?", Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) { args.Cancel = true; return; }
        }
        statusTimer.Stop();
        updateTimer.Stop();
        if (sync != null) sync.Cancel();
        gameTrayIcon.Visible = false;
        GameEnded();
    }

    /// <summary>
    /// Moves the borderless window by the cursor's offset from where the drag began; example:
    /// pressing at (500,300) with the window at (100,50) and moving to (520,310) places it at
    /// (120,60).
    /// </summary>
    private void Drag(Control handle)
    {
        handle.MouseDown += delegate(object sender, MouseEventArgs args)
        {
            if (args.Button != MouseButtons.Left || WindowState == FormWindowState.Maximized) return;
            dragMouse = Cursor.Position; dragWindow = Location; dragging = true; handle.Capture = true;
        };
        handle.MouseMove += delegate { if (dragging && handle.Capture) Location = new Point(dragWindow.X + Cursor.Position.X - dragMouse.X, dragWindow.Y + Cursor.Position.Y - dragMouse.Y); };
        handle.MouseUp += delegate { dragging = false; handle.Capture = false; };
    }

    private void Web(string path) { Open(SiteUrl + path); }
    private void Open(string target)
    {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception exception) { message.Text = exception.Message; }
    }

    /// <summary>
    /// Builds every control as a child of canvas, placed with DesignBounds. The home and install
    /// panels share one area and SetScreen toggles them. Captions and buttons are placed with
    /// Relative, which assumes their parent panel was positioned first.
    /// </summary>
    private void CreateLayout()
    {
        canvas = new LauncherBackdrop(null);
        canvas.Size = DesignSize;
        canvas.SetArtwork(homeArt);
        Controls.Add(canvas);
        Resize += delegate { FitCanvas(); };

        Panel header = PanelAt(0, 0, 1280, 51, null);
        Label title = Caption(header, "ZENVEBEX LAUNCHER", 57, 0, 241, 50, 13, Muted, true, "Arial");
        // The title label sits on top of the header, so it needs its own drag handlers to keep the
        // whole bar draggable.
        Drag(header); Drag(title);
        DesignButton(header, "−", 1155, 0, 29, 49, delegate { WindowState = FormWindowState.Minimized; }, ButtonStyle.Ghost, 17).AccessibleName = "Minimize";
        DesignButton(header, "□", 1193, 0, 29, 49, delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; }, ButtonStyle.Ghost, 17).AccessibleName = "Maximize or restore";
        DesignButton(header, "×", 1230, 0, 29, 49, delegate { Close(); }, ButtonStyle.Ghost, 19).AccessibleName = "Close";

        Panel nav = PanelAt(0, 51, 190, 669, null);
        navigation = new EmberButton[pages.Length];
        for (int i = 0; i < pages.Length; i++)
        {
            int tab = i;
            // The loop index is copied so each navigation button opens its own page.
            navigation[tab] = DesignButton(nav, pages[tab], 13, 160 + tab * 49, 164, 39, delegate { Display(tab); }, ButtonStyle.Navigation, 15);
        }
        EmberButton support = DesignButton(nav, "Support  ↗", 13, 642, 164, 38, delegate { Web("/community/#support"); }, ButtonStyle.Link, 14);
        support.TextAlign = ContentAlignment.MiddleLeft;

        home = PanelAt(190, 51, 1090, 602, null);
        Caption(home, "LINEAGE II  /  500× PVP", 269, 112, 358, 33, 14, Accent, true, "Arial");
        Caption(home, "Interlude", 223, 151, 539, 87, 69, Ink, true, "Georgia");
        homeStatus = Caption(home, "", 229, 249, 520, 32, 17, Muted);
        play = DesignButton(home, "Install Game", 227, 307, 201, 58, async delegate { await Primary(); }, ButtonStyle.Primary, 17);
        // With no folder chosen, this button asks for an existing client rather than an install
        // location.
        repair = DesignButton(home, "Check & Repair", 442, 312, 185, 48, async delegate { if (settings.folder == null && !SelectFolder(true)) return; ShowInstall(); await UpdateClient(false); }, ButtonStyle.Secondary, 17);
        Caption(home, "Latest news", 221, 485, 323, 44, 25, Ink, true, "Arial");
        EmberButton allNews = DesignButton(home, "All news  ↗", 1075, 488, 164, 33, delegate { Display(1); }, ButtonStyle.Link, 15);
        allNews.TextAlign = ContentAlignment.MiddleRight;
        for (int i = 0; i < homeNews.Length; i++)
        {
            int article = i;
            homeNews[i] = DesignButton(home, "", i == 0 ? 221 : 742, 541, 495, 88, delegate { Web(news[article].article); }, ButtonStyle.News, 18);
        }
        // Fills the two cards from the built-in articles until a feed is downloaded.
        RefreshNewsCards();

        install = PanelAt(190, 51, 1090, 602, null);
        Caption(install, "Install ZenveBex", 251, 125, 550, 56, 41, Ink, true, "Georgia");
        Caption(install, "Interlude C6 for Windows  ·  17 GB of free space", 253, 194, 551, 30, 16, Muted);
        Caption(install, "Installation folder", 253, 247, 384, 28, 14, Muted, true, "Arial");
        installPath = Caption(install, "", 269, 281, 364, 49, 16, Ink, false, "Arial");
        browseFolder = DesignButton(install, "Change Folder", 662, 281, 152, 49, async delegate { if (!SelectFolder()) return; await UpdateClient(false); }, ButtonStyle.Secondary, 17);
        installOperation = Caption(install, "Ready to install", 253, 383, 446, 34, 22, Ink, true, "Arial");
        installPercent = Caption(install, "0%", 725, 385, 90, 31, 22, Accent, true, "Arial");
        installPercent.TextAlign = ContentAlignment.MiddleRight;
        installMeter = new VineProgress { Bounds = Relative(install, new Rectangle(277, 419, 526, 25)),
            AccessibleName = "Client transfer progress" };
        install.Controls.Add(installMeter);
        installBytes = Caption(install, "", 253, 453, 560, 44, 14, Muted);
        installBytes.TextAlign = ContentAlignment.TopLeft; installBytes.AutoEllipsis = false;
        setupAction = DesignButton(install, "Install Game", 253, 517, 132, 45, async delegate
        {
            // While a transfer runs, this button pauses it and disables itself until
            // UpdateClient's finally calls RenderButtons.
            if (sync != null) { setupAction.Enabled = false; sync.Cancel(); return; }
            await Primary();
        }, ButtonStyle.Secondary, 14);
        installHint = Caption(install, "You can resume this download later.", 402, 518, 406, 44, 14, Muted, false, "Arial");

        // A colour makes PanelAt create a plain panel, so the detail pages sit on a solid
        // background instead of the artwork.
        detail = PanelAt(221, 95, 1024, 535, Coal);
        Panel footer = PanelAt(190, 653, 1090, 67);
        status = new StatusBadge { Bounds = Relative(footer, DesignBounds(216, 670, 134, 35)), Text = "Checking server…" };
        footer.Controls.Add(status);
        message = Caption(footer, "Ready to install", 374, 661, 332, 25, 13, Muted);
        footPercent = Caption(footer, "0%", 714, 661, 52, 25, 13, Accent, true, "Arial");
        footPercent.TextAlign = ContentAlignment.MiddleRight;
        meter = new VineProgress { Bounds = Relative(footer, new Rectangle(390, 653, 368, 22)),
            AccessibleName = "Client update progress" };
        footer.Controls.Add(meter);
        viewProgress = DesignButton(footer, "View Progress", 789, 666, 123, 37, delegate { ShowInstall(); }, ButtonStyle.Secondary, 13);
        version = Caption(footer, "Client not installed", 1002, 668, 245, 40, 14, Muted);
        version.TextAlign = ContentAlignment.MiddleRight;
        // Shares its position with the version label; RenderButtons shows exactly one of the two
        // depending on the screen.
        installFooter = Caption(footer, "Full client  ·  5.1 GiB", 1002, 668, 245, 40, 14, Muted);
        installFooter.TextAlign = ContentAlignment.MiddleRight;
    }

    /// <summary>
    /// Page 0 makes the Home navigation button the highlighted one while the install screen is
    /// shown.
    /// </summary>
    private void ShowInstall() { page = 0; SetScreen(true); }

    /// <summary>
    /// Chooses the artwork and which of the install, home and detail panels is visible, highlights
    /// the current navigation button and moves the footer message to fit the screen.
    /// </summary>
    private void SetScreen(bool installation)
    {
        showingInstall = installation;
        canvas.SetArtwork(installation ? installArt : homeArt);
        install.Visible = installation;
        home.Visible = !installation && page == 0;
        detail.Visible = !installation && page != 0;
        foreach (EmberButton item in navigation) { item.Selected = page == Array.IndexOf(navigation, item); item.Invalidate(); }
        if (showingInstall) message.Bounds = Relative(message.Parent, DesignBounds(371, 668, 420, 40));
        else message.Bounds = Relative(message.Parent, DesignBounds(374, 661, 332, 25));
        RenderButtons();
    }

    /// <summary>
    /// Derives every button label, enabled state and footer visibility from folder, sync, game,
    /// ready, resumable and showingInstall; it must be called after any of these change.
    /// </summary>
    private void RenderButtons()
    {
        bool installed = !String.IsNullOrWhiteSpace(settings.folder);
        // A preview of the install screen is shown as busy so the mock render shows the Pause
        // state.
        bool busy = sync != null || previewing && showingInstall;
        // Labels are picked in priority order: a running game beats an update, which beats a
        // verified client, which beats a chosen folder.
        play.Text = game != null ? "Playing" : busy ? "Updating…" : ready ? "▶  Play" : installed ? "Install / Resume" : "Install Game";
        play.Enabled = !busy && game == null;
        repair.Text = installed ? "Check & Repair" : "Find Existing Client";
        repair.Enabled = play.Enabled;
        homeStatus.Text = ready ? "Latest client installed" : busy ? "Preparing the client" : installed ? "Client requires a check" : "The Windows client is ready to install";
        browseFolder.Text = installed ? "Change Folder" : "Choose Folder";
        browseFolder.Enabled = !busy && game == null;
        installPath.Text = installed ? settings.folder : "Choose an installation folder";
        setupAction.Text = busy ? "Pause" : ready ? "Play" : resumable ? "Resume" : "Install Game";
        // Disabled while the game runs, and after Pause was pressed until the transfer actually
        // ends.
        setupAction.Enabled = game == null && (sync == null || !sync.IsCancellationRequested);
        installHint.Text = ready ? "" : "You can resume this download later.";
        meter.Visible = !showingInstall;
        footPercent.Visible = !showingInstall;
        viewProgress.Visible = !showingInstall && (busy || resumable);
        version.Visible = !showingInstall;
        installFooter.Visible = showingInstall;
    }

    private void SetProgress(double fraction, bool animate)
    {
        progressFraction = fraction;
        meter.SetProgress(fraction, animate);
        installMeter.SetProgress(fraction, animate);
        // Percent truncates, so 0.999 shows 99%; only a complete fraction shows 100%.
        int percent = fraction >= 1 ? 100 : (int)(fraction * 100);
        footPercent.Text = installPercent.Text = percent + "%";
    }

    /// <summary>
    /// Scales the tree by the ratio between the new and the previous scale, then centres the canvas
    /// and clips the window to a rounded rectangle. Example: going from scale 1.0 to 0.8 scales by
    /// 0.8, and going back scales by 1.25.
    /// </summary>
    private void FitCanvas()
    {
        // A minimised or zero-sized client area would give a zero scale, and later scaling would
        // divide by it.
        if (WindowState == FormWindowState.Minimized || ClientSize.Width == 0 || ClientSize.Height == 0) return;
        float target = Math.Min((float)ClientSize.Width / DesignSize.Width, (float)ClientSize.Height / DesignSize.Height);
        if (Math.Abs(target - layoutScale) > 0.001f)
        {
            ScaleControls(canvas, target / layoutScale);
            layoutScale = target;
            SizeRankings();
        }
        canvas.Size = new Size(Pixels(DesignSize.Width), Pixels(DesignSize.Height));
        canvas.Location = new Point((ClientSize.Width - canvas.Width) / 2, (ClientSize.Height - canvas.Height) / 2);
        // The clipping shape is inset by fractions of a 1920×1080 layout, so it keeps the same
        // proportions on the canvas at any scale.
        RectangleF window = new RectangleF(canvas.Left + canvas.Width * 38f / 1920f,
            canvas.Top + canvas.Height * 29f / 1080f,
            canvas.Width * 1844f / 1920f, canvas.Height * 1022f / 1080f);
        using (GraphicsPath path = VineProgress.Rounded(window, canvas.Width * 27f / 1920f)) Region = new Region(path);
        canvas.Invalidate(true);
    }

    /// <summary>
    /// Example: at scale 0.8 a design value of 127 becomes 101.6, rounded to 102.
    /// </summary>
    private int Pixels(int size) { return (int)Math.Round(size * layoutScale); }
    /// <summary>
    /// Control.Scale changes bounds of the control and all its children; fonts are scaled
    /// separately by ScaleFonts.
    /// </summary>
    private static void ScaleControls(Control root, float ratio)
    {
        root.Scale(new SizeF(ratio, ratio));
        ScaleFonts(root, ratio);
    }

    private static void ScaleFonts(Control control, float ratio)
    {
        // Only text-bearing control types get new fonts; panels are walked but keep their font,
        // and EmberButton is included as a Button.
        if (control is Label || control is Button || control is ComboBox || control is CheckBox || control is StatusBadge)
        {
            Font font = control.Font;
            control.Font = new Font(font.FontFamily, font.Size * ratio, font.Style, font.Unit);
        }
        foreach (Control child in control.Controls) ScaleFonts(child, ratio);
    }

    /// <summary>
    /// Maps the 1280×620 design area into a 1196×558 area offset by (42,36), then applies
    /// layoutScale. Example at scale 1: x 190 becomes 42 + round(177.5) = 220, and y 51 becomes 36
    /// + round(45.9) = 82.
    /// </summary>
    private Rectangle DesignBounds(int x, int y, int width, int height)
    {
        return new Rectangle(Pixels(42 + (int)Math.Round(x * 1196 / 1280.0)),
            Pixels(36 + (int)Math.Round(y * 558 / 620.0)),
            Pixels((int)Math.Round(width * 1196 / 1280.0)),
            Pixels((int)Math.Round(height * 558 / 620.0)));
    }
    /// <summary>
    /// Turns canvas coordinates into coordinates local to parent by subtracting the parent's
    /// position, so the parent must already be placed on the canvas.
    /// </summary>
    private static Rectangle Relative(Control parent, Rectangle rectangle) { rectangle.Offset(-parent.Left, -parent.Top); return rectangle; }
    /// <summary>
    /// Panels without a colour become LauncherBackdrop panels that draw the canvas artwork behind
    /// their children; every panel is added directly to the canvas.
    /// </summary>
    private Panel PanelAt(int x, int y, int width, int height, Color? background = null)
    {
        Panel panel = background.HasValue
            ? new Panel { BackColor = background.Value }
            : new LauncherBackdrop(canvas);
        panel.Bounds = DesignBounds(x, y, width, height);
        canvas.Controls.Add(panel);
        return panel;
    }
    private Label Caption(Control parent, string text, int x, int y, int width, int height, float size, Color color, bool bold = false, string face = "Arial")
    {
        // Design font sizes are reduced by the same 0.924 factor as buttons; for example, 13
        // becomes about 12.0 pixels.
        Label label = Label(parent, text, 0, 0, width, height, size * 0.924f, color, bold, face);
        label.Bounds = Relative(parent, DesignBounds(x, y, width, height));
        return label;
    }
    /// <summary>
    /// Fonts use pixel units, so sizes follow the design directly rather than the display's
    /// points-to-pixels setting.
    /// </summary>
    private static Label Label(Control parent, string text, int x, int y, int width, int height, float size, Color color, bool bold = false, string face = "Arial")
    {
        Label label = new Label { Text = text, Bounds = new Rectangle(x,y,width,height), Font = new Font(face, size, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel), ForeColor = color, BackColor = Color.Transparent, UseCompatibleTextRendering = true, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
        parent.Controls.Add(label); return label;
    }
    private EmberButton DesignButton(Control parent, string text, int x, int y, int width, int height,
        EventHandler click, ButtonStyle style, float fontSize)
    {
        EmberButton button = new EmberButton(style, fontSize * 0.924f) { Text = text,
            Bounds = Relative(parent, DesignBounds(x, y, width, height)) };
        button.Click += click;
        parent.Controls.Add(button);
        return button;
    }
    /// <summary>
    /// Uses raw coordinates because detail-page content is scaled as a group at the end of Display.
    /// </summary>
    private static Button Button(Control parent, string text, int x, int y, int width, int height, EventHandler click)
    {
        EmberButton button = new EmberButton(ButtonStyle.Secondary, 14) { Text = text, Bounds = new Rectangle(x,y,width,height) };
        button.Click += click; parent.Controls.Add(button); return button;
    }

    /// <summary>
    /// The image is copied into a new Bitmap because an image from Image.FromStream needs its
    /// stream for its lifetime, and this stream is disposed on return.
    /// </summary>
    private static Image LoadArt(string name)
    {
        using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        using (Image original = Image.FromStream(stream))
            return new Bitmap(original);
    }

    /// <summary>
    /// Renders the window off-screen with fixed sample state and saves it as a PNG. Setting
    /// previewing first keeps the Shown handler from starting timers or network work. The capture
    /// is clipped to the window Region so the area outside the rounded corners stays transparent.
    /// </summary>
    internal void SavePreview(string file, bool installation)
    {
        previewing = true; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual; Location = new Point(-20000, -20000);
        settings.folder = @"D:\Games\ZenveBex"; settings.route = "Public"; publicOnline = true; ready = !installation; PaintServer();
        SetScreen(installation);
        if (installation)
        {
            installOperation.Text = "Downloading client"; installBytes.Text = "2.8 of 5.1 GiB"; message.Text = "Download in progress";
        }
        else { version.Text = "Client version  1.0.0"; message.Text = "Client up to date"; }
        SetProgress(installation ? .55 : 1, false);
        Show(); Update();
        // The plain bitmap receives DrawToBitmap; the 32-bit ARGB copy keeps transparency outside
        // the clip when saved.
        using (Bitmap bitmap = new Bitmap(Width, Height))
        using (Bitmap clipped = new Bitmap(Width, Height, PixelFormat.Format32bppArgb))
        {
            DrawToBitmap(bitmap, new Rectangle(0,0,Width,Height));
            using (Graphics graphics = Graphics.FromImage(clipped))
            {
                graphics.SetClip(Region, CombineMode.Intersect);
                graphics.DrawImageUnscaled(bitmap, 0, 0);
            }
            clipped.Save(file, ImageFormat.Png);
        }
    }

    /// <summary>
    /// thumbs is disposed as it stands now, since RefreshNews swaps arrays and disposes the old
    /// ones itself; rankings is disposed explicitly because it is outside the control tree whenever
    /// another tab is shown.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            statusTimer.Dispose(); updateTimer.Dispose(); gameTrayIcon.Dispose();
            statusDetails.Dispose();
            rankings.Dispose(); homeArt.Dispose(); installArt.Dispose();
            foreach (Image image in thumbs) image.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Makes a control look transparent: over a LauncherBackdrop parent it paints the artwork at
    /// the control's location, otherwise it fills its BackColor.
    /// </summary>
    private static void PaintControlBackdrop(Control control, Graphics graphics)
    {
        LauncherBackdrop backdrop = control.Parent as LauncherBackdrop;
        if (backdrop != null)
        {
            backdrop.PaintArtwork(graphics, control.Location);
            return;
        }
        using (SolidBrush brush = new SolidBrush(control.BackColor))
            graphics.FillRectangle(brush, control.ClientRectangle);
    }

    /// <summary>
    /// Draws one line of text, ending with an ellipsis if it overflows; empty bounds draw nothing
    /// and null text draws as empty.
    /// </summary>
    private static void DrawText(Graphics graphics, string text, Font font, Rectangle bounds,
        Color color, TextFormatFlags align)
    {
        if (bounds.Width <= 0 || bounds.Height <= 0) return;
        TextRenderer.DrawText(graphics, text ?? "", font, bounds, color,
            align | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter
            | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis
            | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
    }

    private enum ButtonStyle { Primary, Secondary, Navigation, Link, Ghost, News }

    /// <summary>
    /// Property names are the keys read from the status and rankings JSON.
    /// </summary>
    private sealed class ServerStatus { public bool login { get; set; } public bool world { get; set; } }
    private sealed class RankedPlayer { public string name { get; set; } public int level { get; set; }
        public int pvp { get; set; } public int pk { get; set; } }
    private sealed class RankingsFeed { public int online { get; set; } public RankedPlayer[] players { get; set; } }

    /// <summary>
    /// Owner-drawn button whose look depends on style, hover and Selected. Opaque painting means
    /// OnPaint must cover the whole client area, which PaintControlBackdrop does first. News cards
    /// also draw Image as a thumbnail plus Badge and Subtitle text.
    /// </summary>
    private sealed class EmberButton : Button
    {
        private readonly ButtonStyle style; private bool hovered;
        internal bool Selected { get; set; }
        internal string Subtitle { get; set; }
        internal string Badge { get; set; }

        internal EmberButton(ButtonStyle style, float size)
        {
            this.style = style;
            FlatStyle = FlatStyle.Flat; SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            UseVisualStyleBackColor = false; UseMnemonic = false; BackColor = Coal; Cursor = Cursors.Hand;
            // Ghost, link and navigation buttons use a regular font; the other styles are bold.
            Font = new Font("Arial", size, style == ButtonStyle.Ghost || style == ButtonStyle.Link || style == ButtonStyle.Navigation ? FontStyle.Regular : FontStyle.Bold, GraphicsUnit.Pixel);
        }
        protected override void OnMouseEnter(EventArgs args) { hovered = true; Invalidate(); base.OnMouseEnter(args); }
        protected override void OnMouseLeave(EventArgs args) { hovered = false; Invalidate(); base.OnMouseLeave(args); }
        protected override void OnPaint(PaintEventArgs args)
        {
            Graphics graphics = args.Graphics;
            if (Width < 2 || Height < 2) return;
            PaintControlBackdrop(this, graphics);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // Half-pixel offsets keep the one-pixel antialiased border inside the control.
            RectangleF bounds = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Color fill = Color.Transparent, border = Color.Transparent, text = Ink;
            switch (style)
            {
                case ButtonStyle.Primary: fill = Enabled ? (hovered ? Color.FromArgb(255, 119, 96) : Accent) : Color.FromArgb(95, 57, 54); text = Enabled ? Color.FromArgb(23, 12, 11) : Muted; break;
                case ButtonStyle.Secondary: fill = hovered && Enabled ? Color.FromArgb(41, 42, 50) : CardColor; border = Border; text = Enabled ? Ink : Dim; break;
                case ButtonStyle.Navigation: fill = Selected ? HomeHighlight : hovered ? CardColor : Color.Transparent; text = Selected || hovered ? Ink : Muted; break;
                case ButtonStyle.Link: case ButtonStyle.Ghost: text = hovered ? Ink : style == ButtonStyle.Ghost ? Dim : Muted; break;
                case ButtonStyle.News: if (hovered) border = Color.FromArgb(120, 88, 77); break;
            }
            // The rounded path is built only when there is a fill or a border to draw.
            if (fill.A != 0 || border.A != 0)
                using (GraphicsPath path = VineProgress.Rounded(bounds, 7))
                {
                    if (fill.A != 0) using (SolidBrush fillBrush = new SolidBrush(fill)) graphics.FillPath(fillBrush, path);
                    if (border.A != 0) using (Pen pen = new Pen(border)) graphics.DrawPath(pen, path);
                }
            // Accent rail on the selected navigation item; example: at height 39 it spans about y
            // 8.2 to 30.8.
            if (style == ButtonStyle.Navigation && Selected)
                using (GraphicsPath rail = VineProgress.Rounded(new RectangleF(0, Height * .21f, 2.8f, Height * .58f), 1))
                using (SolidBrush railBrush = new SolidBrush(Accent)) graphics.FillPath(railBrush, rail);
            if (style == ButtonStyle.News)
            {
                // Thumbnail box on the left quarter; example: a 495×88 card gives a box of 123×72
                // at (12,8).
                Rectangle art = new Rectangle(Width / 40, Height / 11, Width / 4, Height * 9 / 11);
                using (SolidBrush artBrush = new SolidBrush(Color.FromArgb(14, 16, 20))) graphics.FillRectangle(artBrush, art);
                if (Image != null)
                {
                    // The image is scaled to fit inside the box without cropping and centred, with
                    // at least one pixel in each dimension.
                    float ratio = Math.Min((float)art.Width / Image.Width, (float)art.Height / Image.Height);
                    int width = Math.Max(1, (int)(Image.Width * ratio)), height = Math.Max(1, (int)(Image.Height * ratio));
                    Rectangle drawn = new Rectangle(art.X + (art.Width - width) / 2, art.Y + (art.Height - height) / 2, width, height);
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(Image, drawn);
                }
                if (!String.IsNullOrEmpty(Badge))
                {
                    using (Font badgeFont = new Font("Arial", Font.Size * .54f, FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        int badgeWidth = Math.Min(art.Width, TextRenderer.MeasureText(Badge, badgeFont).Width + 7);
                        // The badge sits at the bottom-right of the thumbnail box, as tall as a
                        // fifth of the card and at least 12 pixels, and no wider than the box.
                        Rectangle badge = new Rectangle(art.Right - badgeWidth, art.Bottom - Math.Max(12, Height / 5), badgeWidth, Math.Max(12, Height / 5));
                        using (SolidBrush back = new SolidBrush(Color.FromArgb(24, 23, 27))) graphics.FillRectangle(back, badge);
                        DrawText(graphics, Badge, badgeFont, badge, Color.FromArgb(255, 210, 156), TextFormatFlags.HorizontalCenter);
                    }
                }
                // Text starts at the same proportion of the width as 145 pixels on a 495-pixel
                // card, leaving room for the thumbnail.
                int textLeft = (int)Math.Round(Width * 145.0f / 495.0f);
                Rectangle title = new Rectangle(textLeft, Height / 8, Width - textLeft - Width / 8, Height / 3);
                DrawText(graphics, Text, Font, title, Ink, TextFormatFlags.Default);
                using (Font subtitleFont = new Font("Arial", Font.Size * .78f, FontStyle.Regular, GraphicsUnit.Pixel))
                    DrawText(graphics, Subtitle, subtitleFont, new Rectangle(title.X, (int)(Height * .52), title.Width, Height / 3), Muted, TextFormatFlags.Default);
                DrawText(graphics, "↗", Font, new Rectangle(Width * 9 / 10, Height / 7, Width / 16, Height / 3), Dim, TextFormatFlags.HorizontalCenter);
            }
            else
            {
                Rectangle textBounds = ClientRectangle;
                TextFormatFlags align = TextFormatFlags.HorizontalCenter;
                // Left-aligned text gets padding of 14 pixels for navigation and link styles and
                // 10 otherwise; the width is reduced so the text ends 5 pixels short of the right
                // edge.
                if (style == ButtonStyle.Navigation || TextAlign == ContentAlignment.MiddleLeft)
                {
                    textBounds.X += style == ButtonStyle.Navigation || style == ButtonStyle.Link ? 14 : 10;
                    textBounds.Width -= textBounds.X + 5;
                    align = TextFormatFlags.Default;
                }
                else if (TextAlign == ContentAlignment.MiddleRight)
                    align = TextFormatFlags.Right;
                // A plain button with an image draws it at the left and moves the text to its
                // right.
                if (Image != null)
                {
                    graphics.DrawImage(Image, new Rectangle(7, (Height - Image.Height) / 2, Image.Width, Image.Height));
                    textBounds.X = Image.Width + 12; textBounds.Width = Math.Max(0, Width - textBounds.X - 6);
                    align = TextFormatFlags.Default;
                }
                // A null font from the using expression is allowed; only a selected navigation
                // item creates, and disposes, a bold copy.
                using (Font font = style == ButtonStyle.Navigation && Selected ? new Font(Font, FontStyle.Bold) : null)
                    DrawText(graphics, Text, font ?? Font, textBounds, text, align);
            }
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(graphics, Rectangle.Inflate(ClientRectangle, -4, -4), text, fill);
        }
    }

    /// <summary>
    /// Footer badge showing the server state: a green dot, fill and text colour when Online, muted
    /// colours otherwise.
    /// </summary>
    private sealed class StatusBadge : Control
    {
        internal bool Online { get; set; }
        internal StatusBadge()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Coal; Font = new Font("Arial", 12f, FontStyle.Bold, GraphicsUnit.Pixel);
            AccessibleRole = AccessibleRole.StaticText;
        }
        protected override void OnPaint(PaintEventArgs args)
        {
            if (Width < 2 || Height < 2) return;
            Graphics graphics = args.Graphics;
            PaintControlBackdrop(this, graphics);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Color foreground = Online ? Color.FromArgb(120, 222, 167) : Muted;
            using (GraphicsPath path = VineProgress.Rounded(new RectangleF(.5f, .5f, Width - 1, Height - 1), 7))
            using (SolidBrush fill = new SolidBrush(Online ? Color.FromArgb(25, 49, 39) : CardColor))
            using (Pen border = new Pen(Online ? Color.FromArgb(42, 74, 58) : Border))
            using (SolidBrush dot = new SolidBrush(foreground))
            { graphics.FillPath(fill, path); graphics.DrawPath(border, path); graphics.FillEllipse(dot, 11, (Height - 7) / 2, 7, 7); }
            DrawText(graphics, Text, Font, new Rectangle(24, 0, Width - 29, Height), foreground, TextFormatFlags.Default);
        }
    }

    /// <summary>
    /// Only schema 1 is accepted by DownloadNews.
    /// </summary>
    private sealed class NewsFeed { public int schema { get; set; } public LauncherArticle[] items { get; set; } }
    /// <summary>
    /// Bundles what the worker task produces, so the UI thread can swap articles, images and feed
    /// bytes in one step.
    /// </summary>
    private sealed class DownloadedNews
    {
        internal byte[] Json;
        internal LauncherArticle[] Articles;
        internal Image[] Images;
    }

    /// <summary>
    /// Downloads and validates the feed on a worker task with a 20-second timeout, then swaps the
    /// articles and images on the UI thread. A null result means the feed was unchanged or
    /// rejected, and the current articles stay. Any failure is swallowed, so the cards keep their
    /// last good content.
    /// </summary>
    private async Task RefreshNews()
    {
        if (refreshingNews) return;
        refreshingNews = true;
        try
        {
            DownloadedNews downloaded = null;
            byte[] previous = lastNewsFeed;
            using (CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                downloaded = await Task.Run(() => DownloadNews(previous, timeout.Token));
            if (downloaded == null) return;
            // Images downloaded after the window closed are disposed here because no card will
            // ever own them.
            if (IsDisposed) { foreach (Image image in downloaded.Images) image.Dispose(); return; }

            Image[] old = thumbs;
            news = downloaded.Articles;
            thumbs = downloaded.Images;
            lastNewsFeed = downloaded.Json;
            RefreshNewsCards();
            // An open News page holds cards built from the old arrays, so it is rebuilt.
            if (page == 1) Display(1);
            // Old images are disposed only after every card points at the new ones.
            foreach (Image image in old) image.Dispose();
        }
        catch (Exception) { }
        finally { refreshingNews = false; }
    }

    /// <summary>
    /// Accepts an article only if it has a short title and description, a badge in the form "Update
    /// v1.2" or none, an article path that is a news page or the downloads start anchor, and a PNG
    /// or JPEG path under /images without "..". One invalid article rejects the whole feed.
    /// </summary>
    private static bool ValidArticle(LauncherArticle story)
    {
        if (story == null || String.IsNullOrWhiteSpace(story.title) || story.title.Length > 65
            || String.IsNullOrWhiteSpace(story.description) || story.description.Length > 150) return false;
        if (story.badge != null && !(Regex.IsMatch(story.badge, @"\AUpdate v[0-9]+\.[0-9]+(?:\.[0-9]+)?\z") && story.badge.Length <= 23))
            return false;
        if (story.article == null
            || !Regex.IsMatch(story.article, @"\A/news/[a-z0-9-]+\.html\z") && story.article != "/downloads/#start")
            return false;
        return story.image != null
            && Regex.IsMatch(story.image, @"\A/images/(?:[a-z0-9-]+/)*[a-z0-9.-]+\.(?:png|jpe?g)\z")
            && !story.image.Contains("..");
    }

    private static DownloadedNews DownloadNews(byte[] previous, CancellationToken token)
    {
        // The feed is capped at 24 KiB; identical bytes to the last accepted feed return null
        // before any parsing.
        byte[] payload = ReleaseFeed.Read(new Uri(SiteUrl + "/news/launcher.json"), 24 * 1024, token);
        if (previous != null && payload.SequenceEqual(previous)) return null;
        NewsFeed feed = ReleaseFeed.Json().Deserialize<NewsFeed>(Encoding.UTF8.GetString(payload));
        // The feed must have schema 1 and one to three items, all valid.
        if (feed == null || feed.schema != 1 || feed.items == null || feed.items.Length < 1 || feed.items.Length > 3
            || feed.items.Any(story => !ValidArticle(story))) return null;
        Image[] downloaded = new Image[feed.items.Length];
        try
        {
            for (int i = 0; i < downloaded.Length; i++)
            {
                // Each image is capped at 3 MiB and decoded with image-data validation on.
                byte[] picture = ReleaseFeed.Read(new Uri(SiteUrl + feed.items[i].image), 3 * 1024 * 1024, token);
                using (MemoryStream memory = new MemoryStream(picture))
                using (Image source = Image.FromStream(memory, false, true))
                {
                    if (source.Width < 1 || source.Height < 1 || source.Width > 4096 || source.Height > 4096)
                        throw new InvalidDataException("Invalid news image dimensions.");
                    // Scaled to fit 400×260; example: 1200×800 gives ratios 0.333 and 0.325, so
                    // 0.325 and a 390×260 thumbnail.
                    float ratio = Math.Min(400f / source.Width, 260f / source.Height);
                    downloaded[i] = new Bitmap(source, Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)));
                }
            }
            return new DownloadedNews { Json = payload, Articles = feed.items, Images = downloaded };
        }
        catch
        {
            // Thumbnails decoded before a failure are released, and the exception is rethrown to
            // RefreshNews, which ignores it.
            foreach (Image image in downloaded) if (image != null) image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Home cards beyond the article count are hidden; a one-article feed hides the second card.
    /// </summary>
    private void RefreshNewsCards()
    {
        for (int i = 0; i < homeNews.Length; i++)
        {
            homeNews[i].Visible = i < news.Length;
            if (i < news.Length) SetNewsCard(homeNews[i], i);
        }
    }

    /// <summary>
    /// Relies on thumbs being index-aligned with news; the image is shared with the card, not
    /// copied, and is disposed by RefreshNews or Dispose.
    /// </summary>
    private void SetNewsCard(EmberButton card, int index)
    {
        LauncherArticle story = news[index];
        card.Text = story.title; card.Subtitle = story.description; card.Badge = story.badge;
        card.Image = thumbs[index];
        card.AccessibleDescription = (story.badge == null ? "" : story.badge + ". ") + story.description;
        card.Invalidate();
    }

}
