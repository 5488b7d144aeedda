namespace MeldeTix.UI.Controls;

public sealed class SheetService
{
}
