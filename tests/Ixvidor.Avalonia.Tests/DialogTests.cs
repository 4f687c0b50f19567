/*
 * Drives the dialog service end to end on the headless platform: each test starts the desktop
 * application through Run and works from the shell's view model, showing dialogs and answering
 * them either by simulated mouse and keys or by calling the dialog's own request methods. Dialog
 * view models are reached through the probe's Dialogs list and windows through WindowTracker,
 * which keeps them in opening order. Because NextDialog waits for an exact count, each test passes
 * 1, 2, 3 in turn as it opens dialogs one after another.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Xunit;
using static Ixvidor.Avalonia.Tests.TestDesktop;

namespace Ixvidor.Avalonia.Tests;

public sealed class DialogTests
{
    /// <summary>
    /// Polls until the probe's list has exactly count entries and returns the last one. For
    /// example, after two dialogs, passing 3 waits for the third. If an unexpected extra dialog
    /// appears, equality never holds and Until times out after its 500 polls of 10 ms.
    /// </summary>
    private static async Task<DialogViewModel> NextDialog(Probe probe, int count)
    {
        await Until(() => probe.Dialogs.Count == count, "the dialog to open");
        return probe.Dialogs[count - 1];
    }

    /// <summary>
    /// The tracker appends windows as they open and drops them as they close, so the last entry is
    /// the newest window still open, which is the dialog just awaited.
    /// </summary>
    private static Window DialogWindow() => WindowTracker.Windows.Last();

    [AvaloniaFact]
    public void AWindowDialogGetsItsInputAndReturnsTheValueItClosesWith()
    {
        Run(async shell =>
        {
            var shown = shell.Dialogs.ShowAsync<DialogViewModel, string>("input");
            var dialog = await NextDialog(shell.Probe, 1);
            var window = DialogWindow();
            Assert.IsType<DialogView>(window.Content);
            Assert.Equal("input", dialog.Dialog.GetInput<string>());

            // The dialog was shown for a string result, so closing with an int is rejected
            // outright rather than refused.
            Assert.Throws<ArgumentException>(() => dialog.Dialog.RequestClose(42));
            dialog.AllowClose = false;
            dialog.Dialog.RequestClose("refused");
            // A refused close leaves nothing to await, so a short wait gives any wrongly completed
            // close time to show before the task and window are checked.
            await Task.Delay(100);
            Assert.False(shown.IsCompleted);
            Assert.True(window.IsVisible);

            dialog.AllowClose = true;
            dialog.Dialog.RequestClose("value");
            var result = await shown;
            Assert.True(result.Accepted);
            Assert.Equal("value", result.Value);
            Assert.False(window.IsVisible);

            // The probe still holds the first dialog, so this second one is awaited with count 2.
            var cancelled = shell.Dialogs.ShowAsync<DialogViewModel, string>("input");
            (await NextDialog(shell.Probe, 2)).Dialog.RequestCancel();
            Assert.False((await cancelled).Accepted);

            // The window's own close button cancels.
            var closed = shell.Dialogs.ShowAsync<DialogViewModel>("input");
            await NextDialog(shell.Probe, 3);
            // Closes the window itself, bypassing the dialog's RequestClose and RequestCancel.
            DialogWindow().Close();
            Assert.False((await closed).Accepted);
        });
    }

    [AvaloniaFact]
    public void AnOverlayDialogCoversTheDialogHostAndTheOverlayOrEscapeCancelIt()
    {
        Run(async shell =>
        {
            var overlay = new DialogOptions { Presentation = DialogPresentation.Overlay };
            var root = Find<DialogHost>(shell.Window);

            var clicked = shell.Dialogs.ShowAsync<DialogViewModel>(options: overlay);
            var first = await NextDialog(shell.Probe, 1);
            // The view must sit under the window's root DialogHost itself, not under some other
            // host.
            Assert.Same(root, Find<DialogView>(root).FindAncestorOfType<DialogHost>());
            // The point near the window's corner lies outside the dialog's view, so the press
            // lands on the overlay, which cancels when CloseOnOverlayClick is left at its default.
            shell.Window.MouseDown(new Point(2, 2), MouseButton.Left);
            Assert.False((await clicked).Accepted);
            // A cancelled overlay dialog is removed from the visual tree, not just hidden.
            Assert.Empty(root.GetVisualDescendants().OfType<DialogView>());

            // Escape presses the view's cancel button.
            var escaped = shell.Dialogs.ShowAsync<DialogViewModel>(options: overlay);
            await NextDialog(shell.Probe, 2);
            // Focus starts in the dialog's view, and Tab goes round the dialog alone.
            var frame = Find<DialogFrame>(root);
            Assert.Same(Find<DialogView>(root).Content, shell.Window.FocusManager!.GetFocusedElement());
            // Each of four Tab presses must leave focus inside this dialog's frame, so focus
            // cannot escape into the page beneath.
            for (var i = 0; i < 4; i++)
            {
                shell.Window.KeyPress(Key.Tab, RawInputModifiers.None, PhysicalKey.Tab, null);
                Assert.Contains(frame, ((Visual)shell.Window.FocusManager.GetFocusedElement()!).GetVisualAncestors());
            }
            shell.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            Assert.False((await escaped).Accepted);
            Assert.Contains("dialog:cancel-button", shell.Probe.Events);

            // With both gestures off, neither cancels.
            var kept = shell.Dialogs.ShowMessageAsync("kept", DialogButtons.OkCancel,
                overlay with { CloseOnEscape = false, CloseOnOverlayClick = false });
            // A message has no DialogViewModel and so never reaches the probe; the test waits for
            // its control in the tree instead.
            await Until(() => root.GetVisualDescendants().OfType<DialogMessage>().Any(), "the message");
            shell.Window.MouseDown(new Point(2, 2), MouseButton.Left);
            shell.Window.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
            await Task.Delay(100);
            Assert.False(kept.IsCompleted);
            // Press runs the button's command with its parameter directly, without raising a
            // click.
            Press(Find<Button>(root, button => Equals(button.CommandParameter, DialogChoice.Ok)));
            Assert.Equal(DialogChoice.Ok, await kept);
        });
    }

    [AvaloniaFact]
    public void ANamedHostShowsADialogInsideThePageAndANestedDialogStacksOverItsParent()
    {
        Run(async shell =>
        {
            var page = (await shell.Navigator.NavigateAsync<PageViewModel>("Tabs", "a")).Page!;
            var model = (PageViewModel)page.View.DataContext!;
            // Hosts are resolved by name inside the page's view; an unknown name throws rather
            // than falling back to the window's host.
            var target = model.Dialogs.GetHost("PageHost");
            Assert.Throws<InvalidOperationException>(() => model.Dialogs.GetHost("Missing"));

            var outer = model.Dialogs.ShowAsync<DialogViewModel>(options: new DialogOptions { Host = target });
            var dialog = await NextDialog(shell.Probe, 1);
            var pageHost = Find<DialogHost>(page.View);
            Assert.Single(pageHost.GetVisualDescendants().OfType<DialogView>());

            // Shown from the outer dialog's own service without options, the nested dialog lands
            // in the same page host, giving two frames.
            var inner = dialog.Dialogs.ShowAsync<DialogViewModel>();
            var nested = await NextDialog(shell.Probe, 2);
            Assert.Equal(2, pageHost.GetVisualDescendants().OfType<DialogFrame>().Count());

            // The dialogs are closed innermost first, and each task completes as accepted once its
            // dialog closes with no value.
            nested.Dialog.RequestClose();
            Assert.True((await inner).Accepted);
            dialog.Dialog.RequestClose();
            Assert.True((await outer).Accepted);
            Assert.Empty(pageHost.GetVisualDescendants().OfType<DialogFrame>());
        });
    }

    [AvaloniaFact]
    public void MessagesShowTheirButtonsAndReturnTheOnePressed()
    {
        Run(async shell =>
        {
            async Task<T> Answer<T>(Task<T> shown, DialogChoice? press, string[] visible)
            {
                await Until(() => WindowTracker.Windows.Any(window => window.Content is DialogMessage), "the message window");
                var window = WindowTracker.Windows.Single(item => item.Content is DialogMessage);
                // Only visible buttons carrying a DialogChoice count, so choices a button set
                // hides are left out. Their labels are compared in tree order.
                var buttons = Find<DialogMessage>(window).GetVisualDescendants().OfType<Button>().Where(button => button.IsVisible && button.CommandParameter is DialogChoice).ToArray();
                Assert.Equal(visible, buttons.Select(button => (string)button.Content!));
                // A null press closes the window instead, which the OkCancel case expects to
                // answer Cancel.
                if (press is { } choice) Press(buttons.Single(button => Equals(button.CommandParameter, choice)));
                else window.Close();
                var answer = await shown;
                // The next call looks for a message window with Single, so this one must be gone
                // first.
                await Until(() => !window.IsVisible, "the message window to close");
                return answer;
            }

            Assert.Equal(DialogChoice.No, await Answer(shell.Dialogs.ShowMessageAsync("m", DialogButtons.YesNoCancel), DialogChoice.No, ["Cancel", "No", "Yes"]));
            Assert.Equal(DialogChoice.Cancel, await Answer(shell.Dialogs.ShowMessageAsync("m", DialogButtons.OkCancel), null, ["Cancel", "OK"]));
            Assert.Equal(DialogChoice.Ok, await Answer(shell.Dialogs.ShowMessageAsync("m"), DialogChoice.Ok, ["OK"]));
            // ConfirmAsync turns OK into true and Cancel into false.
            Assert.True(await Answer(shell.Dialogs.ConfirmAsync("sure?"), DialogChoice.Ok, ["Cancel", "OK"]));
            Assert.False(await Answer(shell.Dialogs.ConfirmAsync("sure?"), DialogChoice.Cancel, ["Cancel", "OK"]));

            var error = shell.Dialogs.ShowErrorAsync("broken");
            await Until(() => WindowTracker.Windows.Any(window => window.Content is DialogMessage), "the error window");
            var errorWindow = WindowTracker.Windows.Single(item => item.Content is DialogMessage);
            Assert.Equal("Error", errorWindow.Title);
            errorWindow.Close();
            await error;

            // A message that is only whitespace is rejected.
            await Assert.ThrowsAsync<ArgumentException>(() => shell.Dialogs.ShowMessageAsync(" "));
        });
    }

    [AvaloniaFact]
    public void RunAsyncShowsTheBusyIndicatorWhileTheOperationRuns()
    {
        Run(async shell =>
        {
            var indicator = Find<Border>(Find<BusyHost>(shell.Window), border => border.Name == "PART_BusyIndicator");
            Assert.False(indicator.IsVisible);
            // The operation stays pending until release completes it, so the indicator can be
            // observed mid-run.
            var release = new TaskCompletionSource();
            var running = shell.View.RunAsync(_ => release.Task);
            await Until(() => indicator.IsVisible, "the busy indicator");
            Assert.True(shell.View.Busy.IsBusy);
            release.SetResult();
            await running;
            Assert.False(indicator.IsVisible);

            // The failure comes after a yield, so it surfaces through the awaited task, and the
            // indicator must still be hidden afterwards.
            var failing = shell.View.RunAsync(async _ =>
            {
                await Task.Yield();
                throw new InvalidOperationException("failed");
            });
            await Assert.ThrowsAsync<InvalidOperationException>(() => failing);
            Assert.False(indicator.IsVisible);

            // A host taken out of the tree and put back shows the indicator again.
            var host = Find<BusyHost>(shell.Window);
            // Detaching the busy host from its DialogHost and attaching it again checks that the
            // indicator still works after the host re-enters the tree.
            var parent = (DialogHost)host.Parent!;
            parent.Content = null;
            parent.Content = host;
            var shownAgain = false;
            // Visibility is read from inside the operation, after a yield, while RunAsync is still
            // running.
            await shell.View.RunAsync(async _ =>
            {
                await Task.Yield();
                shownAgain = indicator.IsVisible;
            });
            Assert.True(shownAgain);
            Assert.False(indicator.IsVisible);
        });
    }
}
