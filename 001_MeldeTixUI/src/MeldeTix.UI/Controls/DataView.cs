using Avalonia.Controls.Primitives;

namespace MeldeTix.UI.Controls;

/// <summary>
/// Lijstweergave die <see cref="DataTable"/> (en een gegroepeerde tabel) met een
/// mode-switcher en een uniforme toolbar omvat; de opvolger van een losse DataTable.
/// Telt voor <see cref="SettingsFillMinimum"/> als lijst.
/// </summary>
public class DataView : TemplatedControl
{
}
