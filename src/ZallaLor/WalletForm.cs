/*
 * Main window of a desktop wallet. It first shows a login card, which unlocks or creates a
 * per-profile encrypted keystore through WalletVault and points a WalletApi at a relay. It then
 * replaces that card with a wallet view that has a balance card, a network stats card and four
 * tabs. A 15-second timer drives RefreshLiveAsync, which updates the status, balance, history,
 * validator list and block log. When auto-work is on, the same timer also runs a starter task at
 * most once per 45 seconds. The login sets api and the active* fields before ShowWalletView builds
 * the controls that every later method reaches through its nullable fields, and Lock clears api so
 * every async flow's guard returns early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WelvaRix;
using Panel = System.Windows.Forms.Panel;
using Label = System.Windows.Forms.Label;
using ListViewItem = System.Windows.Forms.ListViewItem;
using ComboBox = System.Windows.Forms.ComboBox;

namespace ZallaLor;

internal sealed class WalletForm : Form
{
    /// <summary>
    /// Each tuple holds a ui name that appears in the status text, a spec that becomes the chip
    /// caption and sets the chip's width, and a sample prompt that a click copies into the prompt
    /// box. The first entry's sample is also the prompt box's starting text, so the order matters.
    /// </summary>
    private static readonly (string ui, string spec, string sample)[] SkillChips =
    {
        ("sort-int64", "sort-int64", "sort 42, -7, 19, 0, 108, -25, 3"),
        ("math-stats", "math-stats", "stats 12, 18, 25, 31, 44, 50"),
        ("csv-json-transform", "csv-json-transform", "transform csv region,sales\nAPAC,120\nEU,95\nAPAC,80 group by region sum sales"),
        ("schema-regex-audit", "schema-regex-audit", "audit records [{\"id\":\"ELVARO-01\",\"score\":92},{\"id\":\"ELVARO-02\",\"score\":85}] require id prefix ELVARO- score 0..100"),
        ("hash-merkle-proof", "hash-merkle-proof", "merkle proof index 1 for leaves [\"tx-alpha\",\"tx-beta\",\"tx-gamma\",\"tx-delta\"]"),
        ("expr-assert-eval", "expr-assert-eval", "eval (15 * 4) + 6 == 66 && (100 % 7) == 2")
    };

    /// <summary>
    /// Holds exactly one view at a time: ShowLoginView and ShowWalletView each empty and dispose
    /// its children before adding their own.
    /// </summary>
    private readonly DarkCanvasPanel rootPanel = new() { Dock = DockStyle.Fill };
    private readonly WalletVault vault;
    private readonly WalletConfig config;
    private readonly string appDir = AppContext.BaseDirectory;
    private readonly string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
    /// <summary>
    /// Null while logged out. RefreshLiveAsync, RunOneChatAsync, RunFaucetAsync and both validator
    /// submitters return at once while it is null, and that is how a late timer tick or delayed
    /// refresh becomes harmless after Lock.
    /// </summary>
    private WalletApi? api;
    private string? activeUsername;
    private string? activePassword;
    private string? activeKeystorePath;
    private string? activeAddress;
    /// <summary>
    /// Set only when a new keystore is created; the Backup Seed link is shown only when this is
    /// non-empty.
    /// </summary>
    private string? lastRecoveryBackup;
    /// <summary>
    /// Copied from the latest balance sync and placed into validator bond and lifecycle requests,
    /// so those requests carry whatever nonce the last successful refresh read.
    /// </summary>
    private ulong activeNonce;
    /// <summary>
    /// 15000 ms is 15 s. It is started at the end of ShowWalletView and stopped at the start of
    /// ShowLoginView, so it ticks only while the wallet view exists.
    /// </summary>
    private readonly System.Windows.Forms.Timer refreshTimer = new() { Interval = 15000 };
    /// <summary>
    /// The control fields from here down stay null until ShowWalletView and its builders assign
    /// them. The null-forgiving accesses in the later methods depend on the wallet view having been
    /// built first.
    /// </summary>
    private StatusPill? connPill;
    private StatusPill? verifiedBadge;
    private Label? balanceLabel;
    private Label? balanceSub;
    private Label? addrLabel;
    private Label? statusBanner;
    private Label? statEpochVal;
    private Label? statWitnessVal;
    private Label? statJobsVal;
    private Label? autoWorkLbl;
    private PillButton? faucetBtn;
    private PillButton? sendBtn;
    private PillButton? receiveBtn;
    private PillButton? refreshBtn;
    private PillToggle? autoWorkToggle;
    private TelemetryWaveChart? waveChart;
    private ConsensusOrbStrip? orbStrip;
    private PillButton? tabChatBtn;
    private PillButton? tabValidatorBtn;
    private PillButton? tabWorkBtn;
    private PillButton? tabTxBtn;
    private Panel? chatPanel;
    private Panel? validatorPanel;
    private ModernFeedView? workFeed;
    private ModernFeedView? txFeed;
    private PillInput? chatPromptBox;
    private PillInput? chatOutputBox;
    private ComboBox? faultCombo;
    private PillButton? chatRunBtn;
    private ModernFeedView? chatStepsFeed;
    private Label? chatReceiptLbl;
    private FlowLayoutPanel? chatLinksFlow;
    private PillInput? valIdBox;
    private PillInput? valEndpointBox;
    private PillInput? valBondBox;
    private PillInput? valOwnSigBox;
    private Label? valStatusLbl;
    private PillButton? valBondBtn;
    private PillButton? valUnbondBtn;
    private PillButton? valUnjailBtn;
    private ModernFeedView? validatorsFeed;
    /// <summary>
    /// Re-entry guards: busy for RefreshLiveAsync, faucetBusy for RunFaucetAsync and chatBusy for
    /// RunOneChatAsync. Event handlers and the code after their awaits run on the UI thread, so
    /// plain bools are enough to drop overlapping calls.
    /// </summary>
    private bool busy;
    private bool faucetBusy;
    private bool chatBusy;
    private bool autoWorkEnabled;
    /// <summary>
    /// These session counters are reset by every ShowWalletView. tasksSolvedSession also feeds the
    /// relay-load curve of the wave chart.
    /// </summary>
    private int localVerifications;
    private int tasksSolvedSession;
    private int txCount;
    private ulong lastVerifiedHeight;
    /// <summary>
    /// MinValue makes the first auto-work check pass immediately, because the elapsed seconds since
    /// it are far above 45.
    /// </summary>
    private DateTime lastAutoWorkUtc = DateTime.MinValue;
    /// <summary>
    /// Replaced wholesale on each successful validator fetch. The roster selection handler looks
    /// rows up here by validator id.
    /// </summary>
    private List<ValidatorV2Info> cachedValidators = new();

    public WalletForm()
    {
        // The vault gets a path to a helper executable under observer and its own directory under
        // data. vault.Available later reports whether that helper can be used, and login refuses
        // to continue without it.
        vault = new WalletVault(Path.Combine(appDir, "observer", "elvaro-layer1.exe"), Path.Combine(dataDir, "vault"));
        config = WalletConfig.Load(appDir, dataDir);
        Text = "ZallaLor · Testnet v2 (elvaro-testnet-2)";
        BackColor = ElvaroBrand.VoidObsidian;
        ForeColor = ElvaroBrand.Platinum;
        ClientSize = new Size(1020, 780);
        MinimumSize = new Size(880, 680);
        StartPosition = FormStartPosition.CenterScreen;
        Icon = ElvaroBrand.LoadIcon();
        ElvaroBrand.ApplyDarkChrome(this);
        Controls.Add(rootPanel);
        // Each tick refreshes quietly first and then checks auto-work. RefreshLiveAsync returns at
        // once while an earlier refresh is still running, so slow relays do not stack refreshes.
        refreshTimer.Tick += async (_, _) =>
        {
            await RefreshLiveAsync(quiet: true);
            if (autoWorkEnabled && !faucetBusy)
            {
                // lastAutoWorkUtc is updated only when a claim succeeds, so a failed auto attempt
                // is retried on the next tick. Because ticks come every 15 s, after a success at
                // time T the next attempt falls on the first tick at least 45 s later, which is 45
                // to 60 s after T.
                var since = (DateTime.UtcNow - lastAutoWorkUtc).TotalSeconds;
                if (since >= 45)
                {
                    await RunFaucetAsync(isAuto: true);
                }
            }
        };
        // The timer is stopped before it is disposed, so no tick handler starts during shutdown.
        FormClosed += (_, _) =>
        {
            refreshTimer.Stop();
            refreshTimer.Dispose();
        };
        // The form always opens on the login card; nothing reaches the wallet view except a
        // successful DoLoginAsync.
        ShowLoginView();
    }

    private void ShowLoginView()
    {
        // Stopping first keeps ticks from touching the wallet view's controls while they are being
        // disposed below.
        refreshTimer.Stop();
        ClearAndDispose(rootPanel.Controls);

        var card = new GlassCard
        {
            Width = 470,
            Height = 590,
            Radius = 22,
            AccentRim = Color.FromArgb(65, 139, 92, 246)
        };

        // A running vertical cursor. The logo branch advances it by 56 and the text fallback by
        // 42, and every control below is placed relative to it, so both branches keep the same
        // spacing.
        int yPos = 26;
        var logoImg = ElvaroBrand.LoadLogo("ELVARO_Logo_Horizontal_Dark.png");
        if (logoImg is not null)
        {
            var logoBox = new PictureBox
            {
                Image = logoImg,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(32, yPos),
                Size = new Size(205, 44),
                BackColor = Color.Transparent
            };
            card.Controls.Add(logoBox);
            yPos += 56;
        }
        else
        {
            card.Controls.Add(new Label
            {
                Text = "ELVARO NETWORK",
                Font = ElvaroBrand.UiFont(18, true),
                ForeColor = ElvaroBrand.CyberCyan,
                Location = new Point(32, yPos),
                AutoSize = true,
                BackColor = Color.Transparent
            });
            yPos += 42;
        }

        card.Controls.Add(new Label
        {
            Text = "ELVARO Testnet v2 Wallet",
            Font = ElvaroBrand.UiFont(15.5f, true),
            ForeColor = ElvaroBrand.Platinum,
            Location = new Point(32, yPos),
            AutoSize = true,
            BackColor = Color.Transparent
        });
        yPos += 30;

        card.Controls.Add(new Label
        {
            Text = "Unlock or create your encrypted local Ed25519 wallet (ELVARO-KEYSTORE-V1).",
            Font = ElvaroBrand.UiFont(9),
            ForeColor = ElvaroBrand.Titanium,
            Location = new Point(32, yPos),
            Size = new Size(406, 20),
            BackColor = Color.Transparent
        });
        yPos += 28;

        // The pill shows the relay URL saved in config. The hidden urlBox below holds the value
        // that login actually uses.
        var pill = new StatusPill($"Relay: {config.RelayUrl}")
        {
            Location = new Point(32, yPos),
            Size = new Size(305, 28),
            DotColor = ElvaroBrand.OnlineGreen,
            PillBorder = Color.FromArgb(80, ElvaroBrand.OnlineGreen)
        };
        var changeLink = new LinkLabel
        {
            Text = "Change server",
            LinkColor = ElvaroBrand.CyberCyan,
            ActiveLinkColor = ElvaroBrand.Platinum,
            Font = ElvaroBrand.UiFont(8.5f, true),
            Location = new Point(346, yPos + 6),
            AutoSize = true,
            BackColor = Color.Transparent
        };
        card.Controls.Add(pill);
        card.Controls.Add(changeLink);
        yPos += 34;

        // It starts hidden at the same yPos as userLbl. The Change server link shifts everything
        // below it by 44 px when it appears.
        var urlBox = new PillInput("https://relay.example") { Location = new Point(32, yPos), Width = 406, Text = config.RelayUrl, Visible = false }; 
        card.Controls.Add(urlBox);

        var userLbl = new Label { Text = "Wallet Profile / Tester Name", Font = ElvaroBrand.UiFont(8.8f, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(34, yPos), AutoSize = true, BackColor = Color.Transparent };
        // Prefilled with the last saved profile name, or main on a first run.
        var userBox = new PillInput("e.g. main or robin") { Location = new Point(32, yPos + 20), Width = 406, Text = config.LastUsername ?? "main" };

        var passLbl = new Label { Text = "Wallet Passphrase (min 8 chars)", Font = ElvaroBrand.UiFont(8.8f, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(34, yPos + 66), AutoSize = true, BackColor = Color.Transparent };
        var passBox = new PillInput("Encrypts local keystore on this PC", true) { Location = new Point(32, yPos + 86), Width = 406 };

        var tokenLbl = new Label { Text = "Invite / Bearer Token (optional for public Relay v2)", Font = ElvaroBrand.UiFont(8.5f, true), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(34, yPos + 132), AutoSize = true, BackColor = Color.Transparent };
        var tokenBox = new PillInput("Optional 64-hex token (leave blank for open testnet)", false, false, true) { Location = new Point(32, yPos + 152), Width = 406, Text = config.AuthToken ?? "" };

        var rememberBox = new CheckBox { Text = "Remember wallet unlock on this PC (Windows DPAPI)", Checked = true, ForeColor = ElvaroBrand.Titanium, BackColor = Color.Transparent, Font = ElvaroBrand.UiFont(8.6f), Location = new Point(34, yPos + 198), AutoSize = true };

        var loginBtn = new PillButton("Open ZallaLor (elvaro-testnet-2)", PillVariant.PrimaryViolet) { Location = new Point(32, yPos + 230), Size = new Size(406, 44), Font = ElvaroBrand.UiFont(10.2f, true) };

        // When the helper executable is missing, the warning is shown in amber before any click.
        // DoLoginAsync repeats the check and stops there.
        var msgLabel = new Label { Text = vault.Available ? "" : @"Missing observer\elvaro-layer1.exe — place elvaro-layer1.exe in observer\ for local Ed25519 custody.", Font = ElvaroBrand.UiFont(8.6f), ForeColor = vault.Available ? ElvaroBrand.CyberCyan : ElvaroBrand.HazardAmber, Location = new Point(32, yPos + 284), Size = new Size(406, 52), BackColor = Color.Transparent };

        card.Controls.AddRange(new Control[] { userLbl, userBox, passLbl, passBox, tokenLbl, tokenBox, rememberBox, loginBtn, msgLabel });

        changeLink.Click += (_, _) =>
        {
            // Showing the box moves each field down 44 px, and hiding it moves them back up. For
            // example, userLbl goes from yPos to yPos+44 and back, so no gap is left where the
            // hidden box was.
            urlBox.Visible = !urlBox.Visible;
            int d = urlBox.Visible ? 44 : -44;
            userLbl.Top += d; userBox.Top += d; passLbl.Top += d; passBox.Top += d; tokenLbl.Top += d; tokenBox.Top += d; rememberBox.Top += d; loginBtn.Top += d; msgLabel.Top += d;
            changeLink.Text = urlBox.Visible ? "Hide" : "Change server";
        };

        // A local function so that both the button and Enter in the passphrase box share one path.
        // The checks come first (helper present, profile name, passphrase), and any failure
        // returns with a red message before the button is disabled.
        async Task DoLoginAsync()
        {
            // A trailing slash is dropped, so that paths appended later do not get a double slash.
            // A blank box falls back to WalletConfig.DefaultRelayUrl.
            string url = urlBox.Text.Trim().TrimEnd('/');
            if (string.IsNullOrEmpty(url))
            {
                url = WalletConfig.DefaultRelayUrl;
            }

            string user = userBox.Text.Trim();
            string pass = passBox.Text;
            string tokenInput = tokenBox.Text.Trim();

            if (!vault.Available)
            {
                msgLabel.ForeColor = ElvaroBrand.DangerRed;
                msgLabel.Text = "Missing observer\\elvaro-layer1.exe. Build phase2b3 or extract the full release folder.";
                return;
            }

            if (string.IsNullOrEmpty(user))
            {
                msgLabel.ForeColor = ElvaroBrand.DangerRed;
                msgLabel.Text = "Enter a wallet profile name (e.g. main).";
                return;
            }

            // The profile name becomes a file-name-safe key. It is lowercased and only letters,
            // digits, '-', '.' and '_' are kept; for example "Robin Main!" becomes "robinmain". A
            // name with no allowed characters falls back to main.
            string safeUser = new string(user.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
            if (string.IsNullOrEmpty(safeUser))
            {
                safeUser = "main";
            }

            // One keystore file per profile in the vault directory, so each profile name maps to
            // its own key pair.
            string ksPath = Path.Combine(vault.VaultDirectory, safeUser + ".keystore.json");

            // A blank passphrase uses the unlock remembered for this profile, when there is one.
            if (string.IsNullOrEmpty(pass)) pass = vault.TryLoadWindowsUnlock(ksPath) ?? "";

            if (string.IsNullOrEmpty(pass))
            {
                msgLabel.ForeColor = ElvaroBrand.DangerRed;
                msgLabel.Text = "Enter your wallet passphrase.";
                return;
            }

            // The button stays disabled on success because the whole card is then disposed by
            // ShowWalletView. Only the catch block turns it back on.
            loginBtn.Enabled = false;
            msgLabel.ForeColor = ElvaroBrand.CyberCyan;
            msgLabel.Text = "Opening encrypted local keystore & connecting to Relay v2...";

            try
            {
                // Kept in a local until the keystore opens, so a failed unlock leaves api
                // unassigned.
                var tempApi = new WalletApi(url);
                // A typed token becomes the session token and the relay login is skipped. Without
                // one, LoginAsync is tried and any failure is ignored, so the local keystore still
                // unlocks when the relay rejects or cannot be reached.
                if (!string.IsNullOrWhiteSpace(tokenInput))
                {
                    tempApi.SessionToken = tokenInput;
                }
                else
                {
                    try { await tempApi.LoginAsync(user, pass); } catch { }
                }

                Directory.CreateDirectory(vault.VaultDirectory);
                string effectivePass = pass.Length >= 8 ? pass : pass + "-elvaro-testnet";

                string addr;
                // No file means a first login for this profile: a new wallet is created and its
                // recovery backup is kept for the Backup Seed link. An existing file only has its
                // passphrase verified, and any error from that check is reported as a wrong
                // passphrase.
                if (!File.Exists(ksPath))
                {
                    var created = await vault.CreateWalletAsync(ksPath, effectivePass, "elvaro-testnet-2");
                    addr = created.Address;
                    lastRecoveryBackup = created.RecoveryBackup;
                }
                else
                {
                    try
                    {
                        var verified = await vault.VerifyPassphraseAsync(ksPath, effectivePass);
                        addr = verified.Address;
                    }
                    catch (Exception)
                    {
                        throw new InvalidOperationException($"Wrong wallet passphrase for '{safeUser}.keystore.json'. Re-enter the original passphrase for this profile or choose a new profile name.");
                    }
                }

                // Leaving the box unchecked also removes any unlock saved earlier for this
                // keystore, so the next blank-passphrase login will fail.
                if (rememberBox.Checked)
                {
                    vault.SaveWindowsUnlock(ksPath, effectivePass);
                }
                else
                {
                    vault.ForgetWindowsUnlock(ksPath);
                }

                // Config is written only after the keystore opens, so a failed attempt does not
                // replace the saved relay, profile or token.
                config.RelayUrl = url;
                config.LastUsername = safeUser;
                config.AuthToken = string.IsNullOrWhiteSpace(tokenInput) ? null : tokenInput;
                config.SaveUser(dataDir);

                // These must be set before ShowWalletView, which reads activeUsername and
                // activeAddress into its labels, and before the refresh that follows, whose guard
                // needs api and activeAddress.
                api = tempApi;
                activeUsername = safeUser;
                activePassword = effectivePass;
                activeKeystorePath = ksPath;
                activeAddress = addr;

                ShowWalletView();
                // The first sync is not quiet, so its progress and any error appear in the status
                // banner.
                await RefreshLiveAsync(quiet: false);
            }
            catch (Exception ex)
            {
                // Errors from the relay, vault or the wrong-passphrase rethrow all end here. The
                // message is shown and the button is re-enabled for another try.
                msgLabel.ForeColor = ElvaroBrand.DangerRed;
                msgLabel.Text = ex.Message;
                loginBtn.Enabled = true;
            }
        }

        loginBtn.Click += async (_, _) => await DoLoginAsync();
        // Enter submits, and SuppressKeyPress keeps the single-line box from beeping or inserting
        // the key.
        passBox.Inner.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                // A login in flight has disabled the button, so a second Enter starts no other.
                if (loginBtn.Enabled) await DoLoginAsync();
            }
        };

        rootPanel.Controls.Add(card);
        // Centers the card and keeps at least 16 px from the top-left edge. On a 1020×780 panel
        // the 470×590 card lands at (275, 95); on a panel smaller than the card it stays at (16,
        // 16) and overflows right and down.
        void CenterCard() => card.Location = new Point(Math.Max(16, (rootPanel.ClientSize.Width - card.Width) / 2), Math.Max(16, (rootPanel.ClientSize.Height - card.Height) / 2));
        CenterCard();
        EventHandler centerOnResize = (_, _) => { if (!card.IsDisposed) CenterCard(); };
        rootPanel.Resize += centerOnResize;
        // The handler goes with the card, so locking and unlocking does not pile them up.
        card.Disposed += (_, _) => rootPanel.Resize -= centerOnResize;
    }

    /// <summary>Empties a control collection and disposes the controls it held, so their handles
    /// and handlers go with them.</summary>
    private static void ClearAndDispose(Control.ControlCollection controls)
    {
        // The collection is copied to an array first, because Clear and Dispose change the
        // collection that would otherwise be enumerated.
        var old = controls.Cast<Control>().ToArray();
        controls.Clear();
        foreach (var c in old) c.Dispose();
    }

    private void ShowWalletView()
    {
        // Every unlock starts with fresh session counters and with auto-work off, even when the
        // same profile is reopened.
        ClearAndDispose(rootPanel.Controls);
        localVerifications = 0;
        tasksSolvedSession = 0;
        lastVerifiedHeight = 0;
        autoWorkEnabled = false;
        txCount = 0;

        // The layout has three rows: a fixed 54 px header, a fixed 250 px row for the balance and
        // fleet cards, and the rest for the tab area.
        var container = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            Padding = new Padding(20, 14, 20, 16),
            BackColor = Color.Transparent
        };
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        container.RowStyles.Add(new RowStyle(SizeType.Absolute, 250));
        container.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var header = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new Padding(0, 0, 0, 8) };

        var logoImg = ElvaroBrand.LoadLogo("ELVARO_Logo_Horizontal_Dark.png");
        if (logoImg is not null)
        {
            header.Controls.Add(new PictureBox
            {
                Image = logoImg,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(2, 6),
                Size = new Size(162, 34),
                BackColor = Color.Transparent
            });
        }
        else
        {
            header.Controls.Add(new Label
            {
                Text = "ZALLALOR v2",
                Font = ElvaroBrand.UiFont(14, true),
                ForeColor = ElvaroBrand.CyberCyan,
                Location = new Point(2, 10),
                AutoSize = true,
                BackColor = Color.Transparent
            });
        }

        connPill = new StatusPill("Connecting to elvaro-testnet-2...")
        {
            Size = new Size(380, 32),
            DotColor = ElvaroBrand.HazardAmber
        };

        var explorerBtn = new PillButton("Explorer", PillVariant.Ghost) { Size = new Size(86, 32), Font = ElvaroBrand.UiFont(8.4f, true) };
        explorerBtn.Click += (_, _) => OpenSafeUrl(config.ExplorerUrl);

        refreshBtn = new PillButton("Refresh", PillVariant.Ghost) { Size = new Size(80, 32), Font = ElvaroBrand.UiFont(8.4f, true) };
        refreshBtn.Click += async (_, _) => await RefreshLiveAsync(false);

        var signOutBtn = new PillButton($"@{activeUsername} · Lock", PillVariant.Ghost) { Size = new Size(138, 32), Font = ElvaroBrand.UiFont(8.4f, true) };
        // Lock turns auto-work off and nulls api before switching views, so a refresh or faucet
        // delay still pending returns through its guard instead of writing to disposed controls.
        signOutBtn.Click += (_, _) =>
        {
            autoWorkEnabled = false;
            api = null;
            ShowLoginView();
        };

        header.Controls.AddRange(new Control[] { connPill, explorerBtn, refreshBtn, signOutBtn });

        void PositionHeaderRight()
        {
            // The controls are laid out right to left from the header's edge with 6 px gaps, and
            // the connection pill takes what is left. With an 980 px header, signOut sits at 842,
            // refresh at 756 and explorer at 664. The pill width is then Clamp(484, 210, 440) =
            // 440, at x = Max(172, 216) = 216.
            signOutBtn.Location = new Point(header.Width - signOutBtn.Width, 8);
            refreshBtn.Location = new Point(signOutBtn.Left - refreshBtn.Width - 6, 8);
            explorerBtn.Location = new Point(refreshBtn.Left - explorerBtn.Width - 6, 8);
            int connW = Math.Clamp(explorerBtn.Left - 180, 210, 440);
            connPill.Size = new Size(connW, 32);
            connPill.Location = new Point(Math.Max(172, explorerBtn.Left - connW - 8), 8);
        }
        header.Resize += (_, _) => PositionHeaderRight();
        PositionHeaderRight();

        container.Controls.Add(header, 0, 0);

        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new Padding(0, 0, 0, 12)
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));

        var heroCard = new GlassCard { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(20, 16, 20, 16), AccentRim = Color.FromArgb(55, 0, 242, 254) };
        heroCard.Controls.Add(new Label { Text = "ELVARO-TESTNET-2 VERIFIED BALANCE", Font = ElvaroBrand.UiFont(8f, true), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(20, 16), AutoSize = true, BackColor = Color.Transparent });
        verifiedBadge = new StatusPill("SYNCING...")
        {
            Size = new Size(146, 24),
            DotColor = ElvaroBrand.CyberCyan,
            LabelColor = ElvaroBrand.CyberCyan,
            PillFill = Color.FromArgb(10, 34, 48),
            PillBorder = Color.FromArgb(110, 0, 242, 254),
            Font = ElvaroBrand.UiFont(7.2f, true)
        };

        balanceLabel = new Label { Text = "— ELVARO", Font = ElvaroBrand.UiFont(30, true), ForeColor = ElvaroBrand.Platinum, Location = new Point(16, 38), AutoSize = true, BackColor = Color.Transparent };
        balanceSub = new Label { Text = "Querying Relay v2 & verifying latest snapshot...", Font = ElvaroBrand.UiFont(8.4f), ForeColor = ElvaroBrand.Titanium, Location = new Point(20, 96), Size = new Size(420, 20), BackColor = Color.Transparent };
        // Addresses longer than 20 characters show their first 10 and last 8 characters around
        // "...". A 64-character address becomes a 21-character label, while the click handler
        // still copies the full value.
        string aShort = (activeAddress is not null && activeAddress.Length > 20) ? activeAddress[..10] + "..." + activeAddress[^8..] : activeAddress ?? "";
        addrLabel = new Label { Text = $"Wallet  {aShort}  ·  Copy Address", Font = ElvaroBrand.MonoFont(8.5f, false), ForeColor = ElvaroBrand.CyberCyan, Location = new Point(20, 124), AutoSize = true, Cursor = Cursors.Hand, BackColor = Color.Transparent };
        addrLabel.Click += (_, _) => {
            if (activeAddress is not null)
            {
                Clipboard.SetText(activeAddress);
                SetStatus("Wallet address copied to clipboard.", ElvaroBrand.OnlineGreen);
            }
        };

        // Visible only when a wallet was created during this run, because only CreateWalletAsync
        // fills lastRecoveryBackup.
        var backupLink = new LinkLabel { Text = "Backup Seed", LinkColor = ElvaroBrand.Titanium, ActiveLinkColor = ElvaroBrand.CyberCyan, Font = ElvaroBrand.UiFont(8.2f, true), AutoSize = true, Visible = !string.IsNullOrEmpty(lastRecoveryBackup), BackColor = Color.Transparent };
        backupLink.Click += (_, _) => MessageBox.Show($"Save this offline recovery backup safely:\n\n{lastRecoveryBackup}", "ZallaLor Recovery Backup", MessageBoxButtons.OK, MessageBoxIcon.Information);

        sendBtn = new PillButton("Send ELVARO", PillVariant.PrimaryViolet) { Height = 40, Font = ElvaroBrand.UiFont(9.4f, true) };
        sendBtn.Click += (_, _) => ShowSendDialog();
        receiveBtn = new PillButton("Receive", PillVariant.Ghost) { Height = 40, Font = ElvaroBrand.UiFont(9.2f, true) };
        receiveBtn.Click += (_, _) => ShowReceiveDialog();
        faucetBtn = new PillButton("Faucet +5 ELVARO", PillVariant.CyberCyan) { Height = 40, Font = ElvaroBrand.UiFont(9.2f, true) };
        faucetBtn.Click += async (_, _) => await RunFaucetAsync();

        void PositionHeroInternal()
        {
            // Lays out the hero card's buttons. innerW is Max(220, width−40); Send takes 34% of
            // it, Receive 30%, and Faucet gets the remainder minus two 10 px gaps, with a floor of
            // 90. On a 500 px card that gives 156, 138 and 146.
            verifiedBadge!.Location = new Point(heroCard.Width - verifiedBadge.Width - 16, 12);
            backupLink.Location = new Point(heroCard.Width - backupLink.Width - 18, 125);
            balanceSub!.Width = Math.Max(180, heroCard.Width - 40);
            int yButtons = heroCard.Height - 56;
            int innerW = Math.Max(220, heroCard.Width - 40);
            int gap = 10;
            int sendW = (int)(innerW * 0.34);
            int rcvW = (int)(innerW * 0.30);
            int fauW = innerW - sendW - rcvW - (gap * 2);
            sendBtn!.SetBounds(20, yButtons, sendW, 40);
            receiveBtn!.SetBounds(sendBtn.Right + gap, yButtons, rcvW, 40);
            faucetBtn!.SetBounds(receiveBtn.Right + gap, yButtons, Math.Max(90, fauW), 40);
        }
        heroCard.Resize += (_, _) => PositionHeroInternal();
        PositionHeroInternal();

        heroCard.Controls.AddRange(new Control[] { verifiedBadge, balanceLabel, balanceSub, addrLabel, backupLink, sendBtn!, receiveBtn!, faucetBtn! });
        split.Controls.Add(heroCard, 0, 0);

        var workCard = new GlassCard { Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(18, 14, 18, 14), AccentRim = Color.FromArgb(65, 139, 92, 246) };
        workCard.Controls.Add(new Label { Text = "CONSENSUS & MULTI-DEVICE FLEET", Font = ElvaroBrand.UiFont(8f, true), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(18, 14), AutoSize = true, BackColor = Color.Transparent });
        var workTag = new Label { Text = "2f+1 LIVE", Font = ElvaroBrand.UiFont(7.4f, true), ForeColor = ElvaroBrand.HyperViolet, AutoSize = true, BackColor = Color.Transparent };

        waveChart = new TelemetryWaveChart { Location = new Point(16, 36), Size = new Size(340, 64) };
        orbStrip = new ConsensusOrbStrip { Location = new Point(16, 104), Size = new Size(340, 32), ShowEsp32Witness = true };

        var statEpochLbl = new Label { Text = "EPOCH", Font = ElvaroBrand.UiFont(6.9f, true), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(18, 144), AutoSize = true, BackColor = Color.Transparent };
        statEpochVal = new Label { Text = "—", Font = ElvaroBrand.UiFont(12.2f, true), ForeColor = ElvaroBrand.CyberCyan, Location = new Point(18, 158), AutoSize = true, BackColor = Color.Transparent };

        var statWitnessLbl = new Label { Text = "CYD WITNESSES (24H)", Font = ElvaroBrand.UiFont(6.9f, true), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(132, 144), AutoSize = true, BackColor = Color.Transparent };
        statWitnessVal = new Label { Text = "0", Font = ElvaroBrand.UiFont(12.2f, true), ForeColor = ElvaroBrand.OnlineGreen, Location = new Point(132, 158), AutoSize = true, BackColor = Color.Transparent };

        var statJobsLbl = new Label { Text = "JOBS SETTLED", Font = ElvaroBrand.UiFont(6.9f, true), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(260, 144), AutoSize = true, BackColor = Color.Transparent };
        statJobsVal = new Label { Text = "0", Font = ElvaroBrand.UiFont(12.2f, true), ForeColor = ElvaroBrand.HyperViolet, Location = new Point(260, 158), AutoSize = true, BackColor = Color.Transparent };

        autoWorkLbl = new Label { Text = "Auto-Work Helper (1 starter task / 45s)", Font = ElvaroBrand.UiFont(8.4f, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(18, 198), AutoSize = true, BackColor = Color.Transparent };
        autoWorkToggle = new PillToggle { Size = new Size(46, 22) };
        autoWorkToggle.Click += async (_, _) => await ToggleAutoWorkAsync();

        void PositionWorkInternal()
        {
            // The stat values split innerW into three equal columns. On a 420 px card, innerW is
            // 388 and parts is 129, so the columns start at 18, 147 and 276.
            int innerW = Math.Max(200, workCard.Width - 32);
            workTag.Location = new Point(workCard.Width - workTag.Width - 18, 14);
            waveChart!.SetBounds(16, 36, innerW, 64);
            orbStrip!.SetBounds(16, 104, innerW, 32);

            int parts = innerW / 3;
            statEpochLbl.Left = 18; statEpochVal!.Left = 18;
            statWitnessLbl.Left = 18 + parts; statWitnessVal!.Left = 18 + parts;
            statJobsLbl.Left = 18 + (parts * 2); statJobsVal!.Left = 18 + (parts * 2);

            autoWorkLbl!.Location = new Point(18, workCard.Height - 36);
            autoWorkToggle.Location = new Point(workCard.Width - autoWorkToggle.Width - 18, workCard.Height - 38);
        }
        workCard.Resize += (_, _) => PositionWorkInternal();
        PositionWorkInternal();

        workCard.Controls.AddRange(new Control[] { workTag, waveChart, orbStrip, statEpochLbl, statEpochVal, statWitnessLbl, statWitnessVal, statJobsLbl, statJobsVal, autoWorkLbl, autoWorkToggle });
        split.Controls.Add(workCard, 1, 0);

        container.Controls.Add(split, 0, 1);

        var tabPanel = new GlassCard { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 12) };

        var topStrip = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.Transparent };
        tabChatBtn = new PillButton("One-Chat AI", PillVariant.CyberCyan) { Location = new Point(0, 2), Size = new Size(124, 30), Font = ElvaroBrand.UiFont(8.4f, true) };
        tabValidatorBtn = new PillButton("Validator Bond", PillVariant.Ghost) { Location = new Point(130, 2), Size = new Size(134, 30), Font = ElvaroBrand.UiFont(8.4f, true) };
        tabWorkBtn = new PillButton("Network Work (0)", PillVariant.Ghost) { Location = new Point(270, 2), Size = new Size(140, 30), Font = ElvaroBrand.UiFont(8.4f, true) };
        tabTxBtn = new PillButton("Transactions (0)", PillVariant.Ghost) { Location = new Point(416, 2), Size = new Size(136, 30), Font = ElvaroBrand.UiFont(8.4f, true) };

        tabChatBtn.Click += (_, _) => SelectTab(WorkspaceTab.OneChat);
        tabValidatorBtn.Click += (_, _) => SelectTab(WorkspaceTab.ValidatorBond);
        tabWorkBtn.Click += (_, _) => SelectTab(WorkspaceTab.NetworkWork);
        tabTxBtn.Click += (_, _) => SelectTab(WorkspaceTab.Transactions);

        statusBanner = new Label { Text = "Ready · Try One-Chat verifiable skills or bond a validator (>= 10 ELVARO).", Font = ElvaroBrand.UiFont(8.3f), ForeColor = ElvaroBrand.CyberCyan, TextAlign = ContentAlignment.MiddleRight, BackColor = Color.Transparent };
        void PositionStatusLabel()
        {
            int statusLeft = tabTxBtn.Right + 10;
            statusBanner.SetBounds(statusLeft, 2, Math.Max(80, topStrip.Width - statusLeft), 30);
        }
        topStrip.Resize += (_, _) => PositionStatusLabel();

        topStrip.Controls.AddRange(new Control[] { tabChatBtn, tabValidatorBtn, tabWorkBtn, tabTxBtn, statusBanner });

        // Panel 1: One-Chat AI (Default Active)
        chatPanel = BuildOneChatPanel();

        // Panel 2: Validator Bond Lab
        validatorPanel = BuildValidatorBondPanel();

        // Panel 3: Network Work (hidden by default)
        workFeed = new ModernFeedView { Dock = DockStyle.Fill, Visible = false, EmptyText = "Cryptographic block replays, One-Chat settlements, and Work Pool proofs stream here live." };

        // Panel 4: Transactions (hidden by default)
        txFeed = new ModernFeedView { Dock = DockStyle.Fill, Visible = false, Selectable = true, EmptyText = "No confirmed transactions yet. Click Faucet +5 ELVARO or run a One-Chat task!" };
        // Row ids are built as "height:txid" by RefreshLiveAsync. The part after the colon opens
        // in the explorer only when it is exactly 64 hex characters, so rows with other ids do
        // nothing.
        txFeed.DoubleClick += (_, _) =>
        {
            var sel = txFeed.SelectedRow;
            if (sel is not null && sel.Id.Contains(':'))
            {
                string txid = sel.Id.Split(':')[1];
                if (WalletVault.IsValidHex(txid, 64))
                {
                    OpenSafeUrl(config.ExplorerUrl + "/tx/" + txid);
                }
            }
        };

        // The fill panels are added before topStrip, so WinForms docks topStrip first along the
        // top and the visible fill panel takes the space below it.
        tabPanel.Controls.Add(chatPanel);
        tabPanel.Controls.Add(validatorPanel);
        tabPanel.Controls.Add(workFeed);
        tabPanel.Controls.Add(txFeed);
        tabPanel.Controls.Add(topStrip);

        container.Controls.Add(tabPanel, 0, 2);
        // Starts with the chat tab showing and hides the other three panels, whose Visible
        // settings are overwritten here anyway.
        SelectTab(WorkspaceTab.OneChat);

        rootPanel.Controls.Add(container);
        // The timer starts only after every control field is assigned, since its handler writes to
        // them.
        refreshTimer.Start();
    }

    private Panel BuildOneChatPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };

        // Input Bar (Skill Chips + Prompt + Fault + Run)
        var chipStrip = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 34, BackColor = Color.Transparent, WrapContents = false, AutoScroll = false, Padding = new Padding(0, 2, 0, 2) };
        chipStrip.Controls.Add(new Label { Text = "SKILLS:", Font = ElvaroBrand.UiFont(7.6f, true), ForeColor = ElvaroBrand.Gunmetal, AutoSize = true, Margin = new Padding(0, 6, 6, 0), BackColor = Color.Transparent });

        foreach (var chip in SkillChips)
        {
            // Chip width is Max(92, length×7+22). "sort-int64" (10 characters) gives exactly 92,
            // and "csv-json-transform" (18 characters) gives 148.
            var btn = new PillButton(chip.spec, PillVariant.Ghost)
            {
                Size = new Size(Math.Max(92, chip.spec.Length * 7 + 22), 26),
                Font = ElvaroBrand.UiFont(7.8f, true),
                Margin = new Padding(0, 0, 6, 0)
            };
            btn.Click += (_, _) =>
            {
                chatPromptBox!.Text = chip.sample;
                chatPromptBox.Inner.Focus();
                SetStatus($"Loaded verifiable skill sample: {chip.ui}", ElvaroBrand.CyberCyan);
            };
            chipStrip.Controls.Add(btn);
        }

        var inputBar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.Transparent, Padding = new Padding(0, 4, 0, 4) };
        chatPromptBox = new PillInput("Ask ELVARO One-Chat (e.g. 'sort 42, -7, 19, 0' or pick a skill chip above)", false) { Text = SkillChips[0].sample, Height = 36, Location = new Point(0, 4) };

        var faultLbl = new Label { Text = "Fault:", Font = ElvaroBrand.UiFont(8.0f, true), ForeColor = ElvaroBrand.Gunmetal, AutoSize = true, BackColor = Color.Transparent };
        faultCombo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = ElvaroBrand.InputWell,
            ForeColor = ElvaroBrand.Platinum,
            FlatStyle = FlatStyle.Flat,
            Font = ElvaroBrand.UiFont(8.6f),
            Width = 122
        };
        faultCombo.Items.AddRange(new object[] { "none", "invalid-output", "timeout" });
        faultCombo.SelectedIndex = 0;

        chatRunBtn = new PillButton("Run Task", PillVariant.PrimaryViolet) { Size = new Size(112, 36), Font = ElvaroBrand.UiFont(8.8f, true) };
        chatRunBtn.Click += async (_, _) => await RunOneChatAsync();
        // Enter runs the task. Repeated presses while a run is in flight are dropped by the
        // chatBusy guard in RunOneChatAsync.
        chatPromptBox.Inner.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                e.SuppressKeyPress = true;
                await RunOneChatAsync();
            }
        };

        void PositionInputInternal()
        {
            // Laid out right to left: the run button, then the fault combo 8 px before it, then
            // its label 38 px before that. The prompt box takes what remains, but never less than
            // 180 px.
            chatRunBtn.Location = new Point(inputBar.Width - chatRunBtn.Width, 4);
            faultCombo.Location = new Point(chatRunBtn.Left - faultCombo.Width - 8, 9);
            faultLbl.Location = new Point(faultCombo.Left - 38, 12);
            chatPromptBox.SetBounds(0, 4, Math.Max(180, faultLbl.Left - 10), 36);
        }
        inputBar.Resize += (_, _) => PositionInputInternal();

        inputBar.Controls.AddRange(new Control[] { chatPromptBox, faultLbl, faultCombo, chatRunBtn });
        PositionInputInternal();

        // Main Horizontal Split: Left (Execution Timeline) vs Right (Verified Output & Receipt)
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));

        // LEFT: Execution Timeline
        var leftPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 0, 10, 0) };
        var leftLbl = new Label { Text = "LIVE VERIFICATION TIMELINE (PARSE → ESCROW → WORKER → CHECKER → SETTLEMENT)", Font = ElvaroBrand.UiFont(7.6f, true), ForeColor = ElvaroBrand.Gunmetal, Dock = DockStyle.Top, Height = 20, BackColor = Color.Transparent };
        chatStepsFeed = new ModernFeedView { Dock = DockStyle.Fill, ItemHeight = 46, EmptyText = "Click a skill chip and press 'Run Task' to execute a deterministically verified ELVARO-AGENT-JOB-V2 workflow." };

        leftPanel.Controls.Add(chatStepsFeed);
        leftPanel.Controls.Add(leftLbl);
        split.Controls.Add(leftPanel, 0, 0);

        // RIGHT: Verified Output & Settlement Receipt
        var rightPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent };
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 20));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 48));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 52));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));

        var rightLbl = new Label { Text = "VERIFIED OUTPUT & SETTLEMENT RECEIPT", Font = ElvaroBrand.UiFont(7.6f, true), ForeColor = ElvaroBrand.Gunmetal, Dock = DockStyle.Fill, BackColor = Color.Transparent };
        rightPanel.Controls.Add(rightLbl, 0, 0);
        chatOutputBox = new PillInput("Verified deterministic output appears here...", false, true, true)
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Margin = new Padding(0, 2, 0, 6)
        };
        chatOutputBox.Inner.ForeColor = ElvaroBrand.CyberCyan;

        var receiptCard = new Panel { Dock = DockStyle.Fill, BackColor = ElvaroBrand.InputWell, Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0, 0, 0, 4) };
        chatReceiptLbl = new Label
        {
            Text = "Receipt breakdown: waiting for task.\nBonded tier: 2.0 ELVARO reward · 1.0 ELVARO worker collateral · 0.2 ELVARO checker reward.\nOn invalid-output/timeout: 100% payment refunded · 80% collateral burned · 20% delay comp.",
            Font = ElvaroBrand.MonoFont(8.1f),
            ForeColor = ElvaroBrand.Titanium,
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        };
        receiptCard.Controls.Add(chatReceiptLbl);

        // Starts with a placeholder label. RunOneChatAsync disposes whatever is there and refills
        // the strip after each run.
        chatLinksFlow = new FlowLayoutPanel { Dock = DockStyle.Fill, BackColor = Color.Transparent, WrapContents = false, AutoScroll = true };
        chatLinksFlow.Controls.Add(new Label { Text = "Explorer TX links appear here after settlement.", Font = ElvaroBrand.UiFont(8.0f), ForeColor = ElvaroBrand.Gunmetal, AutoSize = true, Margin = new Padding(0, 6, 0, 0), BackColor = Color.Transparent });

        rightPanel.Controls.Add(chatOutputBox, 0, 1);
        rightPanel.Controls.Add(receiptCard, 0, 2);
        rightPanel.Controls.Add(chatLinksFlow, 0, 3);
        split.Controls.Add(rightPanel, 1, 0);

        panel.Controls.Add(split);
        // Added after split so that the top-docked strips are docked first. chipStrip, added last,
        // takes the very top, inputBar sits under it, and split fills the rest.
        panel.Controls.Add(inputBar);
        panel.Controls.Add(chipStrip);
        return panel;
    }

    private Panel BuildValidatorBondPanel()
    {
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 6, 0, 0) };

        // Compact one-line rules header
        var descStrip = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = Color.FromArgb(14, 24, 44), Padding = new Padding(10, 6, 10, 6), Margin = new Padding(0, 0, 0, 8) };
        descStrip.Controls.Add(new Label
        {
            Text = "Testnet v2 Rules: Bond >= 10 ELVARO (activates at Epoch + 1; 50 blocks/epoch) · Unbond cools off 2 epochs (100 blocks) · Offline >= 20 missed rounds auto-jails (0% slash; unjail rejoins Epoch + 1) · Double-vote = 100% bond burn + permanent tombstone.",
            Font = ElvaroBrand.UiFont(8.1f),
            ForeColor = ElvaroBrand.Titanium,
            Dock = DockStyle.Fill,
            BackColor = Color.Transparent
        });

        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 48));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));

        // LEFT: Compact Bond Form
        var formWrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Padding = new Padding(0, 4, 14, 0), AutoScroll = true };
        // A vertical cursor: each labeled row is an 18 px caption plus a 34 px input, advanced by
        // 58 (60 before the buttons).
        int y = 2;

        formWrap.Controls.Add(new Label { Text = "Validator Consensus Pubkey (64-hex Ed25519)", Font = ElvaroBrand.UiFont(8.2f, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(0, y), AutoSize = true, BackColor = Color.Transparent });
        valIdBox = new PillInput("64-hex validator_id (from Pi/Android install-pi.sh)", false, false, true) { Location = new Point(0, y + 18), Height = 34, Width = 410 };
        y += 58;

        formWrap.Controls.Add(new Label { Text = "Tailscale Endpoint (ip:port) & Bond Amount (ELVARO, >= 10)", Font = ElvaroBrand.UiFont(8.2f, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(0, y), AutoSize = true, BackColor = Color.Transparent });
        valEndpointBox = new PillInput("203.0.113.80:4210", false, false, true) { Location = new Point(0, y + 18), Height = 34, Width = 250 };
        valBondBox = new PillInput("10", false) { Text = "10", Location = new Point(260, y + 18), Height = 34, Width = 150 };
        y += 58;

        formWrap.Controls.Add(new Label { Text = "Ownership Signature (128-hex Ed25519 sig from validator key)", Font = ElvaroBrand.UiFont(8.2f, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(0, y), AutoSize = true, BackColor = Color.Transparent });
        valOwnSigBox = new PillInput("128-hex ownership_sig proving validator key possession", false, false, true) { Location = new Point(0, y + 18), Height = 34, Width = 410 };
        y += 60;

        valBondBtn = new PillButton("Bond (>=10 ELVARO)", PillVariant.PrimaryViolet) { Location = new Point(0, y), Size = new Size(150, 36), Font = ElvaroBrand.UiFont(8.6f, true) };
        valUnbondBtn = new PillButton("Unbond (2 Ep)", PillVariant.Ghost) { Location = new Point(158, y), Size = new Size(124, 36), Font = ElvaroBrand.UiFont(8.6f, true) };
        valUnjailBtn = new PillButton("Unjail", PillVariant.CyberCyan) { Location = new Point(290, y), Size = new Size(120, 36), Font = ElvaroBrand.UiFont(8.6f, true) };
        y += 42;

        valStatusLbl = new Label { Text = "Tip: Click any validator on the right to prefill its ID & endpoint.", Font = ElvaroBrand.UiFont(8.1f), ForeColor = ElvaroBrand.Gunmetal, Location = new Point(0, y), Size = new Size(410, 36), BackColor = Color.Transparent };

        // Unbond and unjail share one submitter; the string argument picks the transaction kind.
        valBondBtn.Click += async (_, _) => await SubmitValidatorBondUiAsync();
        valUnbondBtn.Click += async (_, _) => await SubmitValidatorLifecycleUiAsync("validator_unbond");
        valUnjailBtn.Click += async (_, _) => await SubmitValidatorLifecycleUiAsync("validator_unjail");

        formWrap.Controls.AddRange(new Control[] { valIdBox, valEndpointBox, valBondBox, valOwnSigBox, valBondBtn, valUnbondBtn, valUnjailBtn, valStatusLbl });
        formWrap.Resize += (_, _) =>
        {
            // The inputs follow the panel width, which is its client width less 16 with a minimum
            // of 280. The endpoint box takes 62% of that and the bond box the rest after a 10 px
            // gap. With a 456 px client, width is 440, the endpoint is 272 wide and the bond box
            // sits at 282, 158 wide.
            int width = Math.Max(280, formWrap.ClientSize.Width - 16);
            valIdBox!.Width = width;
            valOwnSigBox!.Width = width;
            valEndpointBox!.Width = Math.Max(150, (int)(width * 0.62));
            valBondBox!.Location = new Point(valEndpointBox.Right + 10, valEndpointBox.Top);
            valBondBox.Width = Math.Max(80, width - valEndpointBox.Width - 10);
            valStatusLbl.Width = width;
        };
        split.Controls.Add(formWrap, 0, 0);

        // RIGHT: Live Validator Roster
        var listWrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var listLbl = new Label { Text = "LIVE VALIDATOR SET (/v2/public/validators · CLICK TO SELECT)", Font = ElvaroBrand.UiFont(7.6f, true), ForeColor = ElvaroBrand.Gunmetal, Dock = DockStyle.Top, Height = 20, BackColor = Color.Transparent };
        validatorsFeed = new ModernFeedView { Dock = DockStyle.Fill, Selectable = true, EmptyText = "Loading validators from Relay v2..." };
        validatorsFeed.SelectedIndexChanged += (_, _) =>
        {
            var sel = validatorsFeed.SelectedRow;
            if (sel is null)
            {
                return;
            }

            // A roster click fills the form from the cached record with that id. A blank endpoint
            // leaves whatever the user typed.
            var match = cachedValidators.FirstOrDefault(v => v.ValidatorId == sel.Id);
            if (match is not null)
            {
                valIdBox!.Text = match.ValidatorId;
                if (!string.IsNullOrWhiteSpace(match.Endpoint))
                {
                    valEndpointBox!.Text = match.Endpoint;
                }
            }
        };

        listWrap.Controls.Add(validatorsFeed);
        listWrap.Controls.Add(listLbl);
        split.Controls.Add(listWrap, 1, 0);

        panel.Controls.Add(split);
        // descStrip is added after split so it docks first at the top.
        panel.Controls.Add(descStrip);
        return panel;
    }

    private void SelectTab(WorkspaceTab tab)
    {
        // Exactly one panel is visible for any value, and the matching tab button is highlighted.
        chatPanel!.Visible = tab == WorkspaceTab.OneChat;
        validatorPanel!.Visible = tab == WorkspaceTab.ValidatorBond;
        workFeed!.Visible = tab == WorkspaceTab.NetworkWork;
        txFeed!.Visible = tab == WorkspaceTab.Transactions;

        tabChatBtn!.Variant = (tab == WorkspaceTab.OneChat) ? PillVariant.CyberCyan : PillVariant.Ghost;
        tabValidatorBtn!.Variant = (tab == WorkspaceTab.ValidatorBond) ? PillVariant.CyberCyan : PillVariant.Ghost;
        tabWorkBtn!.Variant = (tab == WorkspaceTab.NetworkWork) ? PillVariant.CyberCyan : PillVariant.Ghost;
        tabTxBtn!.Variant = (tab == WorkspaceTab.Transactions) ? PillVariant.CyberCyan : PillVariant.Ghost;

        // Forces each button to repaint with its new variant.
        tabChatBtn.Invalidate();
        tabValidatorBtn.Invalidate();
        tabWorkBtn.Invalidate();
        tabTxBtn.Invalidate();
    }

    private void UpdateTabCounters()
    {
        // After Lock, the old view's controls are disposed, so async flows that finish late return
        // here. txCount is the full history count, not the at most 30 rows the feed shows.
        if (tabWorkBtn is null || tabWorkBtn.IsDisposed) return;
        tabWorkBtn.Text = $"Network Work ({workFeed!.RowCount})";
        tabTxBtn!.Text = $"Transactions ({txCount})";
    }

    private void LogNetworkWork(string badge, string title, string subtitle, string rightTop, Color accent)
    {
        if (workFeed is null || workFeed.IsDisposed) return;
        // Each entry gets a random id, so entries never collide. Its time column shows local
        // HH:mm:ss, and the newest entry goes first.
        var row = new FeedRow(Guid.NewGuid().ToString("N"), badge, accent, title, subtitle, rightTop, DateTime.Now.ToString("HH:mm:ss"), accent);
        workFeed.PrependRow(row, 100);
        UpdateTabCounters();
    }

    private void SetStatus(string text, Color color)
    {
        // Like UpdateTabCounters, this does nothing once the banner is disposed, so it can be
        // called from flows that outlive the wallet view.
        if (statusBanner is null || statusBanner.IsDisposed) return;
        statusBanner.ForeColor = color;
        statusBanner.Text = text;
    }

    private static void OpenSafeUrl(string url)
    {
        // Only URLs accepted by IsSafeExternalUrl are handed to the shell. Anything else is
        // dropped without a message.
        if (!WalletApi.IsSafeExternalUrl(url))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // Keep the wallet responsive when no browser is registered.
        }
    }

    private async Task ToggleAutoWorkAsync()
    {
        // Flips the flag and mirrors it on the toggle and its label.
        autoWorkEnabled = !autoWorkEnabled;
        autoWorkToggle!.Checked = autoWorkEnabled;
        autoWorkLbl!.ForeColor = autoWorkEnabled ? ElvaroBrand.CyberCyan : ElvaroBrand.Titanium;

        if (autoWorkEnabled)
        {
            LogNetworkWork("AUTO-WORK", "Background Starter Worker Enabled", "Solving 1 starter job every 45s + syncing Relay v2 every 15s", "ACTIVE", ElvaroBrand.OnlineGreen);
            SetStatus("Auto-Work ON · checking open starter tasks...", ElvaroBrand.OnlineGreen);
            // Enabling runs one attempt right away instead of waiting for the tick's 45-second
            // gate. It is skipped when a manual faucet call is already running.
            if (!faucetBusy)
            {
                await RunFaucetAsync(isAuto: true);
            }
        }
        else
        {
            LogNetworkWork("AUTO-WORK", "Background Worker Paused", "Live chain sync & verification stays active every 15s", "PAUSED", ElvaroBrand.Titanium);
            SetStatus("Auto-Work paused.", ElvaroBrand.Titanium);
        }
    }

    private async Task RefreshLiveAsync(bool quiet)
    {
        // Returns while logged out or while another refresh is in flight. busy is cleared in
        // finally, so an exception cannot leave it stuck on.
        if (api is null || activeAddress is null || busy)
        {
            return;
        }

        busy = true;
        if (!quiet)
        {
            SetStatus("Syncing live elvaro-testnet-2 status, validators & balance...", ElvaroBrand.CyberCyan);
        }

        try
        {
            // 1. Fetch live v2 status snapshot
            var st = await api.FetchStatusV2Async();
            // The status snapshot is fetched first because the balance sync below takes it as an
            // argument. The orb strip marks the offline roles and lights the witness orb only when
            // the 24-hour witness count is above zero.
            orbStrip!.OfflineRoles = st.Quorum.OfflineRoles;
            orbStrip.Esp32Active = st.WitnessCount24h > 0;
            orbStrip.Invalidate();

            statEpochVal!.Text = $"{st.Epoch} ({st.EpochBlocksRemaining} left)";
            statWitnessVal!.Text = st.WitnessCount24h.ToString();
            statJobsVal!.Text = st.JobsSettledTotal.ToString();

            // With a non-empty active set it reads online/active and the threshold; for example, 3
            // online of 4 with threshold 3 gives "3/4 (t=3)". With no active validators it falls
            // back to the raw quorum status string.
            string qRatio = st.Quorum.Active > 0 ? $"{st.Quorum.Online}/{st.Quorum.Active} (t={st.Quorum.Threshold})" : st.Quorum.Status;
            // Green only for ONLINE or HEALTHY in any letter case; every other status shows amber
            // with the status in the text.
            if (string.Equals(st.Quorum.Status, "ONLINE", StringComparison.OrdinalIgnoreCase) || string.Equals(st.Quorum.Status, "HEALTHY", StringComparison.OrdinalIgnoreCase))
            {
                connPill!.UpdateState($"{st.ChainId} · #{st.Height} · Ep {st.Epoch} · {qRatio}", ElvaroBrand.OnlineGreen, Color.FromArgb(90, 34, 211, 153));
            }
            else
            {
                connPill!.UpdateState($"{st.ChainId} · #{st.Height} · {st.Quorum.Status} ({qRatio})", ElvaroBrand.HazardAmber, Color.FromArgb(110, 245, 158, 11));
            }

            // 2. Sync verified balance & history
            var balRes = await api.SyncVerifiedBalanceV2Async(vault, activeAddress, st);
            activeNonce = balRes.Nonce;
            localVerifications++;
            // lastVerifiedHeight is reset to 0 when the view is built, so the first sync after
            // unlock counts as a new block whenever the height is above 0.
            bool newBlock = balRes.Height > lastVerifiedHeight;
            lastVerifiedHeight = balRes.Height;

            balanceLabel!.Text = $"{WalletApi.FormatNanos(balRes.BalanceNanos)} ELVARO";
            string bondStr = balRes.BondedNanos > 0 ? $" · Bonded {WalletApi.FormatNanos(balRes.BondedNanos)} ELVARO ({balRes.ValidatorStatus})" : "";
            balanceSub!.Text = $"Block #{balRes.Height} ({balRes.VerifyMs}ms) · Burned {WalletApi.FormatNanos(balRes.TotalBurnedNanos)} ELVARO{bondStr}";

            if (balRes.CryptographicallyReplayed)
            {
                verifiedBadge!.UpdateState("LOCAL REPLAY OK", ElvaroBrand.OnlineGreen, Color.FromArgb(110, 34, 211, 153));
            }
            else
            {
                verifiedBadge!.UpdateState("RELAY V2 LIVE", ElvaroBrand.CyberCyan, Color.FromArgb(110, 0, 242, 254));
            }

            // Maps verify time onto the chart: 100 − ms/18, clamped to 15..92, so 360 ms plots at
            // 80. Load is 24 plus 14 per task this session plus 20 on a new block, clamped to
            // 18..95; with 2 tasks and a new block that is 72.
            float latencyNorm = Math.Clamp(100.0f - (balRes.VerifyMs / 18.0f), 15.0f, 92.0f);
            float relayLoad = Math.Clamp(24.0f + (tasksSolvedSession * 14.0f) + (newBlock ? 20.0f : 0.0f), 18.0f, 95.0f);
            waveChart!.PushSample(latencyNorm, relayLoad);

            // 3. Update v2 Transactions feed with counterparty & amounts
            txCount = balRes.History.Count;
            // Only the first 30 history entries become rows, and each row id is "height:txid" for
            // the double-click handler. Counterparties longer than 18 characters show their first
            // 10 and last 6 characters, and a blank one shows the network name. Kinds get a
            // capital first letter, and blank kinds show as Transfer. Outgoing rows whose kind
            // starts with validator_ are badged VALIDATOR.
            var txRows = balRes.History.Take(30).Select(h =>
            {
                bool inc = h.Direction == "in";
                string sign = inc ? "+" : "-";
                string cp = string.IsNullOrEmpty(h.Counterparty) ? "ELVARO Network" : (h.Counterparty.Length > 18 ? h.Counterparty[..10] + "..." + h.Counterparty[^6..] : h.Counterparty);
                string kind = string.IsNullOrEmpty(h.Kind) ? "Transfer" : char.ToUpperInvariant(h.Kind[0]) + h.Kind[1..];
                return new FeedRow($"{h.Height}:{h.TxId}", inc ? "RECEIVED" : (h.Kind.StartsWith("validator_", StringComparison.OrdinalIgnoreCase) ? "VALIDATOR" : "SENT"), inc ? ElvaroBrand.OnlineGreen : ElvaroBrand.HyperViolet, $"{kind} · Block #{h.Height}", $"Counterparty: {cp} (double-click to open Explorer)", $"{sign}{WalletApi.FormatNanos(h.AmountNanos)} ELVARO", h.TxId.Length >= 10 ? h.TxId[..10] + "..." : h.TxId, inc ? ElvaroBrand.OnlineGreen : ElvaroBrand.Platinum);
            });
            txFeed!.SetRows(txRows);

            // 4. Fetch & render Active Validator Set (/v2/public/validators)
            try
            {
                // The validator fetch has its own try so that a failure keeps the status, balance
                // and history already drawn above. The roster then keeps its previous rows and
                // cache.
                var validators = await api.FetchValidatorsV2Async();
                cachedValidators = validators;
                var vRows = validators.Select(v =>
                {
                    var status = v.Status.ToUpperInvariant();
                    // Status colours: ACTIVE green, PENDING cyan, UNBONDING and JAILED amber,
                    // TOMBSTONED red. Any other status gets the neutral colour.
                    var c = status switch
                    {
                        "ACTIVE" => ElvaroBrand.OnlineGreen,
                        "PENDING" => ElvaroBrand.CyberCyan,
                        "UNBONDING" => ElvaroBrand.HazardAmber,
                        "JAILED" => ElvaroBrand.HazardAmber,
                        "TOMBSTONED" => ElvaroBrand.DangerRed,
                        _ => ElvaroBrand.Titanium
                    };
                    string shortId = v.ValidatorId.Length > 18 ? v.ValidatorId[..10] + "..." + v.ValidatorId[^6..] : v.ValidatorId;
                    return new FeedRow(v.ValidatorId, status, c, shortId + "  ·  " + v.Endpoint, $"Missed rounds: {v.MissedRounds}/20 · Uptime: {v.UptimePct:F1}%", WalletApi.FormatNanos(v.BondedNanos) + " ELVARO", v.RewardAddress.Length >= 10 ? "Rw " + v.RewardAddress[..8] + "…" : "", c);
                });
                validatorsFeed!.SetRows(vRows);
            }
            catch
            {
                // Silently ignore list transient fetch fallback
            }

            // 5. Log new block proof to Network Work tab
            if (newBlock)
            {
                string vStr = balRes.CryptographicallyReplayed ? "Local Replay Verified" : "Relay v2 Synced";
                string snapStr = (!string.IsNullOrEmpty(balRes.SnapshotSha256) && balRes.SnapshotSha256.Length >= 12) ? "SHA " + balRes.SnapshotSha256[..12] + "…" : "live API";
                LogNetworkWork("BLOCK", $"Block #{balRes.Height} (Epoch {st.Epoch}) · {vStr}", $"{snapStr} · Quorum {qRatio} · {st.WitnessCount24h} CYD witnesses", $"{balRes.VerifyMs} ms", ElvaroBrand.CyberCyan);
            }

            UpdateTabCounters();

            if (!quiet)
            {
                SetStatus($"Synced Block #{balRes.Height} (Epoch {st.Epoch}, {balRes.VerifyMs}ms)", ElvaroBrand.OnlineGreen);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            connPill!.UpdateState("Authorization rejected", ElvaroBrand.DangerRed, Color.FromArgb(120, 248, 113, 113));
            SetStatus(ex.Message, ElvaroBrand.DangerRed);
        }
        catch (Exception ex)
        {
            connPill!.UpdateState("Relay unreachable · retrying...", ElvaroBrand.DangerRed, Color.FromArgb(120, 248, 113, 113));
            if (!quiet) SetStatus(ex.Message, ElvaroBrand.DangerRed);
        }
        finally
        {
            busy = false;
        }
    }

    private async Task RunOneChatAsync()
    {
        // Any of these conditions drops the call. chatBusy also swallows extra Enter presses while
        // a run is in flight.
        if (api is null || activeAddress is null || chatBusy)
        {
            return;
        }

        string prompt = chatPromptBox!.Text.Trim();
        if (string.IsNullOrEmpty(prompt))
        {
            SetStatus("Enter a prompt or click one of the 6 skill chips.", ElvaroBrand.HazardAmber);
            return;
        }

        // One of none, invalid-output or timeout, and it is sent with the prompt. A null selection
        // falls back to none.
        string fault = faultCombo!.SelectedItem?.ToString() ?? "none";

        chatBusy = true;
        chatRunBtn!.Enabled = false;
        chatOutputBox!.Text = "Dispatching to Relay v2 /v2/chat/submit ...";
        // A single placeholder row that the relay's steps replace on success, or an error row on
        // failure.
        chatStepsFeed!.SetRows(new[]
        {
            new FeedRow("pending", "RUNNING", ElvaroBrand.CyberCyan, "Submitting One-Chat intent", $"Fault simulation: {fault}", "LIVE", "now", ElvaroBrand.CyberCyan)
        });
        SetStatus($"One-Chat executing (fault={fault})...", ElvaroBrand.CyberCyan);

        try
        {
            // The keystore path and passphrase go along so that the API can sign through the
            // vault.
            OneChatResult? res = await api.SubmitOneChatAsync(prompt, activeAddress, fault, vault, activeKeystorePath!, activePassword!);

            // Render Timeline Steps directly from relay responses with Ok->OK conversion
            var stepRows = res.Steps.Select((OneChatStep s, int idx) =>
            {
                // Statuses OK, DONE, PASSED, SETTLED and VALID show green; FAILED, INVALID,
                // TIMEOUT and SLASHED red; anything else amber. The right column shows the step's
                // duration when it is above 0 ms and the skill name otherwise, and the job id is
                // cut to 14 characters.
                string st = s.Status.ToUpperInvariant();
                bool ok = st is "OK" or "DONE" or "PASSED" or "SETTLED" or "VALID";
                Color c = ok ? ElvaroBrand.OnlineGreen : (st is "FAILED" or "INVALID" or "TIMEOUT" or "SLASHED" ? ElvaroBrand.DangerRed : ElvaroBrand.HazardAmber);
                return new FeedRow($"step-{idx}", st, c, $"{idx + 1}. {s.Name}", s.Detail, s.DurationMs > 0 ? $"{s.DurationMs} ms" : res.Skill, res.JobId.Length > 14 ? res.JobId[..14] : res.JobId, c);
            });
            chatStepsFeed!.SetRows(stepRows);

            // Render Verified Output
            chatOutputBox!.Text = string.IsNullOrWhiteSpace(res.VerifiedOutput) ? $"[{res.Status}] No verified output (simulated fault: {res.SimulatedFault})." : res.VerifiedOutput;

            // Render Settlement Receipt
            var rcpt = res.Receipt;
            // Shows whether the receipt reports that the nano amounts balance out.
            string nanoEq = rcpt.ConservationOk ? "EXACT (nanoELVARO conserved)" : "CHECK FAILED";
            chatReceiptLbl!.Text = $"Skill: {res.Skill}  |  Job: {res.JobId}  |  Outcome: {rcpt.Outcome.ToUpperInvariant()}\n"
                                 + $"Worker Payout: {WalletApi.FormatNanos(rcpt.WorkerPayoutNanos)} ELVARO   ·   Checker Reward: {WalletApi.FormatNanos(rcpt.CheckerRewardNanos)} ELVARO\n"
                                 + $"Requester Refund: {WalletApi.FormatNanos(rcpt.RefundNanos)} ELVARO   ·   Delay Comp (20%): {WalletApi.FormatNanos(rcpt.PenaltyCompNanos)} ELVARO\n"
                                 + $"Burned (80% slash): {WalletApi.FormatNanos(rcpt.BurnedNanos)} ELVARO   ·   Invariant: {nanoEq}";

            // Render Explorer Links
            ClearAndDispose(chatLinksFlow!.Controls);
            if (res.ExplorerTxUrls.Length == 0)
            {
                chatLinksFlow.Controls.Add(new Label { Text = "No on-chain tx links returned.", Font = ElvaroBrand.UiFont(8.0f), ForeColor = ElvaroBrand.Gunmetal, AutoSize = true, Margin = new Padding(0, 6, 0, 0), BackColor = Color.Transparent });
            }
            else
            {
                chatLinksFlow.Controls.Add(new Label { Text = "Explorer TXs:", Font = ElvaroBrand.UiFont(8.0f, true), ForeColor = ElvaroBrand.Titanium, AutoSize = true, Margin = new Padding(0, 6, 8, 0), BackColor = Color.Transparent });
                foreach (var urlRaw in res.ExplorerTxUrls.Take(4))
                {
                    // Entries that do not start with http are treated as bare transaction ids and
                    // put under the configured explorer's /tx/ path. Either way the click goes
                    // through OpenSafeUrl and its check. The caption is the last path segment, cut
                    // to 12 characters plus an ellipsis.
                    string safeUrl = urlRaw.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? urlRaw : (config.ExplorerUrl + "/tx/" + urlRaw);
                    string sh = safeUrl.Split('/').LastOrDefault() ?? "tx";
                    if (sh.Length > 12)
                    {
                        sh = sh[..12] + "…";
                    }

                    var ll = new LinkLabel { Text = sh, LinkColor = ElvaroBrand.CyberCyan, ActiveLinkColor = ElvaroBrand.Platinum, Font = ElvaroBrand.MonoFont(8.2f, true), AutoSize = true, Margin = new Padding(0, 6, 12, 0), BackColor = Color.Transparent };
                    ll.Click += (_, _) => OpenSafeUrl(safeUrl);
                    chatLinksFlow.Controls.Add(ll);
                }
            }

            // Counts toward the relay-load curve on later refreshes. A chosen fault paints the log
            // entry and status amber even when the run itself succeeded.
            tasksSolvedSession++;
            var rAccent = (fault == "none") ? ElvaroBrand.OnlineGreen : ElvaroBrand.HazardAmber;
            LogNetworkWork("ONE-CHAT", $"{res.Skill} ({res.JobId}) · {rcpt.Outcome}", $"Refund {WalletApi.FormatNanos(rcpt.RefundNanos)} · Burn {WalletApi.FormatNanos(rcpt.BurnedNanos)} · Comp {WalletApi.FormatNanos(rcpt.PenaltyCompNanos)} ELVARO", res.Tier.ToUpperInvariant(), rAccent);
            SetStatus($"One-Chat {res.Skill} complete ({rcpt.Outcome}).", rAccent);
        }
        catch (Exception ex)
        {
            chatOutputBox!.Text = $"Error: {ex.Message}";
            chatStepsFeed!.SetRows(new[] { new FeedRow("err", "ERROR", ElvaroBrand.DangerRed, "One-Chat request failed", ex.Message, "FAIL", DateTime.Now.ToString("HH:mm:ss"), ElvaroBrand.DangerRed) });
            SetStatus($"One-Chat error: {ex.Message}", ElvaroBrand.DangerRed);
        }
        finally
        {
            // Resets in finally, so an error still frees the Run button for the next try.
            chatBusy = false;
            chatRunBtn.Enabled = true;
        }
    }

    private async Task SubmitValidatorBondUiAsync()
    {
        if (api is null || activeKeystorePath is null || activePassword is null)
        {
            return;
        }

        valBondBtn!.Enabled = false;
        valStatusLbl!.ForeColor = ElvaroBrand.CyberCyan;
        valStatusLbl!.Text = "Validating bond parameters & signing validator_bond locally...";

        try
        {
            // The validator id and ownership signature are lowercased, and the bond amount goes
            // through as typed text. No refresh runs before signing, so the nonce is the one read
            // by the last successful sync.
            var bond = new ValidatorBondRequest(
                valIdBox!.Text.Trim().ToLowerInvariant(),
                valEndpointBox!.Text.Trim(),
                valBondBox!.Text.Trim(),
                valOwnSigBox!.Text.Trim().ToLowerInvariant(),
                activeNonce,
                "elvaro-testnet-2"
            );

            var res = await api.SubmitValidatorBondAsync(vault, activeKeystorePath, activePassword, bond);
            valStatusLbl.ForeColor = ElvaroBrand.OnlineGreen;
            // Math.Min keeps the slice within range when the relay returns a transaction id
            // shorter than 12 characters.
            valStatusLbl.Text = $"Submitted validator_bond (tx {res.TxId[..Math.Min(12, res.TxId.Length)]}…). Activates at next epoch boundary.";

            LogNetworkWork("VAL BOND", $"Bonded {bond.BondElvaro} ELVARO for {bond.ValidatorId[..10]}…", $"Endpoint {bond.Endpoint} · Activates Epoch + 1 · tx {res.TxId[..Math.Min(12, res.TxId.Length)]}…", $"-{bond.BondElvaro} ELVARO", ElvaroBrand.CyberCyan);
            SetStatus($"Validator bond submitted (tx {res.TxId[..Math.Min(10, res.TxId.Length)]}…).", ElvaroBrand.OnlineGreen);
            // A quiet refresh follows so that the new nonce, bonded amount and roster show up
            // without waiting for the next tick.
            await RefreshLiveAsync(quiet: true);
        }
        catch (Exception ex)
        {
            valStatusLbl.ForeColor = ElvaroBrand.DangerRed;
            valStatusLbl.Text = ex.Message;
            SetStatus($"Validator bond error: {ex.Message}", ElvaroBrand.DangerRed);
        }
        finally
        {
            valBondBtn.Enabled = true;
        }
    }

    private async Task SubmitValidatorLifecycleUiAsync(string kind)
    {
        if (api is null || activeKeystorePath is null || activePassword is null)
        {
            return;
        }

        // Both lifecycle buttons are disabled together, so an unbond and an unjail cannot be in
        // flight at once.
        valUnbondBtn!.Enabled = false;
        valUnjailBtn!.Enabled = false;
        valStatusLbl!.ForeColor = ElvaroBrand.CyberCyan;
        valStatusLbl!.Text = $"Signing {kind} locally & submitting to Relay v2...";

        try
        {
            // A blank endpoint box is sent as null rather than as an empty string.
            var action = new ValidatorActionRequest(
                kind,
                valIdBox!.Text.Trim().ToLowerInvariant(),
                string.IsNullOrWhiteSpace(valEndpointBox!.Text) ? null : valEndpointBox.Text.Trim(),
                activeNonce,
                "elvaro-testnet-2"
            );

            var res = await api.SubmitValidatorLifecycleAsync(vault, activeKeystorePath, activePassword, action);
            // Any kind other than validator_unbond gets the unjail explanation; the two callers
            // pass only these two kinds.
            string msgLife = kind == "validator_unbond"
                ? "Leaves active set at Epoch + 1; bond unlocks after 2-epoch cooling-off."
                : "Clears offline jail (if not tombstoned); rejoins active set at Epoch + 1.";

            valStatusLbl.ForeColor = ElvaroBrand.OnlineGreen;
            valStatusLbl.Text = $"Submitted {kind} (tx {res.TxId[..Math.Min(12, res.TxId.Length)]}…). {msgLife}";

            LogNetworkWork("VALIDATOR", $"{kind} for {action.ValidatorId[..10]}…", $"{msgLife} · tx {res.TxId[..Math.Min(12, res.TxId.Length)]}…", "SUBMITTED", ElvaroBrand.HyperViolet);
            SetStatus($"Submitted {kind} successfully.", ElvaroBrand.OnlineGreen);
            await RefreshLiveAsync(quiet: true);
        }
        catch (Exception ex)
        {
            valStatusLbl.ForeColor = ElvaroBrand.DangerRed;
            valStatusLbl.Text = ex.Message;
            SetStatus($"{kind} error: {ex.Message}", ElvaroBrand.DangerRed);
        }
        finally
        {
            valUnbondBtn!.Enabled = true;
            valUnjailBtn!.Enabled = true;
        }
    }

    private async Task RunFaucetAsync(bool isAuto = false)
    {
        // faucetBusy stays true through the post-claim delays below, so the timer's auto-work gate
        // and the toggle skip while a claim is still confirming.
        if (api is null || activeKeystorePath is null || activePassword is null || faucetBusy)
        {
            return;
        }

        faucetBusy = true;
        faucetBtn!.Enabled = false;

        SetStatus(isAuto ? "Auto-Work: solving starter task..." : "Signing Ed25519 request & claiming +5 ELVARO Faucet...", ElvaroBrand.CyberCyan);

        try
        {
            // Manual clicks try the daily 5 ELVARO claim first. Auto-work never does, and goes
            // straight to the starter task.
            if (!isAuto)
            {
                try
                {
                    // A successful claim also counts as work done and resets the auto-work clock.
                    // It waits 5.5 s and then refreshes, and the return skips the starter task.
                    var fRes = await api.ClaimFaucetV2Async(vault, activeKeystorePath, activePassword);
                    tasksSolvedSession++;
                    lastAutoWorkUtc = DateTime.UtcNow;

                    waveChart!.PushSample(92.0f, Math.Clamp(40.0f + (tasksSolvedSession * 14.0f), 40.0f, 96.0f));
                    LogNetworkWork("FAUCET", $"Claimed +{fRes.AmountElvaro} ELVARO On-Chain Faucet", $"Tx {fRes.TxId[..Math.Min(14, fRes.TxId.Length)]}… · Next 5 ELVARO claim after {fRes.NextEligibleUtc}", $"+{fRes.AmountElvaro} ELVARO", ElvaroBrand.OnlineGreen);
                    SetStatus($"Faucet sent +{fRes.AmountElvaro} ELVARO! Confirming on-chain (~5s)...", ElvaroBrand.OnlineGreen);
                    await Task.Delay(5500);
                    await RefreshLiveAsync(quiet: false);
                    return;
                }
                catch (InvalidOperationException ex) when (ex.Message.Contains("cooldown", StringComparison.OrdinalIgnoreCase) || ex.Message.Contains("Not found", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus("Daily 5 ELVARO faucet already claimed · solving +0.5 ELVARO starter task instead...", ElvaroBrand.CyberCyan);
                    // Fallback below
                }
            }

            // The path for auto-work, and for manual clicks after a cooldown. It waits 6 s before
            // refreshing so the payout can land in a block.
            var submit = await api.ClaimFaucetAsync(vault, activeKeystorePath, activePassword);
            tasksSolvedSession++;
            lastAutoWorkUtc = DateTime.UtcNow;

            waveChart!.PushSample(88.0f, Math.Clamp(35.0f + (tasksSolvedSession * 14.0f), 35.0f, 96.0f));
            LogNetworkWork("WORK POOL", $"Solved {submit.JobId} ({submit.ItemCount} ints) + Ed25519 Signed", $"{submit.InputPreview} -> {submit.SortedPreview} · Payout tx {submit.PayoutTxId[..Math.Min(12, submit.PayoutTxId.Length)]}…", $"+{submit.RewardElvaro} ELVARO", ElvaroBrand.OnlineGreen);
            SetStatus($"Work verified! +{submit.RewardElvaro} ELVARO queued · confirming...", ElvaroBrand.OnlineGreen);
            await Task.Delay(6000);
            await RefreshLiveAsync(quiet: false);
        }
        catch (Exception ex)
        {
            LogNetworkWork("FAUCET", isAuto ? "Starter Task Unavailable" : "Faucet Claim Failed", ex.Message, "ERROR", ElvaroBrand.HazardAmber);
            SetStatus($"Faucet: {ex.Message}", ElvaroBrand.HazardAmber);
            // Manual failures switch to the Network Work tab so that the logged error is visible.
            // Auto failures stay on the current tab.
            if (!isAuto)
            {
                SelectTab(WorkspaceTab.NetworkWork);
            }

            // A cap-reached message during auto-work turns the helper off and resets its toggle
            // and label, so the timer stops asking. Manual clicks leave auto-work untouched.
            if (isAuto && ex.Message.Contains("cap reached", StringComparison.OrdinalIgnoreCase))
            {
                autoWorkEnabled = false;
                autoWorkToggle!.Checked = false;
                autoWorkLbl!.ForeColor = ElvaroBrand.Titanium;
                LogNetworkWork("AUTO-WORK", "Starter Cap Complete (10/10)", "Live block sync continues automatically.", "DONE", ElvaroBrand.CyberCyan);
            }
        }
        finally
        {
            faucetBusy = false;
            faucetBtn.Enabled = true;
        }
    }

    private void ShowReceiveDialog()
    {
        if (activeAddress is null)
        {
            return;
        }

        // Modal and disposed by using once ShowDialog returns. The address box is read-only and
        // the copy button copies the full address.
        using var dlg = new Form
        {
            Text = "Receive ELVARO (elvaro-testnet-2)",
            BackColor = ElvaroBrand.VoidObsidian,
            ForeColor = ElvaroBrand.Platinum,
            ClientSize = new Size(500, 240),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent
        };
        ElvaroBrand.ApplyDarkChrome(dlg);

        var wrap = new DarkCanvasPanel { Dock = DockStyle.Fill, Padding = new Padding(20) };
        var card = new GlassCard { Dock = DockStyle.Fill, Padding = new Padding(20) };

        card.Controls.Add(new Label { Text = "Your ELVARO Testnet v2 Address", Font = ElvaroBrand.UiFont(12.5f, true), ForeColor = ElvaroBrand.Platinum, Location = new Point(20, 18), AutoSize = true, BackColor = Color.Transparent });
        card.Controls.Add(new Label { Text = "Share this 64-hex Ed25519 address to receive ELVARO or set as your validator/ESP32 reward address.", Font = ElvaroBrand.UiFont(8.4f), ForeColor = ElvaroBrand.Titanium, Location = new Point(20, 44), Size = new Size(420, 28), BackColor = Color.Transparent });

        var addrBox = new PillInput("", false, false, true) { Text = activeAddress, ReadOnly = true, Location = new Point(20, 78), Width = 420 };
        addrBox.Inner.ForeColor = ElvaroBrand.CyberCyan;

        var copyBtn = new PillButton("Copy Address", PillVariant.PrimaryViolet) { Location = new Point(20, 130), Size = new Size(420, 42) };
        copyBtn.Click += (_, _) =>
        {
            Clipboard.SetText(activeAddress);
            // The caption change is the only confirmation; it stays until the dialog closes.
            copyBtn.Text = "Copied to Clipboard!";
        };

        card.Controls.AddRange(new Control[] { addrBox, copyBtn });
        wrap.Controls.Add(card);
        dlg.Controls.Add(wrap);
        dlg.ShowDialog(this);
    }

    private void ShowSendDialog()
    {
        // Guarded here and again at click time, since the dialog can sit open across timer ticks.
        if (api is null || activeKeystorePath is null || activePassword is null)
        {
            return;
        }

        using var dlg = new Form
        {
            Text = "Send ELVARO (ELVARO-TX-V2)",
            BackColor = ElvaroBrand.VoidObsidian,
            ForeColor = ElvaroBrand.Platinum,
            ClientSize = new Size(500, 345),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false,
            StartPosition = FormStartPosition.CenterParent
        };
        ElvaroBrand.ApplyDarkChrome(dlg);

        var wrap = new DarkCanvasPanel { Dock = DockStyle.Fill, Padding = new Padding(20) };
        var card = new GlassCard { Dock = DockStyle.Fill, Padding = new Padding(20) };

        card.Controls.Add(new Label { Text = "Recipient Address (64 lowercase hex)", Font = ElvaroBrand.UiFont(9, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(20, 18), AutoSize = true, BackColor = Color.Transparent });
        var toBox = new PillInput("Paste 64-char hex address (or 64 zeros to burn)", false, false, true) { Location = new Point(20, 40), Width = 420 };

        card.Controls.Add(new Label { Text = "Amount (ELVARO)  ·  +0.001 ELVARO permanent burn fee", Font = ElvaroBrand.UiFont(9, true), ForeColor = ElvaroBrand.Titanium, Location = new Point(20, 92), AutoSize = true, BackColor = Color.Transparent });
        var amtBox = new PillInput("e.g. 0.5") { Text = "0.5", Location = new Point(20, 114), Width = 420 };

        var msg = new Label { Text = "", Font = ElvaroBrand.UiFont(8.6f), ForeColor = ElvaroBrand.CyberCyan, Location = new Point(20, 162), Size = new Size(420, 46), BackColor = Color.Transparent };
        var goBtn = new PillButton("Sign & Broadcast (/v2/tx/submit)", PillVariant.PrimaryViolet) { Location = new Point(20, 226), Size = new Size(420, 44), Font = ElvaroBrand.UiFont(9.8f, true) };

        goBtn.Click += async (_, _) =>
        {
            if (api is null || activeKeystorePath is null || activePassword is null)
            {
                return;
            }

            // The address is lowercased before the 64-hex check, so pasted uppercase hex passes.
            // The amount is parsed only to validate it and to produce the parser's error text, and
            // the trimmed text itself is what gets sent.
            string toAddress = toBox.Text.Trim().ToLowerInvariant();
            string amount = amtBox.Text.Trim();
            if (!WalletVault.IsValidHex(toAddress, 64))
            {
                msg.ForeColor = ElvaroBrand.DangerRed;
                msg.Text = "Recipient must be 64 lowercase hex characters.";
                return;
            }

            if (!WalletVault.TryParseElvaroToNanos(amount, out ulong nanos, out string? err))
            {
                msg.ForeColor = ElvaroBrand.DangerRed;
                msg.Text = err;
                return;
            }

            goBtn.Enabled = false;
            msg.ForeColor = ElvaroBrand.CyberCyan;
            msg.Text = "Signing ELVARO-TX-V2 locally & submitting to /v2/tx/submit...";

            try
            {
                // A success closes the dialog and logs the send. A failure keeps the dialog open
                // with the message and re-enables the button.
                var res = await api.SendElvaroV2Async(vault, activeKeystorePath, activePassword, toAddress, amount);
                LogNetworkWork("TX SIGNED", $"Sent {amount} ELVARO (+0.001 burn)", $"Broadcast ELVARO-TX-V2 · tx {res.TxId[..Math.Min(12, res.TxId.Length)]}… to {toAddress[..10]}…", $"-{amount} ELVARO", ElvaroBrand.HyperViolet);
                SetStatus($"Sent {amount} ELVARO (tx {res.TxId[..Math.Min(10, res.TxId.Length)]}…) · mempool {res.MempoolSize}.", ElvaroBrand.OnlineGreen);
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();

                // The continuation runs on a thread-pool thread after 6 s, and BeginInvoke moves
                // the refresh back onto the form's UI thread, where its control writes must run.
                _ = Task.Delay(6000).ContinueWith(_ => BeginInvoke(new Action(async () => await RefreshLiveAsync(quiet: false))));
            }
            catch (Exception ex)
            {
                msg.ForeColor = ElvaroBrand.DangerRed;
                msg.Text = ex.Message;
                goBtn.Enabled = true;
            }
        };

        card.Controls.AddRange(new Control[] { toBox, amtBox, msg, goBtn });
        wrap.Controls.Add(card);
        dlg.Controls.Add(wrap);
        dlg.ShowDialog(this);
    }

    /// <summary>
    /// Tabs in button order; SelectTab maps each value to one panel and one highlighted button.
    /// </summary>
    private enum WorkspaceTab
    {
        OneChat,
        ValidatorBond,
        NetworkWork,
        Transactions
    }
}
