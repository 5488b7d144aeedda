/*
 * Builds a preferences editor by reflecting over the public properties of UserPreferences that
 * carry a PreferenceAttribute, turning each bool, int or enum property into an editable item
 * grouped by the attribute's Group. Load reads current values from the shared
 * PreferencesService.Preferences into GroupsHost, and Save writes the edited item values back onto
 * that same object by reflection, so Save writes nothing until Load has filled GroupsHost. An
 * optional extra section from AdditionalSectionFactory is shown alongside, with HasExtraContent
 * tracking whether it is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using MeldeTix.UI.Core;
using ItemsControl = Avalonia.Controls.ItemsControl;

namespace MeldeTix.UI.Controls;

public partial class PreferencesControl : UserControl, IPreferenceSection
{
    public static readonly StyledProperty<object?> ExtraContentProperty =
        AvaloniaProperty.Register<PreferencesControl, object?>(nameof(ExtraContent));

    public object? ExtraContent
    {
        get => GetValue(ExtraContentProperty);
        private set => SetValue(ExtraContentProperty, value);
    }

    private bool _hasExtraContent;

    public static readonly DirectProperty<PreferencesControl, bool> HasExtraContentProperty =
        AvaloniaProperty.RegisterDirect<PreferencesControl, bool>(nameof(HasExtraContent), o => o._hasExtraContent);

    public bool HasExtraContent
    {
        get => _hasExtraContent;
        private set => SetAndRaise(HasExtraContentProperty, ref _hasExtraContent, value);
    }

    /// <summary>
    /// Content that is not a Control counts as absent, as does a hidden Control.
    /// </summary>
    private void UpdateHasExtraContent()
    {
        HasExtraContent = ExtraContent is Control extra && extra.IsVisible;
    }

    public PreferencesControl()
    {
        InitializeComponent();

        // The factory is called once per instance, here in the constructor.
        if (AdditionalSectionFactory != null)
        {
            ExtraContent = AdditionalSectionFactory();
            UpdateHasExtraContent();

            if (ExtraContent is Control extraControl)
            {
                // Keeps HasExtraContent in step when the extra control is shown or hidden after
                // construction.
                extraControl.PropertyChanged += (_, e) =>
                {
                    if (e.Property == Visual.IsVisibleProperty)
                    {
                        UpdateHasExtraContent();
                    }
                };
            }
        }
    }

    public void Load()
    {
        GroupsHost.ItemsSource = BuildGroups(PreferencesService.Preferences);
    }

    public void Save()
    {
        // Guards against Save being called before Load.
        if (GroupsHost.ItemsSource is not List<PreferenceGroupItem> groups)
        {
            return;
        }

        var prefs = PreferencesService.Preferences;

        foreach (var item in groups.SelectMany(g => g.Items))
        {
            switch (item)
            {
                case BoolPreferenceItem b:
                    b.Property.SetValue(prefs, b.Value);
                    break;
                // Enum items with no selection are skipped, so the property keeps its old value;
                // otherwise the chosen name is parsed back into the property's own enum type.
                case EnumPreferenceItem e when e.SelectedOption != null:
                    e.Property.SetValue(prefs, Enum.Parse(e.Property.PropertyType, e.SelectedOption));
                    break;
                case IntPreferenceItem i:
                    // decimal.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4.
                    i.Property.SetValue(prefs, (int)decimal.Round(i.Value));
                    break;
            }
        }
    }

    private List<PreferenceGroupItem> BuildGroups(UserPreferences prefs)
    {
        // Properties marked HideWhenBeta are dropped in beta builds, and RequiresProjectManager
        // ones are kept only when the callback exists and returns true. Sorting by Order before
        // grouping means groups appear in the order of their lowest-Order member, and items within
        // a group stay sorted.
        var properties = typeof(UserPreferences).GetProperties(BindingFlags.Instance | BindingFlags.Public)
            .Select(p => (Property: p, Attr: p.GetCustomAttribute<PreferenceAttribute>()))
            .Where(x => x.Attr != null)
            .Select(x => (x.Property, Attr: x.Attr!))
            .Where(x => !x.Attr.HideWhenBeta || !AppInfo.IsBeta)
            .Where(x => !x.Attr.RequiresProjectManager || RequiresProjectManagerCallback?.Invoke() == true)
            .OrderBy(x => x.Attr.Order)
            .ToList();

        var result = new List<PreferenceGroupItem>();

        foreach (var group in properties.GroupBy(x => x.Attr.Group))
        {
            // The group description comes from the attribute of the group's lowest-Order property.
            var groupAttr = group.First().Attr;
            var items = new List<object>();

            foreach (var (prop, attr) in group)
            {
                // Properties of any other type produce no item.
                if (prop.PropertyType == typeof(bool))
                {
                    items.Add(new BoolPreferenceItem
                    {
                        Title = attr.Title,
                        Description = attr.Description,
                        Property = prop,
                        Value = (bool)prop.GetValue(prefs)!
                    });
                }
                else if (prop.PropertyType == typeof(int))
                {
                    items.Add(new IntPreferenceItem
                    {
                        Title = attr.Title,
                        Description = attr.Description,
                        Property = prop,
                        Value = (int)prop.GetValue(prefs)!,
                        Minimum = attr.Min,
                        Maximum = attr.Max,
                        Increment = attr.Step
                    });
                }
                else if (prop.PropertyType.IsEnum)
                {
                    var options = Enum.GetNames(prop.PropertyType).ToList();
                    // The selection is held as the enum member's name, matching the strings in
                    // options.
                    var current = prop.GetValue(prefs)?.ToString();

                    // For RenderEngine the description gains the current engine status when one is
                    // known. ThemeMode items apply the new theme as soon as it is selected,
                    // writing straight to the shared preferences without waiting for Save.
                    items.Add(new EnumPreferenceItem
                    {
                        Title = attr.Title,
                        Description = prop.Name == nameof(UserPreferences.RenderEngine) &&
                                      !string.IsNullOrEmpty(PreferencesService.RenderEngineStatus)
                            ? $"{attr.Description}. Now: {PreferencesService.RenderEngineStatus}"
                            : attr.Description,
                        Property = prop,
                        Options = options,
                        SelectedOption = current,
                        OnChanged = prop.PropertyType == typeof(ThemeMode)
                            ? selected =>
                            {
                                if (Enum.TryParse<ThemeMode>(selected, out var mode))
                                {
                                    PreferencesService.Preferences.ThemeMode = mode;
                                    ThemeApplier.ApplyThemeMode();
                                }
                            }
                            : null
                    });
                }
            }

            // A group is added even if none of its properties yielded an item.
            result.Add(new PreferenceGroupItem
            {
                Title = group.Key,
                Description = groupAttr.GroupDescription,
                Items = items
            });
        }

        return result;
    }
}
