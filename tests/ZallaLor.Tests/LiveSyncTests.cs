/*
 * Runs the wallet form against relay processes that the fixtures start once per test class: a
 * normal relay, and one whose snapshot fails its hash. Each test builds a fresh form, logs in,
 * then polls with Ui.WaitUntil until the async handlers have updated the named private controls.
 */
using System.Text.Json;

namespace ZallaLor.Tests;

/// <summary>The wallet view against the relay stand-in: sync, tokens and the server box.</summary>
public sealed class LiveSyncTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// Ui.Text yields an empty string until balanceLabel exists, so waits that compare the balance
    /// keep polling instead of throwing.
    /// </summary>
    internal static string Balance(WalletForm form) => Ui.Text(form, "balanceLabel");

    [Fact]
    public void SyncShowsChainBalanceReplayHistoryAndRoster()
    {
        using var form = Ui.NewForm(relay.Url);
        Ui.Login(form, "sync", "sync-pass-1");
        // The pill is asserted only after WaitUntil sees the chain name and a height in it, so
        // sync has already filled it.
        Ui.WaitUntil(form, () => Ui.Text(form, "connPill").StartsWith("elvaro-testnet-2 · #", StringComparison.Ordinal));
        Assert.Contains("3/3 (t=3)", Ui.Text(form, "connPill"));

        Ui.Click(Ui.Field<PillButton>(form, "faucetBtn"));
        // The first faucet claim of a new wallet takes the balance from 0 to 5 ELVARO, and the
        // badge and feeds are read only after that.
        Ui.WaitUntil(form, () => Balance(form) == "5 ELVARO");
        Assert.Equal("LOCAL REPLAY OK", Ui.Text(form, "verifiedBadge"));
        var txFeed = Ui.Field<ModernFeedView>(form, "txFeed");
        Assert.Equal(1, txFeed.RowCount);
        Assert.Equal("Transactions (1)", Ui.Text(form, "tabTxBtn"));
        Assert.True(Ui.Field<ModernFeedView>(form, "workFeed").RowCount >= 2);
        Assert.NotEqual("0", Ui.Text(form, "statWitnessVal"));

        var roster = Ui.Field<ModernFeedView>(form, "validatorsFeed");
        Assert.Equal(3, roster.RowCount);
        // Selecting the second row and pumping lets the selection handler copy that validator's id
        // and endpoint into the validator boxes.
        roster.SelectedIndex = 1;
        Ui.Pump();
        Assert.Equal(roster.SelectedRow!.Id, Ui.Text(form, "valIdBox"));
        Assert.Equal("127.0.0.2:4210", Ui.Text(form, "valEndpointBox"));

        // The faucet's block was logged once; a refresh at the same height logs no new BLOCK row.
        int rows = Ui.Field<ModernFeedView>(form, "workFeed").RowCount;
        // The row count is taken first, and the Synced Block banner marks the refresh as done
        // before the counts are compared.
        Ui.Click(Ui.Field<PillButton>(form, "refreshBtn"));
        Ui.WaitUntil(form, () => Ui.Text(form, "statusBanner").StartsWith("Synced Block #", StringComparison.Ordinal));
        Assert.Equal(rows, Ui.Field<ModernFeedView>(form, "workFeed").RowCount);
    }

    [Fact]
    public void LoginTakesTheRelayTokenOrAPastedOneAndSignsWhenTheTokenIsUnknown()
    {
        using var form = Ui.NewForm(relay.Url);
        Ui.Login(form, "tok", "token-pass-1");
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        // WalletApi holds the relay-issued token, 64 lowercase hex characters, which the second
        // login pastes back.
        var token = Ui.Field<WalletApi>(form, "api").SessionToken;
        Assert.Matches("^[0-9a-f]{64}$", token);
        Ui.Click(Ui.Find<PillButton>(form, b => b.Text.EndsWith("· Lock", StringComparison.Ordinal)));

        Ui.Login(form, "tok", "token-pass-1", token: token);
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Assert.Equal(token, Ui.Field<WalletApi>(form, "api").SessionToken);
        Ui.Click(Ui.Find<PillButton>(form, b => b.Text.EndsWith("· Lock", StringComparison.Ordinal)));

        // A pasted token the relay does not know, 64 'd' characters, still opens the wallet and
        // lets the faucet claim go through, but WalletApi ends with no session token.
        Ui.Login(form, "tok", "token-pass-1", token: new string('d', 64));
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Ui.Click(Ui.Field<PillButton>(form, "faucetBtn"));
        Ui.WaitUntil(form, () => Balance(form) == "5 ELVARO");
        Assert.Null(Ui.Field<WalletApi>(form, "api").SessionToken);
    }

    [Fact]
    public void ChangeServerLogsInThereAndIsSavedForTheNextStart()
    {
        using (var form = Ui.NewForm("http://127.0.0.1:9"))
        {
            Ui.Click(Ui.Find<LinkLabel>(form, l => l.Text == "Change server"));
            var urlBox = Ui.All(form).OfType<PillInput>().First();
            Assert.True(urlBox.Visible);
            urlBox.Text = relay.Url;
            Ui.Login(form, "srv", "server-pass");
            Ui.WaitUntil(form, () => Ui.Text(form, "connPill").StartsWith("elvaro-testnet-2", StringComparison.Ordinal));
        }
        var saved = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "user-config.json")));
        Assert.Equal(relay.Url, saved.RootElement.GetProperty("RelayUrl").GetString());
        // NewForm wrote testnet-config.json with the unreachable URL, and a plain new WalletForm
        // keeps the data folder. Showing relay.Url therefore proves that the saved user config
        // takes precedence.
        using var next = new WalletForm();
        Assert.Contains(Ui.All(next), c => c.Text == "Relay: " + relay.Url);
    }
}

/// <summary>A relay whose snapshot bytes do not match the hash it states.</summary>
public sealed class TamperedSnapshotTests(CorruptSnapshotRelayFixture relay) : IClassFixture<CorruptSnapshotRelayFixture>
{
    [Fact]
    public void AMismatchedSnapshotIsReported()
    {
        using var form = Ui.NewForm(relay.Url);
        Ui.Login(form, "tamper", "tamper-pass");
        // The banner must show the exact SHA-256 mismatch text, and the replay badge must not
        // report success.
        Ui.WaitUntil(form, () => Ui.Text(form, "statusBanner") == "Snapshot integrity check failed (SHA-256 mismatch).");
        Assert.NotEqual("LOCAL REPLAY OK", Ui.Text(form, "verifiedBadge"));
    }
}
