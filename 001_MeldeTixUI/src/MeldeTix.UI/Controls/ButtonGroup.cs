using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using System.Timers;
using System.Collections.Generic;
using System.Net.Http;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Container that groups button children into a segmented / split-button look.
/// No visual tree of its own — styles target the bg-first/bg-middle/bg-last/bg-only
/// classes which are toggled on children.
/// </summary>
public partial class ButtonGroup : StackPanel
{
    /// <summary>
    /// A button carrying any of these classes counts as explicitly styled and keeps its look.
    /// DefaultChildClass is included, so a child tagged once is skipped on later passes.
    /// </summary>
    public static readonly string[] StyleClasses
        = { "Primary", "Secondary", DefaultChildClass, "Text", "Destructive",
            "ActionCard", "IconOutline", "IconTransparent", "IconTransparentSm",
            "DestructiveIcon" };

    /// <summary>
    /// When true, this group paints its own background behind its
    /// children.
    /// </summary>
    public static readonly StyledProperty<bool> OpaqueProperty =
        AvaloniaProperty.Register<ButtonGroup, bool>(nameof(Opaque), false);

    public bool Opaque
    {
        get => GetValue(OpaqueProperty);
        set => SetValue(OpaqueProperty, value);
    }

    static ButtonGroup()
    {
        // Horizontal with zero spacing places the children edge to edge, which the joined segment
        // styles rely on.
        OrientationProperty.OverrideDefaultValue<ButtonGroup>(Orientation.Horizontal);
        SpacingProperty.OverrideDefaultValue<ButtonGroup>(0);

        // The constructor sets the pseudo-classes for the initial orientation; this handler keeps
        // them in step with later changes.
        OrientationProperty.Changed.AddClassHandler<ButtonGroup>(
            (g, _) => g.ApplyOrientationClass());
    }

    public ButtonGroup()
    {
        ApplyOrientationClass();
        Children.CollectionChanged += (_, _) =>
        {
            // Handlers are rewired before positions are recomputed, so a newly added child's
            // visibility changes are tracked as well.
            RewireVisibilityHandlers();
            UpdateChildPositionClasses();
        };
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // This runs on every measure pass, so children added by any route get tagged before
        // layout. The default class is assigned before the position classes are refreshed.
        EnsureDefaultChildClasses();
        UpdateChildPositionClasses();
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Assign DefaultChildClass to direct children whose exact type is Button,
    /// ToggleButton or RepeatButton and that carry none of the known style
    /// classes. An explicitly tagged child is left untouched, and other
    /// children are never considered. Idempotent — after the first assignment
    /// the child is no longer class-less, so later measure passes skip it.
    /// </summary>
    private void EnsureDefaultChildClasses()
    {
        foreach (var child in Children)
        {
            // Only the exact types are tagged; derived button types are not.
            var childType = child.GetType();
            bool isButtonLike = childType == typeof(Button)
                                || childType == typeof(ToggleButton)
                                || childType == typeof(RepeatButton);
            if (!isButtonLike)
            {
                continue;
            }

            bool alreadyTagged = false;
            foreach (var styleClass in StyleClasses)
            {
                if (child.Classes.Contains(styleClass))
                {
                    alreadyTagged = true;
                    break;
                }
            }

            if (!alreadyTagged)
            {
                child.Classes.Add(DefaultChildClass);
            }
        }
    }

    private void ApplyOrientationClass()
    {
        PseudoClasses.Set(":vertical", Orientation == Orientation.Vertical);
        PseudoClasses.Set(":horizontal", Orientation == Orientation.Horizontal);
    }

    /// <summary>
    /// Holds the children that have a handler attached, so each child is subscribed at most once
    /// and removed children can be unsubscribed.
    /// </summary>
    private System.Collections.Generic.HashSet<Avalonia.Controls.Control> _visibilityWatched
        = new System.Collections.Generic.HashSet<Avalonia.Controls.Control>();

    private void RewireVisibilityHandlers()
    {
        // Drop stale handlers for removed children.
        foreach (var w in new System.Collections.Generic.List<Avalonia.Controls.Control>(_visibilityWatched))
        {
            if (!Children.Contains(w))
            {
                w.PropertyChanged -= OnChildPropertyChanged;
                // The loop walks a copy of the set, because removing from the set while
                // enumerating it would throw.
                _visibilityWatched.Remove(w);
            }
        }
        foreach (var c in Children)
        {
            // Add returns false for a child that is already watched, which prevents a second
            // subscription.
            if (_visibilityWatched.Add(c))
            {
                c.PropertyChanged += OnChildPropertyChanged;
            }
        }
    }

    private void OnChildPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Avalonia.Visual.IsVisibleProperty)
        {
            UpdateChildPositionClasses();
        }
    }

    /// <summary>
    /// Marks every child with bg-child and the visible children with
    /// bg-first/bg-middle/bg-last/bg-only according to their position.
    /// </summary>
    private void UpdateChildPositionClasses()
    {
        // Reset all position classes
        foreach (var c in Children)
        {
            c.Classes.Set("bg-first", false);
            c.Classes.Set("bg-middle", false);
            c.Classes.Set("bg-last", false);
            c.Classes.Set("bg-only", false);
            // Hidden children also get bg-child, but they never get a position class.
            c.Classes.Set("bg-child", true);
        }

        // Visible children only — hidden children should not break the chain
        var visible = new System.Collections.Generic.List<StyledElement>();
        foreach (var c in Children)
        {
            if (c.IsVisible)
            {
                visible.Add(c);
            }
        }

        // With 3 visible children they become first, middle and last. With 1 the child is only.
        // With 0 the loop does nothing and every position class stays cleared.
        int n = visible.Count;
        for (int i = 0; i < n; ++i)
        {
            var isFirst = (i == 0);
            var isLast = (i == n - 1);
            var isOnly = isFirst && isLast;
            visible[i].Classes.Set("bg-first", isFirst && !isOnly);
            visible[i].Classes.Set("bg-last",  isLast  && !isOnly);
            visible[i].Classes.Set("bg-middle", !isFirst && !isLast);
            visible[i].Classes.Set("bg-only",  isOnly);
        }
    }
}
