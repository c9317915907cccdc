/*
 * Tests each wallet-view button against one relay process shared by the class. Open builds a fresh
 * form, logs in with '<profile>-passphrase' and waits for 0 ELVARO. Setup that needs many claims
 * calls WalletApi and WalletVault directly, taken from the form's private fields, and blocks on
 * the results.
 */
using System.Reflection;

namespace ZallaLor.Tests;

/// <summary>The wallet view's buttons against the relay and observer stand-ins.</summary>
public sealed class WalletActionTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    private static string Balance(WalletForm form) => Ui.Text(form, "balanceLabel");

    private WalletForm Open(string profile)
    {
        var form = Ui.NewForm(relay.Url);
        Ui.Login(form, profile, profile + "-passphrase");
        Ui.WaitUntil(form, () => Balance(form) == "0 ELVARO");
        return form;
    }

    private static void ClaimFaucet(WalletForm form, string expectedBalance)
    {
        Ui.Click(Ui.Field<PillButton>(form, "faucetBtn"));
        Ui.WaitUntil(form, () => Balance(form) == expectedBalance, 30000);
    }

    /// <summary>Solves starter jobs for the form's wallet through WalletApi, without the UI's
    /// waits.</summary>
    private static void SolveStarterJobs(WalletForm form, int count)
    {
        var api = Ui.Field<WalletApi>(form, "api");
        // Each ClaimFaucetAsync call solves one starter job, and GetResult blocks so all the jobs
        // are done before the test goes on.
        for (int i = 0; i < count; i++)
            api.ClaimFaucetAsync(Ui.Field<WalletVault>(form, "vault"), Ui.Field<string>(form, "activeKeystorePath"), Ui.Field<string>(form, "activePassword")).GetAwaiter().GetResult();
    }

    [Fact]
    public void FaucetClaimsOnceThenSolvesAStarterJob()
    {
        using var form = Open("faucet");
        ClaimFaucet(form, "5 ELVARO");
        // The second claim no longer pays the 5 ELVARO faucet but solves a starter job: 5 + 0.5 =
        // 5.5, and both claims land in the transaction feed.
        ClaimFaucet(form, "5.5 ELVARO");
        Assert.Equal(2, Ui.Field<ModernFeedView>(form, "txFeed").RowCount);
    }

    [Fact]
    public void AutoWorkSolvesAtOnceAndTurnsItselfOffAtTheCap()
    {
        using var form = Open("autowork");
        var toggle = Ui.Field<PillToggle>(form, "autoWorkToggle");
        // Switching auto work on solves a job at once, 0 + 0.5 = 0.5 ELVARO, before the test
        // switches it off.
        Ui.Click(toggle);
        Assert.True(toggle.Checked);
        Ui.WaitUntil(form, () => Balance(form) == "0.5 ELVARO", 30000);
        Ui.Click(toggle);
        Assert.False(toggle.Checked);

        // Nine more jobs through the API make ten solved in all. Switching on again then turns the
        // toggle off asynchronously, so the test waits for it before checking the flag and the cap
        // banner.
        SolveStarterJobs(form, 9);
        Ui.Click(toggle);
        Ui.WaitUntil(form, () => !toggle.Checked);
        Assert.False(Ui.Field<bool>(form, "autoWorkEnabled"));
        Assert.Contains("cap reached", Ui.Text(form, "statusBanner"));
    }

    [Fact]
    public void SendChecksItsInputSignsAndSubmits()
    {
        using var form = Open("sender");
        ClaimFaucet(form, "5 ELVARO");
        var to = new string('a', 64);
        var messages = new List<string>();
        // The script tries three bad inputs on one open dialog. It clears the message each time so
        // every wait sees a fresh reply and skips the interim Signing text.
        Ui.WithModal(() => Ui.Click(Ui.Field<PillButton>(form, "sendBtn")), dialog =>
        {
            var inputs = Ui.All(dialog).OfType<PillInput>().ToList();
            var go = Ui.Find<PillButton>(dialog);
            var msg = Ui.All(dialog).OfType<Label>().Last();
            // In order: a recipient that is not 64 hex characters, a negative amount, and 7 ELVARO
            // against a balance of 5.
            foreach (var (recipient, amount) in new[] { ("xyz", "1"), (to, "-1"), (to, "7") })
            {
                inputs[0].Text = recipient;
                inputs[1].Text = amount;
                msg.Text = "";
                Ui.Click(go);
                Ui.WaitUntil(dialog, () => msg.Text.Length > 0 && !msg.Text.StartsWith("Signing", StringComparison.Ordinal));
                messages.Add(msg.Text);
            }
            // Amount 1 with the valid recipient is submitted. The dialog has to close itself,
            // since WithModal's click returns only then.
            inputs[1].Text = "1";
            Ui.Click(go);
        });
        Assert.Equal("Recipient must be 64 lowercase hex characters.", messages[0]);
        Assert.Equal("Enter a valid positive ELVARO amount.", messages[1]);
        Assert.StartsWith("Insufficient balance", messages[2]);
        // 5 - 1 leaves 3.999 rather than 4, so 0.001 more than the amount is deducted, and
        // activeNonce becomes 1.
        Ui.WaitUntil(form, () => Balance(form) == "3.999 ELVARO", 30000);
        Assert.Equal(1UL, Ui.Field<ulong>(form, "activeNonce"));
    }

    [Fact]
    public void ReceiveAndTheAddressLabelCopyTheAddress()
    {
        using var form = Open("receiver");
        var address = Ui.Field<string>(form, "activeAddress");
        // The clipboard is set to a different text first so the assertion proves that the click
        // copied the address.
        Clipboard.SetText("before");
        Ui.Click(Ui.Field<Label>(form, "addrLabel"));
        Assert.Equal(address, Clipboard.GetText());

        Clipboard.SetText("before");
        string shown = "";
        Ui.WithModal(() => Ui.Click(Ui.Field<PillButton>(form, "receiveBtn")), dialog =>
        {
            // The receive dialog shows the address in its only PillInput, and Copy Address must
            // copy it again after the clipboard was reset.
            shown = Ui.All(dialog).OfType<PillInput>().Single().Text;
            Ui.Click(Ui.Find<PillButton>(dialog, b => b.Text == "Copy Address"));
            dialog.Close();
        });
        Assert.Equal(address, shown);
        Assert.Equal(address, Clipboard.GetText());
    }

    [Fact]
    public void OneChatRunsEachSkillAndSettlesFaults()
    {
        using var form = Open("chat");
        var prompt = Ui.Field<PillInput>(form, "chatPromptBox");
        var output = Ui.Field<PillInput>(form, "chatOutputBox");
        // Every button in the chat panel except Run Task is a skill chip, and exactly six are
        // expected.
        var chips = Ui.All(Ui.Field<Panel>(form, "chatPanel")).OfType<PillButton>().Where(b => b.Text != "Run Task").ToList();
        Assert.Equal(6, chips.Count);
        // Run clicks the run button and waits until chatBusy clears, since the task finishes
        // asynchronously.
        void Run()
        {
            Ui.Click(Ui.Field<PillButton>(form, "chatRunBtn"));
            Ui.WaitUntil(form, () => !Ui.Field<bool>(form, "chatBusy"));
        }
        foreach (var chip in chips)
        {
            Ui.Click(chip);
            Assert.NotEqual("", prompt.Text);
            Run();
            Assert.EndsWith("complete (settled).", Ui.Text(form, "statusBanner"));
        }
        Ui.Click(chips[0]);
        Run();
        Assert.Equal("[-25, -7, 0, 3, 19, 42, 108]", output.Text);
        Assert.Equal(5, Ui.Field<ModernFeedView>(form, "chatStepsFeed").RowCount);
        Assert.Equal(2, Ui.All(Ui.Field<FlowLayoutPanel>(form, "chatLinksFlow")).OfType<LinkLabel>().Count());

        // With the invalid-output fault, the receipt refunds the requester 2 ELVARO. A 1 ELVARO
        // slash splits into 0.2 compensation (20%) and 0.8 burned (80%), which add up exactly.
        Ui.Field<ComboBox>(form, "faultCombo").SelectedItem = "invalid-output";
        Run();
        var receipt = Ui.Text(form, "chatReceiptLbl");
        Assert.Contains("Requester Refund: 2 ELVARO", receipt);
        Assert.Contains("Delay Comp (20%): 0.2 ELVARO", receipt);
        Assert.Contains("Burned (80% slash): 0.8 ELVARO", receipt);
        Assert.Contains("EXACT", receipt);

        prompt.Text = "";
        Run();
        Assert.Equal("Enter a prompt or click one of the 6 skill chips.", Ui.Text(form, "statusBanner"));
    }

    [Fact]
    public void ValidatorBondUnbondAndUnjail()
    {
        using var form = Open("bonder");
        ClaimFaucet(form, "5 ELVARO");
        // A second wallet earns 10 ELVARO and sends 9.9 of them, so this one can bond 10.
        var vault = Ui.Field<WalletVault>(form, "vault");
        var funder = Path.Combine(vault.VaultDirectory, "funder.keystore.json");
        // The funder keystore is created in the same vault folder and driven through a separate
        // WalletApi on the relay URL.
        vault.CreateWalletAsync(funder, "funder-passphrase").GetAwaiter().GetResult();
        var api = new WalletApi(relay.Url);
        api.ClaimFaucetV2Async(vault, funder, "funder-passphrase").GetAwaiter().GetResult();
        for (int i = 0; i < 10; i++) api.ClaimFaucetAsync(vault, funder, "funder-passphrase").GetAwaiter().GetResult();
        api.SendElvaroV2Async(vault, funder, "funder-passphrase", Ui.Field<string>(form, "activeAddress"), "9.9").GetAwaiter().GetResult();
        Ui.Click(Ui.Field<PillButton>(form, "refreshBtn"));
        // After the refresh the bonder holds 5 + 9.9 = 14.9 ELVARO, enough for a 10 ELVARO bond.
        Ui.WaitUntil(form, () => Balance(form) == "14.9 ELVARO");

        var id = new string('b', 64);
        var status = Ui.Field<Label>(form, "valStatusLbl");
        // Bond fills the four validator boxes, clicks bond, waits until the button is enabled
        // again and returns the status label's text.
        string Bond(string validatorId, string endpoint, string amount, string signature)
        {
            Ui.Field<PillInput>(form, "valIdBox").Text = validatorId;
            Ui.Field<PillInput>(form, "valEndpointBox").Text = endpoint;
            Ui.Field<PillInput>(form, "valBondBox").Text = amount;
            Ui.Field<PillInput>(form, "valOwnSigBox").Text = signature;
            Ui.Click(Ui.Field<PillButton>(form, "valBondBtn"));
            Ui.WaitUntil(form, () => Ui.Field<PillButton>(form, "valBondBtn").Enabled);
            return status.Text;
        }
        var sig = new string('c', 128);
        // Each of the first four calls breaks one field: the id, a non-numeric endpoint host, 9.5
        // below the minimum and a short signature. The fifth call is valid.
        Assert.StartsWith("Validator ID must be", Bond("xyz", "127.0.0.9:4210", "10", sig));
        Assert.StartsWith("Endpoint must be a valid numeric", Bond(id, "pi.local:4210", "10", sig));
        Assert.StartsWith("Minimum validator bond", Bond(id, "127.0.0.9:4210", "9.5", sig));
        Assert.StartsWith("Ownership signature must be", Bond(id, "127.0.0.9:4210", "10", "abc"));
        Assert.StartsWith("Submitted validator_bond", Bond(id, "127.0.0.9:4210", "10", sig));

        // Status looks the id up in the form's cachedValidators list and gives an empty string
        // until the validator appears.
        string Status() => Ui.Field<List<ValidatorV2Info>>(form, "cachedValidators").SingleOrDefault(v => v.ValidatorId == id)?.Status ?? "";
        Ui.WaitUntil(form, () => Status() == "pending");
        Assert.Contains("Bonded 10 ELVARO (pending)", Ui.Text(form, "balanceSub"));

        foreach (var (button, expected) in new[] { ("valUnbondBtn", "unbonding"), ("valUnjailBtn", "pending") })
        {
            Ui.Click(Ui.Field<PillButton>(form, button));
            Ui.WaitUntil(form, () => Status() == expected);
            Assert.StartsWith("Submitted validator_", status.Text);
        }
    }

    [Fact]
    public void ExplorerLinksAndTabsKeepTheWalletRunning()
    {
        using var form = Open("explorer");
        ClaimFaucet(form, "5 ELVARO");
        Ui.Click(Ui.Find<PillButton>(form, b => b.Text == "Explorer"));
        var txFeed = Ui.Field<ModernFeedView>(form, "txFeed");
        Ui.Click(Ui.Field<PillButton>(form, "tabTxBtn"));
        Assert.True(txFeed.Visible);
        Assert.False(Ui.Field<Panel>(form, "chatPanel").Visible);
        txFeed.SelectedIndex = 0;
        // OnDoubleClick is invoked through reflection on the selected row. Afterwards the
        // transaction tab must still be highlighted and the wallet view still open.
        typeof(Control).GetMethod("OnDoubleClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(txFeed, new object[] { EventArgs.Empty });
        Ui.Pump();
        Assert.Equal(PillVariant.CyberCyan, Ui.Field<PillButton>(form, "tabTxBtn").Variant);
        Assert.True(Ui.InWalletView(form));
    }
}
