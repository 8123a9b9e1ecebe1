/*
 * Drives the launcher UI through its own controls in a headless host. Each test creates a
 * Launcher, which calls Isolate on the served instance, starts a HostSession with the service URL
 * and waits until a Culture row is listed. Controls are found by walking the live scene tree,
 * skipping nodes queued for deletion, and pressed by emitting the signals Godot emits after its
 * own checks. Until runs session frames until a condition holds or a timeout passes, and on
 * failure reports the status line and action button text. The PauseAfter environment variable is
 * set around the first window of the install test and always cleared in a finally block.
 */
using Godot;
using ObmeLio.UI;
using Xunit;

namespace ObmeLio.Tests;

/// <summary>Every job run through the window's own controls, pressed the way Godot presses them.</summary>
public class LauncherControlsTests
{
    /// <summary>
    /// Tests expect an install started while this is set to stop with a "Paused at" status.
    /// </summary>
    const string PauseAfter = "CALROTRO_TEST_PAUSE_AFTER_BYTES";
    /// <summary>
    /// Short, 20 s, is Until's default; Long, 90 s, covers full installs, repairs and moves.
    /// </summary>
    static readonly TimeSpan Short = TimeSpan.FromSeconds(20), Long = TimeSpan.FromSeconds(90);

    [Fact]
    public async Task SignInRedeemAndSignOut()
    {
        await using var served = await Served.StartAsync();
        // An invitation code for the sample-pack product, redeemed later in this test.
        served.Server.AddInvitation("WELCOME-7", "sample-pack");
        using var ui = new Launcher(served);
        ui.SignIn();
        // The tier badge's label reads Patron after sign-in.
        Assert.Equal("Patron", Find<Label>(Find<TierBadge>(ui.Scene)!)!.Text);
        var agreement = ui.Dialog("Calrotro Access Agreement");
        // The agreement dialog's label must hold the expected wording.
        Assert.Contains("decompil", Find<Label>(agreement)!.Text);

        // An empty field is refused without asking the service.
        ui.Press(ui.Gear);
        ui.Choose("Redeem code");
        var redeem = ui.Dialog("Redeem code");
        Assert.True(redeem.Visible);
        // Confirmed with the field left empty.
        ui.Confirm(redeem);
        ui.Until(() => ui.Status == "Code not valid", "an empty code refused");

        ui.Press(ui.Gear);
        ui.Choose("Redeem code");
        Find<LineEdit>(redeem)!.Text = "WELCOME-7";
        // The row is captured before confirming, so a rebuilt list can be detected as a different
        // node.
        var row = ui.Row("Sample Pack");
        ui.Confirm(redeem);
        // The list is rebuilt after an accepted code, then the outcome is put back on the status line.
        ui.Until(() => ui.Status == "Code accepted" && ui.Row("Sample Pack") != row, "the code accepted");

        ui.Press(ui.Gear);
        ui.Choose("Sign out");
        // Signed out once the Sign in button is back, visible and enabled.
        ui.Until(() => ui.SignInButton is { Visible: true, Text: "Sign in", Disabled: false }, "signed out");
        Assert.False(Find<TierBadge>(ui.Scene)!.Visible);
    }

    [Fact]
    public async Task InstallPauseCancelResumeLaunchUpdateAndRepair()
    {
        await using var served = await Served.StartAsync();
        var product = Path.Combine(served.Folder, "products", "culture");
        var installed = Path.Combine(product, "1");
        // Set before the first window starts, so its install pauses.
        Environment.SetEnvironmentVariable(PauseAfter, "1");
        try
        {
            using (var ui = new Launcher(served))
            {
                ui.SignIn();
                ui.AcceptAgreement();
                ui.Press(ui.Action);
                ui.Until(() => ui.Action.Text == "Resume" && ui.Status.StartsWith("Paused at"), "the test pause");
                var cancel = ui.Link("Cancel download");
                Assert.True(cancel.Visible);

                ui.Press(cancel);
                var confirm = ui.Dialog("Confirm");
                Assert.Contains("Cancel the download of Culture", confirm.DialogText);
                ui.Confirm(confirm);
                ui.Until(() => ui.Status == "Download cancelled", "the download cancelled");
                Assert.Equal("Install", ui.Action.Text);
                Assert.False(cancel.Visible);
                // The product folder may not exist yet; either way no staging directory may
                // remain.
                Assert.Empty(Directory.Exists(product) ? Directory.GetDirectories(product, "*.staging") : []);

                ui.Press(ui.Action);
                // The button flips to Pause at once, before any frame runs.
                Assert.Equal("Pause", ui.Action.Text);
                ui.Until(() => ui.Action.Text == "Resume" && ui.Status.StartsWith("Paused at"), "the second test pause");
            }
            // Cleared before the second window starts, so its resumed install can finish.
            Environment.SetEnvironmentVariable(PauseAfter, null);
            using (var ui = new Launcher(served))
            {
                // A fresh window offers the download the first window left paused.
                ui.Until(() => ui.Action is { Text: "Resume", Disabled: false }, "the paused download offered");
                ui.Press(ui.Action);
                // Pressed again before a frame runs: the same button now pauses.
                Assert.Equal("Pause", ui.Action.Text);
                ui.Press(ui.Action);
                ui.Until(() => ui.Action.Text == "Resume" && ui.Status.StartsWith("Paused at"), "paused by the button");

                ui.Press(ui.Action);
                ui.Until(() => ui.Action.Text == "Launch", "the install finished", Long);
                Assert.Equal("Culture 1.1.0 installed", ui.Status);
                ui.Press(ui.Action);
                ui.Until(() => File.Exists(Path.Combine(installed, "launched.txt")), "the launch script ran");

                ui.Press(ui.Offers);
                ui.Choose("1.0.0");
                // Choosing an older version while 1.1.0 is installed offers Update.
                Assert.Equal("Update", ui.Action.Text);
                ui.Press(ui.Action);
                ui.Until(() => ui.Action.Text == "Launch" && ui.Status == "Culture 1.0.0 installed", "1.0.0 installed", Long);
                Assert.StartsWith("1.0.0", ui.Offers.Text);
                Assert.Contains("installed", ui.Offers.Text);

                // Removing one file makes the next selection of the row offer Repair.
                File.Delete(Path.Combine(installed, "content", "lore.txt"));
                ui.Press(ui.Row("Culture")!);
                Assert.Equal("Repair", ui.Action.Text);
                ui.Press(ui.Action);
                ui.Until(() => ui.Action.Text == "Launch", "the repair finished", Long);
                Assert.True(File.Exists(Path.Combine(installed, "content", "lore.txt")));
            }
        }
        finally { Environment.SetEnvironmentVariable(PauseAfter, null); }
    }

    [Fact]
    public async Task ChooseLocationInstallMoveStopAndUninstall()
    {
        await using var served = await Served.StartAsync();
        // Clears any value an earlier test in the same process left set.
        Environment.SetEnvironmentVariable(PauseAfter, null);
        // Creates the folder under the served folder and returns its full path.
        string Folder(string name) => Directory.CreateDirectory(Path.Combine(served.Folder, name)).FullName;
        var chosen = Folder("chosen");
        using var ui = new Launcher(served);
        ui.SignIn();
        ui.AcceptAgreement();

        ui.Press(ui.FolderButton);
        var dialog = Find<FileDialog>(ui.Scene)!;
        Assert.Equal("Choose Install Location", dialog.Title);
        ui.ChooseDir(dialog, chosen);
        Assert.Equal("Install location changed", ui.Status);
        // The shown location is chosen/Culture, the same folder FolderFor builds.
        Assert.Contains(Path.Combine(chosen, "Culture"), ui.Location.Text);

        ui.Press(ui.Action);
        ui.Until(() => ui.Action.Text == "Launch", "installed in the chosen folder", Long);
        // The install lands in series 1 of the chosen product folder.
        Assert.True(File.Exists(Path.Combine(chosen, "Culture", "1", "culture.sh")));

        var moved = Folder("moved");
        ui.Press(ui.Link("Move"));
        Assert.Equal("Move Culture To", dialog.Title);
        ui.ChooseDir(dialog, moved);
        ui.Until(() => ui.Status.StartsWith("Culture moved to ") && ui.Link("Move") is { Text: "Move" }, "the move finished", Long);
        Assert.Equal("Culture moved to " + Path.Combine(moved, "Culture"), ui.Status);
        Assert.True(File.Exists(Path.Combine(moved, "Culture", "1", "culture.sh")));
        // The move leaves no series folder behind at the previous location.
        Assert.False(Directory.Exists(Path.Combine(chosen, "Culture", "1")));

        var third = Folder("third");
        // The file list before the stopped move, to compare afterwards.
        var files = Directory.GetFiles(Path.Combine(moved, "Culture"), "*", SearchOption.AllDirectories).Order().ToArray();
        ui.Press(ui.Link("Move"));
        ui.ChooseDir(dialog, third);
        var stop = ui.Link("Stop Moving");
        ui.Press(stop);
        ui.Until(() => ui.Status == "Move stopped. Nothing was moved", "the move stopped", Long);
        Assert.Equal("Move", stop.Text);
        // Stopping leaves every file where it was and creates nothing under third.
        Assert.Equal(files, Directory.GetFiles(Path.Combine(moved, "Culture"), "*", SearchOption.AllDirectories).Order());
        Assert.False(Directory.Exists(Path.Combine(third, "Culture")));
        Assert.Equal("Launch", ui.Action.Text);

        ui.Press(ui.Link("Uninstall"));
        ui.Confirm(ui.Dialog("Confirm"));
        ui.Until(() => ui.Status == "Culture 1.1.0 uninstalled", "uninstalled");
        Assert.False(Directory.Exists(Path.Combine(moved, "Culture", "1")));
        Assert.Equal("Install", ui.Action.Text);
    }

    [Fact]
    public async Task CheckForUpdatesMinimiseAndClose()
    {
        await using var served = await Served.StartAsync();
        using var ui = new Launcher(served);
        ui.SignIn();
        ui.Press(ui.Link("Check for updates"));
        ui.Until(() => ui.Status == "Up to date", "the check for updates");

        ui.Press(ui.WindowButton("Minimise"));
        // Minimise changes the scene window's mode to Minimized.
        Assert.Equal(Godot.Window.ModeEnum.Minimized, ((Control)ui.Scene).GetWindow().Mode);

        ui.Press(ui.WindowButton("Close"));
        // Runs frames until Short passes or the session ends; then the exit code must be 0.
        ui.Session.RunUntil(() => false, Short);
        Assert.Equal(0, ui.Session.ExitCode);
    }

    [Fact]
    public async Task OfflineStartShowsTheCachedCatalogue()
    {
        // Not await using, because the server is stopped halfway and cleanup depends on whether it
        // still runs.
        var served = await Served.StartAsync();
        var running = true;
        try
        {
            using (var ui = new Launcher(served))
                Assert.Equal("Local test service", ui.Status);
            // Only the server is stopped; the folder and HTTP client stay for the second window.
            await served.Server.DisposeAsync();
            running = false;
            using (var ui = new Launcher(served))
            {
                ui.Until(() => ui.Status == "Offline", "the cached catalogue");
                Assert.NotNull(ui.Row("Sample Pack"));
                // Offline, Sign in is shown but disabled.
                Assert.True(ui.SignInButton is { Visible: true, Text: "Sign in", Disabled: true });
            }
        }
        finally
        {
            // A still-running instance disposes everything; otherwise the HTTP client and folder
            // are released on their own.
            if (running) await served.DisposeAsync();
            else
            {
                served.Http.Dispose();
                // An IOException from deleting the folder is ignored.
                try { Directory.Delete(served.Folder, recursive: true); } catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// Depth-first, parent before children; a node queued for deletion is skipped together with its
    /// subtree.
    /// </summary>
    static IEnumerable<T> All<T>(Node root) where T : Node
    {
        foreach (var child in root.GetChildren())
        {
            if (child.IsQueuedForDeletion()) continue;
            if (child is T found) yield return found;
            foreach (var inner in All<T>(child)) yield return inner;
        }
    }

    /// <summary>
    /// The first match in All's order, or null; a null match accepts any node of type T.
    /// </summary>
    static T? Find<T>(Node root, Func<T, bool>? match = null) where T : Node =>
        All<T>(root).FirstOrDefault(n => match?.Invoke(n) ?? true);

    /// <summary>One launcher window on the stand-in, started against the served replacement.</summary>
    sealed class Launcher : IDisposable
    {
        public HostSession Session { get; }
        public Button SignInButton { get; }

        public Launcher(Served served)
        {
            LauncherTests.Isolate(served);
            // Arguments after "--" go to the launcher, here the service URL.
            Session = HostSession.Start(["--headless", "--", "--service=" + served.Base]);
            Until(() => Row("Culture") != null, "the catalogue listed");
            // The exact-type check excludes Button subclasses such as WindowButton.
            SignInButton = Find<Button>(Scene, b => b.GetType() == typeof(Button) && b.Text == "Sign in")!;
        }

        public Node Scene => Session.Scene;

        /// <summary>The status line: the first label of the stack that holds the transfer line.</summary>
        public string Status => All<VBoxContainer>(Scene).First(v => v.GetChildren().Any(c => c is TransferLine))
            .GetChildren().OfType<Label>().First().Text;

        /// <summary>The action button: the one plain, unflat button in the action row.</summary>
        public Button Action => Find<HFlowContainer>(Scene)!.GetChildren().OfType<Button>()
            .First(b => b.GetType() == typeof(Button) && !b.Flat);

        public VersionSelect Offers => Find<VersionSelect>(Scene)!;
        public WindowButton Gear => WindowButton("Settings");
        /// <summary>
        /// The window button whose tooltip is none of the three fixed ones.
        /// </summary>
        public WindowButton FolderButton => Find<WindowButton>(Scene, b => b.TooltipText is not ("Settings" or "Close" or "Minimise"))!;
        /// <summary>
        /// The first label in the row that holds the folder button.
        /// </summary>
        public Label Location => All<HBoxContainer>(Scene).First(h => h.GetChildren().Contains(FolderButton))
            .GetChildren().OfType<Label>().First();

        /// <summary>
        /// Product rows are toggle-mode buttons whose text is the product's name.
        /// </summary>
        public Button? Row(string name) => Find<Button>(Scene, b => b.ToggleMode && b.Text == name);
        public WindowButton WindowButton(string tooltip) => Find<WindowButton>(Scene, b => b.TooltipText == tooltip)
            ?? throw new InvalidOperationException("No window button " + tooltip);
        public Button Link(string text) => Find<Button>(Scene, b => b.Text == text)
            ?? throw new InvalidOperationException("No button " + text);
        public ConfirmationDialog Dialog(string title) => Find<ConfirmationDialog>(Scene, d => d.Title == title)
            ?? throw new InvalidOperationException("No dialog " + title);

        /// <summary>
        /// Fails with the status line and action text when the timeout passes first.
        /// </summary>
        public void Until(Func<bool> done, string what, TimeSpan? timeout = null) =>
            Assert.True(Session.RunUntil(done, timeout ?? Short),
                $"Timed out waiting for {what}: status '{Status}', action '{Action.Text}'");

        /// <summary>A click: only a shown, enabled button takes it.</summary>
        public void Press(BaseButton button)
        {
            // The message shows the button's text, or its tooltip for window buttons.
            Assert.True(button.Visible && !button.Disabled, $"{button.GetType().Name} '{(button as Button)?.Text}{button.TooltipText}' cannot be pressed");
            button.EmitSignal(BaseButton.SignalName.Pressed);
        }

        /// <summary>Presses the open menu's item whose text starts with the given words.</summary>
        public void Choose(string item)
        {
            // Only a BlurMenu counts as an open menu.
            var menu = Find<BlurMenu>(Scene) ?? throw new InvalidOperationException("No menu is open");
            Press(Find<Button>(menu, b => b.Text.StartsWith(item)) ?? throw new InvalidOperationException("No menu item " + item));
        }

        /// <summary>OK on a dialog: Godot hides it, then emits confirmed.</summary>
        public void Confirm(AcceptDialog dialog)
        {
            Assert.True(dialog.Visible, dialog.Title + " is not shown");
            dialog.Hide();
            dialog.EmitSignal(AcceptDialog.SignalName.Confirmed);
        }

        public void ChooseDir(FileDialog dialog, string path)
        {
            Assert.True(dialog.Visible, dialog.Title + " is not shown");
            // Hides the dialog, then emits DirSelected with the path, as a picked folder does.
            dialog.Hide();
            dialog.EmitSignal(FileDialog.SignalName.DirSelected, path);
        }

        /// <summary>Signs in through the stand-in browser; the patron account then gets the agreement offered.</summary>
        public void SignIn()
        {
            Press(SignInButton);
            // Signed in once the Sign in button is hidden and the agreement dialog shows.
            Until(() => !SignInButton.Visible && Dialog("Calrotro Access Agreement").Visible, "signed in with the agreement offered");
        }

        public void AcceptAgreement()
        {
            Confirm(Dialog("Calrotro Access Agreement"));
            // Accepted once the status says so and Install is enabled.
            Until(() => Status == "Agreement accepted" && Action is { Text: "Install", Disabled: false }, "the agreement accepted");
        }

        /// <summary>
        /// Disposing the session ends the launcher window.
        /// </summary>
        public void Dispose() => Session.Dispose();
    }
}
