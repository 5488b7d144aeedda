/*
 * Tests company profiles through CompanyService, their export and import file, the logo drop zone,
 * the house style sheet, the label legends and rules, and the power margin. xUnit builds a new
 * instance for every test, so the constructor's TestData.Reset runs before each one. Tests marked
 * AvaloniaFact drive real views in a headless window, and the plain Fact and Theory tests call the
 * model classes directly. Tests that swap a static hook (PreviewFactory,
 * ItemStore.ConflictResolver) put it back in a finally block, so a failing assertion does not
 * leave the hook set for later tests.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Core;
using MeldeTix.UI.Interactions;
using MeldeTix.UI.Models;
using ListBoxItem = MeldeTix.UI.Controls.ListBoxItem;

namespace MeldeTix.Tests;

// C1, C2, C3, C5, C7: company profiles and their file, a picked logo, the house style preview, the label rules, the power margin.
public class CompanyTests
{
    public CompanyTests() => TestData.Reset();

    [Fact]
    public void A_new_company_is_added_beside_the_others_with_its_own_id()
    {
        // The count is taken first and compared as before + 2, so the test does not depend on how
        // many profiles the reset leaves.
        var before = CompanyService.Profiles.Count;
        var acme = CompanyService.Create("Acme");
        var beta = CompanyService.Create("Beta");

        Assert.NotEqual(acme.Id, beta.Id);
        Assert.Equal(before + 2, CompanyService.Profiles.Count);
        Assert.Contains(CompanyService.Profiles, p => p.Id == acme.Id && p.Name == "Acme");
    }

    [Fact]
    public void A_company_file_brings_its_rules_and_logo_into_a_new_company_that_is_still_there_after_a_restart()
    {
        var dir = TestData.NewFolder();
        var logo = Path.Combine(dir, "wide.png");
        // These four bytes are not an image; the check on the imported logo compares them byte for
        // byte.
        File.WriteAllBytes(logo, [1, 2, 3, 4]);
        var profile = new CompanyProfile { Name = "Export Co", AccentColor = "#C8323A", PendingLogo = logo };
        profile.Prepare.PowerMargin.Unit = CompanyPowerMarginUnit.Amps;
        profile.FieldMap.SetUserFieldName(1, "Gel");
        profile.Labels.Rules.Add(new CompanyLabelRule { Op = CompanyLabelRuleOp.Range, From = "1", To = "9", LegendId = "x" });
        var file = Path.Combine(dir, "export" + CompanyService.FileExtension);

        // Export, import and commit run in that order, as a file moved between installations
        // would; the import is expected to get an id other than the exported profile's.
        CompanyService.ExportFile(profile, file);
        var imported = CompanyService.ImportFile(file);
        CompanyService.Commit(imported);

        Assert.NotEqual(profile.Id, imported.Id);
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(imported.PendingLogo!));
        // Read back from its file, as a restarted app would.
        var stored = JsonSerializer.Deserialize<CompanyProfile>(
            File.ReadAllText(Path.Combine(CompanyService.Store.Folder, imported.Id + CompanyService.StoreExtension)))!;
        // The fields are compared as one tuple, so a single failure shows all four values that
        // were read back.
        Assert.Equal(("Export Co", "#C8323A", CompanyPowerMarginUnit.Amps, "Gel"),
            (stored.Name, stored.AccentColor, stored.Prepare.PowerMargin.Unit, stored.FieldMap.UserFieldName(1)));
        Assert.Equal(CompanyLabelRuleOp.Range, Assert.Single(stored.Labels.Rules).Op);
        // HasLogo is checked on the entry in Profiles, after Commit has taken the pending logo.
        Assert.True(CompanyService.Profiles.Single(p => p.Id == imported.Id).HasLogo);
    }

    /// <summary>64×32: red on the left, white on the right.</summary>
    private const string RedLogo = "iVBORw0KGgoAAAANSUhEUgAAAEAAAAAgCAIAAAAt/+nTAAAAOklEQVR42u3PIREAAAgAMTIh6S9oBRkQuP19gUVnvT7PBQAAAAAAAAAAAAAAAAAAAAAAAAAAAADAtQWWXcTxjyelKAAAAABJRU5ErkJggg==";

    [AvaloniaFact]
    public void A_dropped_logo_is_optimised_into_the_draft_and_brings_its_colour()
    {
        var logo = Path.Combine(TestData.NewFolder(), "logo.png");
        File.WriteAllBytes(logo, Convert.FromBase64String(RedLogo));
        var draft = new CompanyProfile();
        var fields = new CompanyFieldsView();
        fields.Load(draft);
        // The drop zone is found by name inside the wide logo field, so renaming either control in
        // the view breaks this lookup.
        var zone = fields.FindControl<CompanyLogoField>("WideLogo")!.FindControl<FileDropZone>("Zone")!;

        // Raising the drop event with the file path skips a real drag and goes straight to the
        // zone's handling.
        zone.RaiseEvent(new FileDropEventArgs(FileDrop.FileDroppedEvent, zone, [logo]));

        // PendingLogo must be an existing file while PendingLogoSource keeps the dropped path, so
        // the draft holds a separate optimised copy.
        Assert.True(File.Exists(draft.PendingLogo));
        Assert.Equal(logo, draft.PendingLogoSource);
        Assert.StartsWith("#C", draft.AccentColor);
        // The accent must be the first colour CompanyService.SuggestColors gives for that
        // optimised file.
        Assert.Equal(CompanyService.SuggestColors(draft.PendingLogo!)[0], draft.AccentColor);
    }

    // C3: the house style sheet draws the preview the app hands in, on the page picked, and opens it larger.
    [AvaloniaFact]
    public void House_style_sheet_shows_the_apps_preview_and_opens_the_larger_one()
    {
        // The test relies on Create leaving a current Company, which it reads with ! below.
        CompanyService.Create("Preview Co");
        var shown = new List<(string, CompanyPreviewPage)>();
        // Each preview built by the sheet records the (name, page) it is asked to show; shown[^1]
        // is the latest call.
        CompanyService.PreviewFactory = () => new Preview(shown);
        var window = OverlayTests.Host();
        try
        {
            var name = CompanyService.Company!.Name;
            CompanyStyleSheet.Show();
            Assert.Equal((name, CompanyPreviewPage.List), shown[^1]);
            OverlayTests.Click(window, "Plot");
            Assert.Equal((name, CompanyPreviewPage.Plot), shown[^1]);
            OverlayTests.Click(window, "Larger preview");
            Assert.Single(window.GetVisualDescendants().OfType<CompanyPreviewSheet>());
        }
        finally
        {
            window.Close();
            // Null restores the default factory, so later tests do not get this recording preview.
            CompanyService.PreviewFactory = null;
        }
    }

    // C3, C12: saving the house style over somebody's later save asks on the UI thread, which runs on while the save waits.
    [AvaloniaFact]
    public void The_house_style_sheet_saved_over_a_later_save_asks_and_keeps_mine()
    {
        CompanyService.Create("Style Co");
        var company = CompanyService.Company!;
        var window = OverlayTests.Host();
        // The button must be effectively visible; the point passed to MouseMove is its centre,
        // translated into window coordinates.
        void Press(string text)   // with the mouse, as a person does: moved onto the button, then clicked
        {
            OverlayTests.Settle(window);
            var button = window.GetVisualDescendants().OfType<Button>().First(b => b.IsEffectivelyVisible && b.Content as string == text);
            window.MouseMove(button.TranslatePoint(new Point(button.Bounds.Width / 2, button.Bounds.Height / 2), window)!.Value);
            TableTests.Click(window, button);
        }
        // The resolver in place before the test, restored in finally.
        var resolver = ItemStore.ConflictResolver;
        string? askedAbout = null;
        ItemStore.ConflictResolver = conflict =>
        {
            askedAbout = conflict.Id;
            var asked = ItemConflictDialog.AskAsync(conflict);
            // The click is queued on the UI thread rather than made here, so the dialog is only
            // answered if that thread keeps running while the save waits on the resolver.
            Dispatcher.UIThread.Post(() => Press("Keep mine"), DispatcherPriority.Background);
            return asked.WaitAsync(TimeSpan.FromSeconds(10));   // a blocked UI thread fails here rather than hanging
        };
        try
        {
            CompanyStyleSheet.Show();
            OverlayTests.Settle(window);
            window.GetVisualDescendants().OfType<LabeledToggleSwitch>().First(t => t.Name == "FrameToggle").IsChecked = !company.Style.FrameOnLists;
            var theirs = company.Clone();
            theirs.Name = "Style Co, renamed";
            // Writing another version straight into the company's store file means the sheet's
            // Save meets a newer save than the one the sheet loaded, which raises the conflict.
            File.WriteAllText(Path.Combine(CompanyService.Store.Folder, company.Id + CompanyService.StoreExtension), JsonSerializer.Serialize(theirs));

            Press("Save");

            var stored = JsonSerializer.Deserialize<CompanyProfile>(
                File.ReadAllText(Path.Combine(CompanyService.Store.Folder, company.Id + CompanyService.StoreExtension)))!;
            // The resolver must have been asked about this company, and the stored file must hold
            // the toggled frame setting, showing that "Keep mine" won.
            Assert.Equal((company.Id, !company.Style.FrameOnLists), (askedAbout, stored.Style.FrameOnLists));
            Assert.False(DialogService.Instance.HasOpenDialog);
        }
        finally
        {
            ItemStore.ConflictResolver = resolver;
            window.Close();
        }
    }

    /// <summary>
    /// Records what it is asked to show; View is an empty Border because the sheet only needs some
    /// control to place.
    /// </summary>
    private sealed class Preview(List<(string, CompanyPreviewPage)> shown) : ICompanyStylePreview
    {
        public Control View { get; } = new Border();
        public void Show(CompanyProfile profile, CompanyPreviewPage page) => shown.Add((profile.Name, page));
    }

    [AvaloniaFact]
    public void Clicking_a_saved_legend_opens_it_and_clicking_a_row_shows_its_colours()
    {
        // Only "Back" gets rows from NewRows, so it has a field list to click into; "Front" has
        // none.
        var saved = new CompanyLabels { Legends = { new() { Name = "Front" }, new() { Name = "Back", Rows = CompanyLabels.NewRows() } } };
        var view = new CompanyLabelsView();
        view.Load(JsonSerializer.Deserialize<CompanyLabels>(JsonSerializer.Serialize(saved))!);   // as read back after a restart
        var window = ControlsTests.Open(view);
        // Finds the list item in the named list whose DataContext is a row of type T that matches.
        ListBoxItem Row<T>(string list, Func<T, bool> match) => view.FindControl<Control>(list)!
            .GetVisualDescendants().OfType<ListBoxItem>().First(i => i.DataContext is T row && match(row));

        TableTests.Click(window, Row<CompanyLegendRow>("LegendList", r => r.Legend.Name == "Back"));
        Assert.Equal("Back", view.FindControl<TextBox>("NameBox")!.Text);
        // Relies on NewRows giving a row that holds the CircuitName field.
        var circuit = Row<CompanyLegendRowItem>("FieldList", r => r.Row.Fields.Contains("CircuitName"));
        TableTests.Click(window, circuit);
        Assert.Equal(((CompanyLegendRowItem)circuit.DataContext!).Title, view.FindControl<TextBlock>("ColorTitle")!.Text);
        window.Close();
    }

    [Fact]
    public void Import_names_a_nameless_company_after_its_file_and_refuses_what_is_not_one()
    {
        var dir = TestData.NewFolder();
        var nameless = Path.Combine(dir, "Lighting Co.fpcompany");
        // A name of only whitespace counts as no name, so the import takes "Lighting Co" from the
        // file name without its extension.
        File.WriteAllText(nameless, """{ "name": " " }""");
        var empty = Path.Combine(dir, "empty.fpcompany");
        File.WriteAllText(empty, "null");

        Assert.Equal("Lighting Co", CompanyService.ImportFile(nameless).Name);
        // The JSON literal null reads as no profile, which ImportFile refuses with
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => CompanyService.ImportFile(empty));
    }

    /// <summary>
    /// Traced: " wash " matches Is "Wash", so both sides are trimmed and case is ignored, while an
    /// empty Is value matches nothing, not even "". Range 10 to 20 takes 10 but not 100, which a
    /// text comparison would let in ("100" sorts before "20"), so numbers compare as numbers. Range
    /// with no From and To 5 takes 3 (open lower end), B to D takes "c" as text ignoring case, and
    /// a range with both ends empty matches nothing.
    /// </summary>
    [Theory]
    [InlineData(CompanyLabelRuleOp.Is, "Wash", "", "", " wash ", true)]
    [InlineData(CompanyLabelRuleOp.Is, "", "", "", "", false)]
    [InlineData(CompanyLabelRuleOp.Range, "", "10", "20", "10", true)]
    [InlineData(CompanyLabelRuleOp.Range, "", "10", "20", "100", false)]
    [InlineData(CompanyLabelRuleOp.Range, "", "", "5", "3", true)]
    [InlineData(CompanyLabelRuleOp.Range, "", "B", "D", "c", true)]
    [InlineData(CompanyLabelRuleOp.Range, "", "", "", "3", false)]
    public void A_label_rule_matches_an_exact_value_or_an_open_ended_range(
        CompanyLabelRuleOp op, string value, string from, string to, string fixture, bool matches)
    {
        var rule = new CompanyLabelRule { Op = op, Value = value, From = from, To = to };
        Assert.Equal(matches, rule.Matches(fixture));
    }

    [Fact]
    public void Without_a_default_the_first_legend_is_used_and_without_legends_the_standard_one()
    {
        var labels = new CompanyLabels();
        Assert.Same(CompanyLabels.Fallback, labels.DefaultLegend);
        labels.Legends.Add(new CompanyLabelLegend { Name = "Front" });
        // An id that names no legend falls back to the first legend, the same as having no
        // default.
        labels.DefaultLegendId = "gone";
        Assert.Equal("Front", labels.DefaultLegend.Name);
    }

    /// <summary>
    /// Traced: 10 percent of 16 A leaves 16 − 1.6 = 14.4; 2 A off 16 leaves 14; 20 A off 16 would
    /// be −4 and is held at 0. The precision of 6 decimals absorbs floating rounding in 14.4.
    /// </summary>
    [Theory]
    [InlineData(CompanyPowerMarginUnit.Percent, 10, 16, 14.4)]
    [InlineData(CompanyPowerMarginUnit.Amps, 2, 16, 14)]
    [InlineData(CompanyPowerMarginUnit.Amps, 20, 16, 0)]
    public void The_power_margin_keeps_a_share_or_some_amps_free_and_never_goes_below_zero(
        CompanyPowerMarginUnit unit, double value, double rating, double usable)
        => Assert.Equal(usable, new CompanyPowerMargin { Unit = unit, Value = value }.UsableAmps(rating), 6);
}
