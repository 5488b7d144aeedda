using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using MeldeTix.UI.Controls;
using MeldeTix.UI.Interactions;

namespace MeldeTix.Tests;

// G7 OtpInput, G9 PopupToggle: the code boxes of the licence pages and the chip popups of the tables.
public class WidgetTests
{
    private static Window Show(Control content)
    {
        var window = new Window { Width = 600, Height = 300, Content = content };
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    [AvaloniaFact]
    public void Otp_input_spreads_a_pasted_code_over_its_groups_and_reports_it_complete()
    {
        var otp = new OtpInput();
        string? completed = null;
        otp.CodeCompleted += (_, code) => completed = code;
        Show(otp);

        otp.SetCode("abcd-efgh");
        Assert.False(otp.IsComplete);
        Assert.Null(completed);

        otp.SetCode("ABCDEFGHJKLMNPQR");
        Assert.True(otp.IsComplete);
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", otp.Code);
        Assert.Equal("ABCD-EFGH-JKLM-NPQR", completed);

        otp.Clear();
        Assert.Equal("", otp.Code);
    }

    [AvaloniaFact]
    public void Popup_toggle_opens_on_click_and_closes_on_a_press_outside()
    {
        var button = new Button { Content = "Columns" };
        var popup = new Popup { PlacementTarget = button, Child = new Border { Width = 100, Height = 50 } };
        var states = new List<bool>();
        var panel = new StackPanel { Children = { button, popup } };
        var window = Show(panel);
        PopupToggle.Attach(button, popup, states.Add, toggleOnClick: true);

        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
        Assert.True(popup.IsOpen);

        window.MouseDown(new Point(500, 250), MouseButton.Left);
        window.MouseUp(new Point(500, 250), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
        Assert.False(popup.IsOpen);
        Assert.Equal([true, false], states);
    }
}
