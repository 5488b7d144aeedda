namespace MeldeTix.UI.Controls;

public partial class ReportForm
{
    /// <summary>Height of the description box when the form does not fill its host.</summary>
    private const double DescriptionHeight = 120;
}
