using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZallaLor.Tests;

/// <summary>
/// Drives WalletForm as a user would: finds its controls, clicks them and pumps the message loop
/// until the async handlers have done their work.
/// </summary>
internal static class Ui
{
    private static readonly MethodInfo OnClick = typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!;

    /// <summary>A fresh WalletForm over an empty data folder, shown, with WinForms' context
    /// installed so awaits come back to this thread.</summary>
    public static WalletForm NewForm(string? relayUrl = null)
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        if (Directory.Exists(data)) Directory.Delete(data, true);
        var appConfig = Path.Combine(AppContext.BaseDirectory, "testnet-config.json");
        if (relayUrl is null) File.Delete(appConfig);
        else File.WriteAllText(appConfig, "{\"relayUrl\":\"" + relayUrl + "\"}");
        var form = new WalletForm();
        form.Show();
        Pump();
        return form;
    }

    /// <summary>A private field of the form, such as "balanceLabel".</summary>
    public static T Field<T>(WalletForm form, string name) =>
        (T)typeof(WalletForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>The text of a control field, or "" before the control exists.</summary>
    public static string Text(WalletForm form, string name) => Field<Control?>(form, name)?.Text ?? "";

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(c => match is null || match(c));

    public static void Click(Control c)
    {
        OnClick.Invoke(c, new object[] { EventArgs.Empty });
        Pump();
    }

    public static void Pump()
    {
        for (int i = 0; i < 5; i++) Application.DoEvents();
    }

    /// <summary>Pumps until cond holds; fails with what is on screen after the timeout.</summary>
    public static void WaitUntil(Control root, Func<bool> cond, int timeoutMs = 20000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!cond())
        {
            if (DateTime.UtcNow > end)
                throw new TimeoutException("Timed out. On screen: " + string.Join(" | ", All(root).Where(c => c.Visible && c.Text.Length > 0).Select(c => c.Text)));
            Application.DoEvents();
            Thread.Sleep(15);
        }
    }

    /// <summary>Fills the login card and presses the login button.</summary>
    public static void Login(WalletForm form, string profile, string passphrase, bool remember = true, string? token = null)
    {
        var inputs = All(form).OfType<PillInput>().ToList();
        inputs[1].Text = profile;
        inputs[2].Text = passphrase;
        if (token is not null) inputs[3].Text = token;
        Find<CheckBox>(form).Checked = remember;
        Click(Find<PillButton>(form, b => b.Text.StartsWith("Open ZallaLor", StringComparison.Ordinal)));
    }

    /// <summary>The login card's message line, the last label on the card.</summary>
    public static string LoginMessage(WalletForm form) => All(form).OfType<Label>().Last().Text;

    public static bool InWalletView(WalletForm form) => All(form).Any(c => c.Text.EndsWith("· Lock", StringComparison.Ordinal));

    /// <summary>Everything a modal window shows: its controls' texts and, for Mono's message
    /// box, which draws its text itself, its string fields.</summary>
    public static string ModalText(Form dialog) => string.Join("\n", All(dialog).Select(c => c.Text).Append(dialog.Text)
        .Concat(dialog.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).Select(f => (string?)f.GetValue(dialog) ?? "")));

    /// <summary>Runs open, which shows a modal window, and script on that window once it is
    /// up; script must close it.</summary>
    public static void WithModal(Action open, Action<Form> script)
    {
        var before = Application.OpenForms.Cast<Form>().ToList();
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !before.Contains(f) && f.Visible);
            if (dialog is null) return;
            timer.Stop();
            script(dialog);
        };
        timer.Start();
        open();
        timer.Dispose();
    }
}
