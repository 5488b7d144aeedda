namespace MeldeTix.UI.Controls;

public sealed partial class SheetService
{
}
