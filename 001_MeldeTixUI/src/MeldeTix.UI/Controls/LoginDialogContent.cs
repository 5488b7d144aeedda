using System;

namespace MeldeTix.UI.Controls;

public partial class LoginDialogContent
{
    /// <summary>The answer: set on Sign in or Cancel, null while the dialog is open.</summary>
    public LoginResult? Result { get; set; }

    /// <summary>Asked to close after Sign in or Cancel; <see cref="DialogService.LoginAsync"/> validates first.</summary>
    public Action? CloseRequested { get; set; }
}
