/*
 * A dark-themed window that installs, updates, verifies and starts the game from one main button.
 * Once the form is shown, Check asks the server for a newer launcher and may replace it and close.
 * It then fetches the latest game release, and a failure there switches to offline mode. Relabel
 * rebuilds every text in the chosen language from settings, latest and the updater's saved
 * version, then calls UpdateButtons and PlaceControls, so it is re-run after each change of state.
 * The busy flag and the cts token are shared by RunUpdate, the Cancel button and the closing
 * handler.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace PMHLauncher;

public class MainForm : Form
{
    private static readonly Color Bg = Color.FromArgb(14, 16, 13), Panel2 = Color.FromArgb(24, 27, 22), Line = Color.FromArgb(52, 58, 44);
    private static readonly Color Lime = Color.FromArgb(200, 218, 110), Amber = Color.FromArgb(232, 160, 48), Text1 = Color.FromArgb(226, 228, 218), Text2 = Color.FromArgb(150, 156, 140);

    /// <summary>
    /// A saved language choice wins; without one, Turkish is used only when the OS UI culture's
    /// two-letter code is "tr", and English otherwise.
    /// </summary>
    private bool Tr => (settings.Lang ?? (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "tr" ? "tr" : "en")) == "tr";
    /// <summary>
    /// The pick is made on each call, so shown text only changes language when the code that set it
    /// runs again, which is why the language button calls Relabel.
    /// </summary>
    private string T(string en, string tr) => Tr ? tr : en;

    private readonly Settings settings = Settings.Load();
    /// <summary>
    /// Created in Check and replaced in ChangeFolder, so it stays null until the form is first
    /// shown; readers use null-conditional access for that window.
    /// </summary>
    private Updater? updater;
    /// <summary>
    /// Null until the release info arrives; while null, installing and updating are unavailable,
    /// and the checking message shows unless offline is set.
    /// </summary>
    private LatestInfo? latest;
    private CancellationTokenSource? cts;
    private bool busy, offline;

    // -- controls --
    private readonly Label title = new(), subtitle = new(), status = new(), detail = new(), pathLabel = new(), versionLabel = new();
    /// <summary>
    /// These starting positions and sizes are overwritten by PlaceControls on every resize.
    /// </summary>
    private readonly RichTextBox notes = new() { ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Panel2, ForeColor = Text1, Font = new("Segoe UI", 10f), Location = new(40, 124), Size = new(820, 230), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
    private readonly FlatBar bar = new() { Location = new(40, 466), Size = new(570, 10), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom, Back = Line, Fore = Lime };
    private readonly Button mainBtn = new(), verifyBtn = new(), cancelBtn = new(), langBtn = new(), changeBtn = new(), folderBtn = new();

    public MainForm()
    {
        // Fills in the default folder only when none was saved; it is not saved here.
        settings.InstallDir ??= Settings.DefaultInstallDir();
        Text = "Project Modern Hour";
        Icon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        ClientSize = new(900, 560); MinimumSize = new(760, 500);
        BackColor = Bg; ForeColor = Text1; Font = new("Segoe UI", 10f);
        StartPosition = FormStartPosition.CenterScreen;
        DoubleBuffered = true;

        title.Text = "PROJECT MODERN HOUR";
        title.Font = new("Bahnschrift SemiBold Condensed", 30f, FontStyle.Bold);
        title.ForeColor = Text1; title.AutoSize = true; title.Location = new(36, 28);

        subtitle.Font = new("Bahnschrift Condensed", 12f);
        subtitle.ForeColor = Lime; subtitle.AutoSize = true; subtitle.Location = new(40, 82);

        versionLabel.Font = new("Consolas", 9f); versionLabel.ForeColor = Text2; versionLabel.AutoSize = true;
        versionLabel.Anchor = AnchorStyles.Top | AnchorStyles.Right;

        notes.DetectUrls = true;
        notes.LinkClicked += (_, e) => Open(e.LinkText);

        pathLabel.ForeColor = Text2; pathLabel.AutoEllipsis = true;
        pathLabel.Location = new(40, 372); pathLabel.Size = new(600, 22);
        pathLabel.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;

        Style(changeBtn, false); changeBtn.Size = new(100, 28); changeBtn.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        Style(folderBtn, false); folderBtn.Size = new(110, 28); folderBtn.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        changeBtn.Click += (_, _) => ChangeFolder();
        folderBtn.Click += (_, _) => { if (Directory.Exists(settings.InstallDir)) Open(settings.InstallDir); };

        status.Font = new("Bahnschrift SemiBold Condensed", 14f);
        status.ForeColor = Text1; status.AutoSize = true; status.Location = new(40, 410);
        status.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        detail.ForeColor = Text2; detail.AutoSize = true; detail.Location = new(42, 438);
        detail.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;

        Style(mainBtn, true); mainBtn.Size = new(230, 64); mainBtn.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
        mainBtn.Font = new("Bahnschrift SemiBold Condensed", 18f, FontStyle.Bold);
        mainBtn.Click += async (_, _) => await MainAction();

        Style(verifyBtn, false); verifyBtn.Size = new(140, 28); verifyBtn.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        verifyBtn.Click += async (_, _) => await RunUpdate(verify: true);
        Style(cancelBtn, false); cancelBtn.Size = new(100, 28); cancelBtn.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
        cancelBtn.Click += (_, _) => cts?.Cancel();

        Style(langBtn, false); langBtn.Size = new(48, 26); langBtn.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Flips between the two languages and saves the choice, so the next start uses it even
        // when the OS culture differs.
        langBtn.Click += (_, _) => { settings.Lang = Tr ? "en" : "tr"; settings.Save(); Relabel(); };

        // UseMnemonic is off so an ampersand, as in the subtitle or a folder path, shows as itself
        // instead of becoming an access-key underline.
        foreach (var l in new Label[] { title, subtitle, versionLabel, status, detail, pathLabel })
        { l.BackColor = Color.Transparent; l.UseMnemonic = false; }

        Controls.AddRange(new Control[] { title, subtitle, versionLabel, notes, pathLabel, changeBtn, folderBtn,
            status, detail, bar, mainBtn, verifyBtn, cancelBtn, langBtn });
        Resize += (_, _) => PlaceControls();
        // The network check starts only after the window is visible, so slow requests do not delay
        // its first appearance.
        Shown += async (_, _) => await Check();
        // While busy, closing asks first; answering No keeps the form open, while answering Yes,
        // or closing when idle, cancels the running token.
        FormClosing += (_, e) =>
        {
            if (busy && MessageBox.Show(this, T("A download is running. Stop it and quit? It resumes next time.",
                "İndirme sürüyor. Durdurup çıkılsın mı? Sonra kaldığı yerden devam eder."), Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) e.Cancel = true;
            else cts?.Cancel();
        };
        PlaceControls();
        Relabel();
    }

    /// <summary>
    /// Positions everything from the right and bottom edges with a 40 px margin; at 900×560 the
    /// notes box is 820×230 and the main button's top-left is at (630, 448).
    /// </summary>
    private void PlaceControls()
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        langBtn.Location = new(w - 40 - langBtn.Width, 30);
        // Uses PreferredWidth so the label's right edge stays 40 px in whatever its text length,
        // which is why Relabel lays out again after setting it.
        versionLabel.Location = new(w - 40 - versionLabel.PreferredWidth, 64);
        notes.Size = new(w - 80, h - 124 - 206);
        pathLabel.Location = new(40, h - 186); pathLabel.Width = w - 80 - 230;
        folderBtn.Location = new(w - 40 - folderBtn.Width, h - 190);
        changeBtn.Location = new(folderBtn.Left - 10 - changeBtn.Width, h - 190);
        status.Location = new(40, h - 148);
        detail.Location = new(42, h - 120);
        // Leaves 250 px on the right for the main button column; at 900 wide the bar is 570 px.
        bar.Location = new(40, h - 92); bar.Width = w - 80 - 250;
        mainBtn.Location = new(w - 40 - mainBtn.Width, h - 112);
        verifyBtn.Location = new(40, h - 66);
        cancelBtn.Location = new(verifyBtn.Right + 10, h - 66);
    }

    /// <summary>
    /// Primary buttons are lime-filled with dark text; the rest use the panel colour with a
    /// line-coloured border.
    /// </summary>
    private static void Style(Button b, bool primary)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.FlatAppearance.BorderSize = 1;
        b.FlatAppearance.BorderColor = primary ? Lime : Line;
        b.BackColor = primary ? Lime : Panel2;
        b.ForeColor = primary ? Bg : Text1;
        b.FlatAppearance.MouseOverBackColor = primary ? Color.FromArgb(220, 236, 140) : Color.FromArgb(36, 40, 32);
        b.Cursor = Cursors.Hand;
    }

    private void Relabel()
    {
        subtitle.Text = T("A remaster of Command & Conquer Generals: Zero Hour in Unreal Engine 5 - free, needs your own Zero Hour",
                          "Command & Conquer Generals: Zero Hour'un Unreal Engine 5 remaster'ı - ücretsiz, kendi Zero Hour kurulumun gerekir");
        langBtn.Text = Tr ? "EN" : "TR";
        changeBtn.Text = T("Change", "Değiştir"); folderBtn.Text = T("Open folder", "Klasörü aç");
        verifyBtn.Text = T("Verify / repair", "Doğrula / onar"); cancelBtn.Text = T("Cancel", "İptal");
        pathLabel.Text = T("Install folder: ", "Kurulum klasörü: ") + settings.InstallDir;

        // The game version is appended only when the updater has a saved installed version.
        versionLabel.Text = "launcher " + Program.Version + (updater?.State.Version is { } gv ? "  ·  game " + gv : "");

        // Release notes use the chosen language, falling back to the other language and then to
        // empty; without release info an offline or checking message is shown.
        notes.Text = latest is not null
            ? (Tr ? latest.NotesTr ?? latest.NotesEn : latest.NotesEn ?? latest.NotesTr) ?? ""
            : offline ? T("The update server cannot be reached. You can still play the installed version.", "Güncelleme sunucusuna ulaşılamıyor. Kurulu sürümü yine de oynayabilirsin.")
            : T("Checking for updates...", "Güncellemeler denetleniyor...");

        UpdateButtons();
        PlaceControls();
    }

    /// <summary>
    /// Needs both a saved version and the executable on disk, so a deleted executable reads as not
    /// installed.
    /// </summary>
    private bool Installed => updater?.State.Version is not null && File.Exists(ExePath);
    /// <summary>
    /// The release's relative path has forward slashes turned into backslashes; before release info
    /// arrives, a built-in default file name is used.
    /// </summary>
    private string ExePath => Path.Combine(settings.InstallDir, (latest?.Exe ?? "ZH2026.exe").Replace('/', '\\'));
    private bool NeedsUpdate
    {
        get
        {
            if (latest is null) return false;
            // Any non-zero comparison counts, so a server version lower than the installed one
            // also asks for an update.
            return updater?.State.Version is null || Program.CompareVersions(latest.Version, updater.State.Version) != 0;
        }
    }

    private void UpdateButtons()
    {
        cancelBtn.Visible = busy;
        verifyBtn.Enabled = !busy && latest is not null && Installed;
        changeBtn.Enabled = !busy;
        // When installed, the main button still works offline (it plays); otherwise it needs
        // release info.
        mainBtn.Enabled = !busy && (latest is not null || Installed);
        mainBtn.Text = busy ? T("WORKING...", "ÇALIŞIYOR...") : !Installed ? T("INSTALL", "KUR")
            : NeedsUpdate ? T("UPDATE", "GÜNCELLE") : T("PLAY", "OYNA");
        // During a run the progress callback owns the status labels, so they are left alone.
        if (busy) return;
        if (latest is null && !offline) { SetStatus(T("Checking...", "Denetleniyor..."), ""); return; }
        if (!Installed) { SetStatus(T("Not installed", "Kurulu değil"),
                latest is not null ? T($"Version {latest.Version} · about {Gb(latest.Size)} download", $"Sürüm {latest.Version} · yaklaşık {Gb(latest.Size)} indirme") : ""); return; }
        // The null-forgiving operators hold here: getting past the Installed check means the
        // version is saved, and NeedsUpdate is true only when latest is set.
        if (NeedsUpdate) { SetStatus(T("Update available", "Güncelleme var"), updater!.State.Version + " → " + latest!.Version); return; }
        SetStatus(T("Ready to play", "Oynamaya hazır"), T("Version " + updater!.State.Version, "Sürüm " + updater.State.Version));
    }

    private void SetStatus(string s, string d) { status.Text = s; detail.Text = d; }
    /// <summary>
    /// Below 1 GiB shows whole MB, otherwise GB with one decimal; 524288000 bytes gives "500 MB",
    /// 3221225472 gives "3.0 GB".
    /// </summary>
    private static string Gb(long b) => b < 1L << 30 ? $"{b / 1048576.0:0} MB" : $"{b / (double)(1L << 30):0.0} GB";

    // -------------------------------------------------------------- behaviour

    private async Task Check()
    {
        // The updater is created before any network call, so install state shows even when
        // offline.
        updater = new Updater(settings.InstallDir);

        // the launcher updates itself first
        try
        {
            using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            var li = await Remote.GetJson<LauncherInfo>("launcher/latest.json", ct.Token);
            if (Program.CompareVersions(li.Version, Program.Version) > 0)
            {
                SetStatus(T("Updating the launcher...", "Launcher güncelleniyor..."), li.Version);
                // A true result closes this window; false or any exception falls through to the
                // game check.
                if (await Program.SelfUpdate(li, ct.Token)) { Close(); return; }
            }
        }
        catch { /* offline is fine, the game still plays */ }

        try
        {
            using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(25));
            // Success clears offline and failure sets it; Relabel then redraws in either case.
            latest = await Remote.GetLatest(ct.Token);
            offline = false;
        }
        catch { offline = true; }
        Relabel();
    }

    private void ChangeFolder()
    {
        using var d = new FolderBrowserDialog { Description = T("Where should the game be installed?", "Oyun nereye kurulsun?"),
            SelectedPath = settings.InstallDir };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        string p = d.SelectedPath;

        // if they pick an existing game folder, keep it; if it's empty, keep it; otherwise make a subfolder
        if (!File.Exists(Path.Combine(p, ".pmh", "state.json")) &&
            !p.EndsWith("Project Modern Hour", StringComparison.OrdinalIgnoreCase) &&
            Directory.EnumerateFileSystemEntries(p).Any())
            p = Path.Combine(p, "Project Modern Hour");

        settings.InstallDir = p;
        settings.Save();
        // A fresh updater for the new folder makes Installed and the version reflect what is
        // there.
        updater = new Updater(p);
        Relabel();
    }

    private async Task MainAction()
    {
        // Plays only when installed and current; otherwise runs an install or update without a
        // full verify.
        if (Installed && !NeedsUpdate) { await Play(); return; }
        await RunUpdate(false);
    }

    private async Task RunUpdate(bool verify)
    {
        if (latest is null) return;

        // space check
        try
        {
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(settings.InstallDir))!);
            // Only fresh installs are checked, needing the release size plus 2 GiB; a 40 GiB
            // release needs 42 GiB free, though the message names only the release size.
            long need = Installed ? 0 : latest.Size + (2L << 30);
            if (!Installed && drive.AvailableFreeSpace < need)
            {
                MessageBox.Show(this, T($"Not enough space on {drive.Name}: {Gb(latest.Size)} needed, {Gb(drive.AvailableFreeSpace)} free. Choose another folder.",
                    $"{drive.Name} sürücüsünde yer yetmiyor: {Gb(latest.Size)} gerekli, {Gb(drive.AvailableFreeSpace)} boş. Başka bir klasör seç."),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        catch { }

        // busy and a new token are set before Relabel so the button reads working and Cancel
        // appears; this token is what Cancel and closing cancel.
        busy = true; cts = new CancellationTokenSource();
        Relabel();

        // Progress captures the UI thread's context when created here, so this handler runs on the
        // UI thread and can touch controls directly.
        var progress = new Progress<Progress>(p =>
        {
            // A zero total leaves the bar empty instead of dividing by zero.
            bar.Value = p.Total > 0 ? (float)p.Done / p.Total : 0;
            switch (p.Phase)
            {
                case "manifest": SetStatus(T("Reading the file list...", "Dosya listesi okunuyor..."), ""); break;
                case "verify": SetStatus(T("Checking files...", "Dosyalar denetleniyor..."), Gb(p.Done) + " / " + Gb(p.Total)); break;
                case "prepare": SetStatus(T("Preparing the update...", "Güncelleme hazırlanıyor..."), Gb(p.Done) + " / " + Gb(p.Total)); break;
                // This phase reports a count of items, not bytes, so the numbers are shown raw.
                case "apply": SetStatus(T("Applying the update...", "Güncelleme uygulanıyor..."), $"{p.Done} / {p.Total}"); break;
                case "download":
                    // The estimate is remaining bytes over rate; 1 GiB left at 10 MiB/s gives
                    // 102.4 s, shown as 0:01:42. A rate of 1 byte/s or less shows no estimate.
                    var eta = p.BytesPerSecond > 1 ? TimeSpan.FromSeconds((p.Total - p.Done) / p.BytesPerSecond) : TimeSpan.Zero;
                    SetStatus(T("Downloading...", "İndiriliyor..."),
                        $"{Gb(p.Done)} / {Gb(p.Total)}   ·   {p.BytesPerSecond / 1048576.0:0.0} MB/s" +
                        (eta > TimeSpan.Zero ? $"   ·   {T("left", "kalan")} {(int)eta.TotalHours}:{eta.Minutes:00}:{eta.Seconds:00}" : ""));
                    break;
                case "prereq": SetStatus(T("Installing runtime components...", "Çalışma bileşenleri kuruluyor..."), ""); break;
            }
        });

        try
        {
            // updater is non-null here because Check creates it before latest can be set.
            await updater!.Run(latest, verify, progress, cts.Token);
            // busy is cleared before Relabel so buttons return to idle; the status line is then
            // replaced with the ready message.
            busy = false;
            Relabel();
            SetStatus(T("Ready to play", "Oynamaya hazır"), T("Version " + updater.State.Version, "Sürüm " + updater.State.Version));
        }
        catch (OperationCanceledException)
        {
            busy = false; Relabel();
            SetStatus(T("Stopped", "Durduruldu"), T("Press the button again to continue where it stopped.", "Kaldığı yerden devam etmek için düğmeye yeniden bas."));
        }
        catch (Exception ex)
        {
            busy = false; Relabel();
            SetStatus(T("Something went wrong", "Bir sorun çıktı"), ex.Message);
        }
        // Runs after success, cancel or failure alike, so the bar is always emptied when a run
        // ends.
        bar.Value = 0;
    }

    private async Task Play()
    {
        string args = latest?.Args ?? "";
        // Without a licence, each key URL is tried in turn with a 12 s limit; the first JSON reply
        // that has a "key" property adds the key argument, and failures move on to the next URL.
        if (!Settings.HasLicence)
        {
            foreach (var url in Remote.FreeKeyUrls)
            {
                try
                {
                    using var ct = new CancellationTokenSource(TimeSpan.FromSeconds(12));
                    using var r = await Remote.Http.PostAsync(url, new StringContent(""), ct.Token);
                    if (!r.IsSuccessStatusCode) continue;
                    using var j = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct.Token));
                    if (j.RootElement.TryGetProperty("key", out var k)) { args = "-zhlicensekey=" + k.GetString() + " " + args; break; }
                }
                catch { }
            }
        }
        try
        {
            // Starts the executable directly with its own folder as working directory, and the
            // launcher minimises only when the start succeeds.
            Process.Start(new ProcessStartInfo(ExePath, args.Trim())
            { WorkingDirectory = Path.GetDirectoryName(ExePath), UseShellExecute = false });
            WindowState = FormWindowState.Minimized;
        }
        catch (Exception ex) { SetStatus(T("Could not start the game", "Oyun başlatılamadı"), ex.Message); }
    }

    private static void Open(string target)
    {
        // Opens a link or folder through the shell; any failure is ignored.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        // Paints a 120 px gradient header band, then an accent line at y 112: lime from x 40 to
        // 160, then the line colour to 40 px from the right edge.
        using var bg = new LinearGradientBrush(new Rectangle(0, 0, ClientSize.Width, 120), Color.FromArgb(30, 36, 24), Bg, 90f);
        g.FillRectangle(bg, 0, 0, ClientSize.Width, 120);
        using Pen a = new Pen(Lime, 2), b = new Pen(Line, 1);
        g.DrawLine(a, 40, 112, 160, 112);
        g.DrawLine(b, 160, 112, ClientSize.Width - 40, 112);
    }
}
