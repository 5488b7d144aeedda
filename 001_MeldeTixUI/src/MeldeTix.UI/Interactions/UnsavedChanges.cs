using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;

namespace MeldeTix.UI.Interactions;

/// <summary>
/// Per-container unsaved-changes tracking. Put <c>interactions:UnsavedChanges.Track="True"</c> on
/// any container (a window or an edit page) and every edit inside it — any TextBox,
/// NumericUpDown, toggle/checkbox, ComboBox or Slider change — sets its
/// <see cref="HasChangesProperty"/> flag, no per-control wiring required.
///
/// Specifics (so a handler never has to repeat any of this):
///   • Changes inside a <c>Ignore="True"</c> subtree (fixed, non-editable info rows) don't mark;
///   • Text changes of read-only text boxes don't mark;
///   • when the container loads, its own initial value assignments (constructor seeding,
///     data binding) are ignored — a container should still call <see cref="Reset"/> after an
///     intentional save.
/// </summary>
public static class UnsavedChanges
{
	public static readonly AttachedProperty<bool> TrackProperty =
		AvaloniaProperty.RegisterAttached<Control, bool>("Track", typeof(UnsavedChanges));

	public static readonly AttachedProperty<bool> IgnoreProperty =
		AvaloniaProperty.RegisterAttached<Control, bool>("Ignore", typeof(UnsavedChanges));

	public static readonly AttachedProperty<bool> HasChangesProperty =
		AvaloniaProperty.RegisterAttached<Control, bool>("HasChanges", typeof(UnsavedChanges));

	/// <summary>Container-level save callback: when set, leaving the container with unsaved
	/// changes offers Save / Don't save / Cancel and runs it on Save. Containers without one
	/// fall back to a confirmation dialog (Don't save / Cancel).</summary>
	public static readonly AttachedProperty<Func<Task>?> SaveActionProperty =
		AvaloniaProperty.RegisterAttached<Control, Func<Task>?>("SaveAction", typeof(UnsavedChanges));

	/// <summary>Set once a container's initial layout pass is done: before it, the page's own
	/// data assignments are seeding, not edits.</summary>
	static readonly AttachedProperty<bool> ArmedProperty =
		AvaloniaProperty.RegisterAttached<Control, bool>("Armed", typeof(UnsavedChanges));

	static UnsavedChanges()
	{
		TrackProperty.Changed.AddClassHandler<Control>((c, e) =>
		{
			// Turning Track off only removes the handlers. Armed and HasChanges keep their current
			// values.
			if (e.GetNewValue<bool>()) Attach(c); else Detach(c);
		});
	}

	public static bool GetTrack(Control c) => c.GetValue(TrackProperty);
	public static void SetTrack(Control c, bool value) => c.SetValue(TrackProperty, value);
	public static bool GetIgnore(Control c) => c.GetValue(IgnoreProperty);
	public static void SetIgnore(Control c, bool value) => c.SetValue(IgnoreProperty, value);
	public static bool GetHasChanges(Control c) => c.GetValue(HasChangesProperty);
	public static void SetHasChanges(Control c, bool value) => c.SetValue(HasChangesProperty, value);
	public static Func<Task>? GetSaveAction(Control c) => c.GetValue(SaveActionProperty);
	public static void SetSaveAction(Control c, Func<Task>? value) => c.SetValue(SaveActionProperty, value);

	/// <summary>True if the nearest tracked container containing <paramref name="anywhere"/> has
	/// unsaved changes (or <paramref name="anywhere"/> itself is the tracked container).</summary>
	public static bool HasChanges(Control anywhere)
	{
		var container = FindContainer(anywhere);
		return container != null && GetHasChanges(container);
	}

	/// <summary>Clears the unsaved flag on the tracked container (or ancestor container).
	/// Call after saving or deliberately discarding.</summary>
	public static void Reset(Control anywhere)
	{
		var container = FindContainer(anywhere);
		if (container != null) SetHasChanges(container, false);
	}

	/// <summary>Marks the tracked container (or an ancestor container) of <paramref name="anywhere"/>
	/// as having unsaved changes. For programmatic edits no control gets wired (e.g. repositioning
	/// a window via its parent instead of moving the window itself).</summary>
	public static void Mark(Control anywhere)
	{
		var container = FindContainer(anywhere);
		// Programmatic marks follow the same rule as edits: they are dropped until the container
		// is armed.
		if (container != null && container.GetValue(ArmedProperty) && !GetHasChanges(container))
			SetHasChanges(container, true);
	}

	/// <summary>Asks before leaving a tracked container that has unsaved changes — anywhere in
	/// the app, e.g. from a window's Closing guard. Returns true if OK to leave: no changes,
	/// the user chose not to save, or the container has a <see cref="SaveActionProperty"/>
	/// and the user chose Save.</summary>
	public static async Task<bool> ConfirmLeaveAsync(Control anywhere,
		string title = "Save your changes?",
		string message = "Some changes aren't saved yet.")
	{
		var container = FindContainer(anywhere);
		if (container == null || !GetHasChanges(container)) return true;
		var save = GetSaveAction(container);
		if (save == null)
		{
			return await DialogService.Instance.ConfirmDestructiveAsync(title, message, "Don't save", "Cancel");
		}
		switch (await DialogService.Instance.SaveChangesAsync(title, message, "Save", "Don't save", "Cancel"))
		{
			case SaveChangesResult.Save:
				// The flag is cleared only after the save completes. If save throws, the flag
				// stays set and the exception reaches the caller.
				await save();
				SetHasChanges(container, false);
				return true;
			case SaveChangesResult.Discard:
				SetHasChanges(container, false);
				return true;
			default:
				return false;
		}
	}

	/// <summary>Save / Don't save / Cancel prompt for a named item, where <paramref name="save"/>
	/// is the caller's own save step. Returns true when the caller may switch away: the user
	/// didn't save, or the save succeeded.</summary>
	public static async Task<bool> ConfirmLeaveAsync(string? name, Func<Task<bool>> save)
	{
		// A null or whitespace-only name falls back to the generic title.
		var title = string.IsNullOrWhiteSpace(name) ? "Save your changes?" : $"Save changes to {name.Trim()}?";
		// On Save, the result is the caller's own save outcome, so a save that returns false keeps
		// the user where they are.
		return await DialogService.Instance.SaveChangesAsync(title, "If you don't save, your changes are lost.",
			"Save", "Don't save", "Cancel") switch
		{
			SaveChangesResult.Save => await save(),
			SaveChangesResult.Discard => true,
			_ => false,
		};
	}

	static Control? FindContainer(Control from)
	{
		// The search includes the control itself and stops at the nearest tracked container. An
		// outer tracked container still gets marked by its own handlers, because bubbled edits
		// reach it too.
		var c = from.GetSelfAndVisualAncestors().OfType<Control>().FirstOrDefault(GetTrack);
		if (c == null && !GetTrack(from)) return null;
		return c ?? from;
	}

	static void Attach(Control c)
	{
		// handledEventsToo lets the container still see changes that an editing control has
		// already marked handled. Bubble routing is what carries each edit from the inner control
		// up to the container that owns these handlers.
		c.AddHandler(TextBox.TextChangedEvent, OnTextChanged, RoutingStrategies.Bubble, handledEventsToo: true);
		c.AddHandler(ToggleButton.IsCheckedChangedEvent, OnChanged, RoutingStrategies.Bubble, handledEventsToo: true);
		c.AddHandler(SelectingItemsControl.SelectionChangedEvent, OnSelectionChanged, RoutingStrategies.Bubble, handledEventsToo: true);
		// NumericUpDown raises its own routed ValueChanged event, separate from RangeBase's.
		c.AddHandler(NumericUpDown.ValueChangedEvent, OnChanged, RoutingStrategies.Bubble, handledEventsToo: true);
		c.AddHandler(RangeBase.ValueChangedEvent, OnRangeChanged, RoutingStrategies.Bubble, handledEventsToo: true);
		c.Loaded += OnContainerLoaded;
		// Loaded won't fire again for a container that is already loaded when Track is turned on,
		// so it is armed here instead.
		if (c.IsLoaded) Arm(c);
	}

	static void Detach(Control c)
	{
		c.RemoveHandler(TextBox.TextChangedEvent, OnTextChanged);
		c.RemoveHandler(ToggleButton.IsCheckedChangedEvent, OnChanged);
		c.RemoveHandler(SelectingItemsControl.SelectionChangedEvent, OnSelectionChanged);
		c.RemoveHandler(NumericUpDown.ValueChangedEvent, OnChanged);
		c.RemoveHandler(RangeBase.ValueChangedEvent, OnRangeChanged);
		c.Loaded -= OnContainerLoaded;
	}

	static void OnContainerLoaded(object? sender, RoutedEventArgs e)
	{
		if (sender is Control c) Arm(c);
	}

	/// <summary>Count this container's edits once its initial layout work is done: page data
	/// assignments during that time are seeding, not user changes.</summary>
	static void Arm(Control c) => Dispatcher.UIThread.Post(
		() =>
		{
			// Background priority runs this after layout and the higher-priority binding updates
			// queued during load, so their value changes arrive while still unarmed and are
			// dropped.
			c.SetValue(ArmedProperty, true);
			// Every Loaded re-arms and clears the flag, so a container that is unloaded and loaded
			// again starts out with no changes.
			SetHasChanges(c, false);
		}, DispatcherPriority.Background);

	static void OnTextChanged(object? sender, TextChangedEventArgs e)
	{
		// Read-only boxes only ever change programmatically.
		if (e.Source is TextBox b && b.IsReadOnly) return;
		Mark(sender, e.Source);
	}

	/// <summary>Only ComboBox selection changes mark; other selecting controls (lists) don't.</summary>
	static void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
	{
		// The source is the control that raised the change, while the sender is the container.
		if (e.Source is ComboBox)
			Mark(sender, e.Source);
	}

	/// <summary>Only Slider value changes mark; other range controls (scroll bars) don't.</summary>
	static void OnRangeChanged(object? sender, RangeBaseValueChangedEventArgs e)
	{
		if (e.Source is Slider)
			Mark(sender, e.Source);
	}

	/// <summary>Mark tracked container unless the changed control (or any ancestor, up to the
	/// tracked one) is flagged Ignore. Walks from the source up to the tracked container, so a
	/// match anywhere in between cancels the whole mark.</summary>
	static void OnChanged(object? sender, RoutedEventArgs e) => Mark(sender, e.Source);
	static void Mark(object? container, object? source)
	{
		// The sender is the tracked container the handler was added to, not the edited control.
		// Nothing is counted until the container has been armed.
		if (container is not Control c || !c.GetValue(ArmedProperty)) return;
		if (source is Visual v)
			foreach (var a in v.GetSelfAndVisualAncestors())
			{
				// The walk stops at the container, so an Ignore on the container itself or on
				// anything above it never suppresses a mark.
				if (a == c) break;
				if (a is Control ctl && GetIgnore(ctl)) return;
			}
		if (!GetHasChanges(c)) SetHasChanges(c, true);
	}
}
