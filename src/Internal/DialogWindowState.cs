/*
 * Holds the modal state of one window: its root view session and root dialog host, its open dialog
 * sessions in order, and its busy hosts. ResolveTopWindowAsync follows window-presented dialogs to
 * the innermost live window. IsCovered and VerifyAvailable reject interactions that would overlap
 * an unrelated dialog. ClosePopups shuts open drop-downs, popups, context menus and flyouts under
 * a control.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;

namespace Ixvidor.Avalonia.Internal;

internal sealed class DialogWindowState(Window window)
{
	public Window Window { get; } = window;
	public ViewSession? Root { get; set; }
	public DialogHost? RootHost { get; set; }
	public List<DialogSession> Dialogs { get; } = [];
	public List<BusyHost> BusyHosts { get; } = [];

	public void RefreshBusyHosts()
	{
		// A snapshot is iterated, so BusyHosts can change during Refresh without breaking
		// enumeration.
		foreach (var host in BusyHosts.ToArray())
			host.Refresh();
	}

	public async Task<DialogWindowState> ResolveTopWindowAsync(
		ViewSession owner,
		CancellationToken interactionToken,
		CancellationToken cancellationToken)
	{
		var current = this;

		while (true)
		{
			var top = current.Dialogs.LastOrDefault(
				dialog => dialog.Presentation == DialogPresentation.Window && dialog.Session != null
			);

			if (top == null)
				return current;

			if (!top.Ending)
			{
				current = top.Session!.WindowState;
				continue;
			}

			// When the owner belongs to the ending dialog, it is not made to wait for that dialog
			// to stop.
			if (owner.IsWithin(top.Session!))
				return current;

			cancellationToken.ThrowIfCancellationRequested();
			interactionToken.ThrowIfCancellationRequested();
			owner.Lifetime.ThrowIfCancellationRequested();

			using var linked = CancellationTokenSource.CreateLinkedTokenSource(
				[cancellationToken, interactionToken, owner.Lifetime]
			);

			try
			{
				await top.Stopped.WaitAsync(linked.Token);
			}
			catch (OperationCanceledException) when (linked.IsCancellationRequested)
			{
				// Throws the cancellation of the source token that caused the stop, rather than
				// that of the linked token.
				cancellationToken.ThrowIfCancellationRequested();
				interactionToken.ThrowIfCancellationRequested();
				owner.Lifetime.ThrowIfCancellationRequested();
				throw;
			}
			catch (Exception) when (!linked.IsCancellationRequested)
			{
			}

			// Once the dialog stops, or its stop fails without cancellation, the walk restarts
			// from this window because the dialog chain may have changed.
			current = this;
		}
	}

	public bool IsCovered(ViewSession owner)
	{
		// A dialog covers the owner unless the owner is within its session, and only when it is
		// window-presented, sits on RootHost or its host contains the owner's view.
		return Dialogs.Any(
			dialog =>
				!owner.IsWithin(dialog.Session)
				&& (
					dialog.Presentation == DialogPresentation.Window
					|| dialog.Host == RootHost
					|| dialog.Host!.IsVisualAncestorOf(owner.View)
				)
		);
	}

	public void VerifyAvailable(
		ViewSession owner,
		DialogHost? host,
		bool frameworkInteraction
	)
	{
		// Framework interactions skip these two checks but still fail on a window-presented dialog
		// or an ending one on an overlapping host.
		if (!frameworkInteraction && IsCovered(owner))
			throw new InvalidOperationException(
				"The dialog source is covered by another modal interaction."
			);

		if (host == null && Dialogs.Count > 0 && !frameworkInteraction && !Dialogs.Any(dialog => owner.IsWithin(dialog.Session)))
			throw new InvalidOperationException(
				"A window-wide dialog cannot interrupt unrelated local interactions."
			);

		foreach (var dialog in Dialogs)
		{
			if (dialog.Presentation == DialogPresentation.Window)
				throw new InvalidOperationException(
					"The owning window already has a modal dialog."
				);

			// A window-wide request (null host) collides with dialogs on RootHost; a local one
			// collides with the same host or any host nested inside or around it.
			if (
				host == null
					? dialog.Host == RootHost
					: dialog.Host == host
						|| dialog.Host!.IsVisualAncestorOf(host)
						|| host.IsVisualAncestorOf(dialog.Host!)
			)
			{
				if (
					(
						!owner.IsWithin(dialog.Session)
						&& !frameworkInteraction
					)
					|| dialog.Ending
				)
				{
					throw new InvalidOperationException(
						"The dialog host is occupied by an unrelated interaction."
					);
				}
			}
		}
	}

	public static void ClosePopups(Control content)
	{
		foreach (var element in content.GetVisualDescendants()
			.OfType<Control>()
			.Concat(content.GetLogicalDescendants().OfType<Control>())
			.Prepend(content)
			.Distinct()
			.ToArray())
		{
			if (element is ComboBox comboBox)
				comboBox.IsDropDownOpen = false;

			if (element is Popup popup)
				popup.IsOpen = false;

			element.ContextMenu?.Close();
			element.ContextFlyout?.Hide();
		}
	}
}
