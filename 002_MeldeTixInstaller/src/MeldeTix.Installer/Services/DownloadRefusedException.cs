namespace MeldeTix.Installer.Services;

/// <summary>getDownloadUrl said no: the reason code from the server and the sentence to show for it.</summary>
public class DownloadRefusedException : Exception
{
    public DownloadRefusedException(string code, string message) : base(message)
    {
        Code = code;
        UserMessage = message;
    }

    /// <summary>PRODUCT_NOT_LICENSED, LICENSE_EXPIRED, NO_BUILD, ...</summary>
    public string Code { get; }

    public string UserMessage { get; }
}
