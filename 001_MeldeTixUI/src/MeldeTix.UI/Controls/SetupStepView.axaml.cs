/*
 * Builds a setup step from an ordered sequence of rows. Consecutive rows that reference the same
 * card object go into one bordered card; rows without a card are added directly to Rows. A plain
 * row ends the current run, so a card that appears again afterwards starts a new bordered card.
 * The parameterless constructor gives an empty view.
 */
using System.Collections.Generic;
using Avalonia.Controls;

namespace MeldeTix.UI.Controls;

public partial class SetupStepView : UserControl
{
    public SetupStepView() => InitializeComponent();

    public SetupStepView(IEnumerable<OnboardingRow> rows) : this()
    {
        OnboardingCard? currentCard = null;
        StackPanel? host = null;

        foreach (var row in rows)
        {
            if (row.Card is not { } card)
            {
                // Plain row: break the run and add straight to Rows.
                currentCard = null;
                host = null;
                Rows.Children.Add(row.CreateControl());
                continue;
            }

            // Cards are compared by reference, not by content. Rows A(X), B(X), C(none), D(X) give
            // card X holding A and B, then C, then a second card X holding D.
            if (!ReferenceEquals(card, currentCard) || host is null)
            {
                currentCard = card;
                host = NewCard(card);
            }

            host.Children.Add(row.CreateControl());
        }
    }

    /// <summary>
    /// Appends a new bordered card (title + empty body) to Rows and returns its body
    /// panel.
    /// </summary>
    private StackPanel NewCard(OnboardingCard card)
    {
        var body = new StackPanel();
        // Spacing is bound to the resource rather than read once, so the body follows later
        // changes to that resource.
        body.Bind(StackPanel.SpacingProperty, body.GetResourceObservable("SpacingGap"));
        // The title header is the body's first child, and rows added through the returned panel
        // follow it.
        body.Children.Add(new LabeledText { Title = card.Title, Description = card.Description });

        var border = new Border { Child = body };
        border.Classes.Add("Outline");
        border.Bind(Decorator.PaddingProperty, border.GetResourceObservable("PaddingMd"));
        Rows.Children.Add(border);
        return body;
    }
}
