/*
 * Drives the login card with no relay answering. A new profile writes
 * data/vault/<profile>.keystore.json, which reopens at the same address. Input errors, a wrong
 * passphrase, a missing observer folder and the remember box show up in the card's last label.
 * Ui.NewForm gives each test an empty data folder.
 */
namespace ZallaLor.Tests;

/// <summary>The login card with the observer and DPAPI stand-ins beside the program and no relay
/// reachable.</summary>
public sealed class LoginCardTests
{
    [Fact]
    public void NewProfileCreatesAWalletThatUnlocksAgain()
    {
        using var form = Ui.NewForm("http://127.0.0.1:9");
        Ui.Login(form, "robin", "correct horse");
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "data", "vault", "robin.keystore.json")));
        // The label starting with Wallet and two spaces is kept so the second unlock can be
        // compared with it.
        var address = Ui.Find<Label>(form, l => l.Text.StartsWith("Wallet  ", StringComparison.Ordinal)).Text;
        Ui.WaitUntil(form, () => Ui.All(form).Any(c => c.Text.Contains("Relay unreachable")));

        string? backup = null;
        // Ui.WithModal's timer finds the Backup Seed dialog, reads all its text and closes it,
        // which lets the click return.
        Ui.WithModal(() => Ui.Click(Ui.Find<LinkLabel>(form, l => l.Text == "Backup Seed")), box =>
        {
            backup = Ui.ModalText(box);
            box.Close();
        });
        Assert.Contains("elvaro-recovery-v1:", backup);

        Ui.Click(Ui.Find<PillButton>(form, b => b.Text.EndsWith("· Lock", StringComparison.Ordinal)));
        Ui.Login(form, "robin", "correct horse");
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Assert.Equal(address, Ui.Find<Label>(form, l => l.Text.StartsWith("Wallet  ", StringComparison.Ordinal)).Text);
    }

    [Fact]
    public void LoginErrorsAreShownOnTheCard()
    {
        using var form = Ui.NewForm("http://127.0.0.1:9");
        Ui.Login(form, "", "whatever1");
        // Both empty-field messages are read straight after the click with no wait, so the card
        // sets them before any await.
        Assert.Equal("Enter a wallet profile name (e.g. main).", Ui.LoginMessage(form));
        Ui.Login(form, "main", "");
        Assert.Equal("Enter your wallet passphrase.", Ui.LoginMessage(form));

        // Remember is off, so the next login with another passphrase is checked against the
        // keystore and rejected with a message naming its file.
        Ui.Login(form, "main", "first-pass", remember: false);
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Ui.Click(Ui.Find<PillButton>(form, b => b.Text.EndsWith("· Lock", StringComparison.Ordinal)));
        Ui.Login(form, "main", "other-pass");
        Ui.WaitUntil(form, () => Ui.LoginMessage(form).StartsWith("Wrong wallet passphrase for 'main.keystore.json'", StringComparison.Ordinal));
        Assert.False(Ui.InWalletView(form));
    }

    [Fact]
    public void MissingObserverIsReported()
    {
        var observer = Path.Combine(AppContext.BaseDirectory, "observer");
        // Moving the observer folder aside makes the form report it on open and again on login;
        // the finally block puts the folder back so later tests find it.
        Directory.Move(observer, observer + "-away");
        try
        {
            using var form = Ui.NewForm();
            Assert.StartsWith(@"Missing observer\elvaro-layer1.exe", Ui.LoginMessage(form));
            Ui.Login(form, "main", "first-pass");
            Assert.StartsWith(@"Missing observer\elvaro-layer1.exe. Build", Ui.LoginMessage(form));
        }
        finally
        {
            Directory.Move(observer + "-away", observer);
        }
    }

    [Fact]
    public void RememberedUnlockOpensWithABlankPassphraseUntilUnticked()
    {
        using var form = Ui.NewForm("http://127.0.0.1:9");
        var lockButton = new Func<PillButton>(() => Ui.Find<PillButton>(form, b => b.Text.EndsWith("· Lock", StringComparison.Ordinal)));
        Ui.Login(form, "main", "first-pass", remember: true);
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Ui.Click(lockButton());

        // After a remembered unlock, a blank passphrase opens the wallet. Unticking the box on
        // that login means the next blank login asks for a passphrase.
        Ui.Login(form, "main", "", remember: false);
        Ui.WaitUntil(form, () => Ui.InWalletView(form));
        Ui.Click(lockButton());

        Ui.Login(form, "main", "");
        Assert.Equal("Enter your wallet passphrase.", Ui.LoginMessage(form));
    }
}
