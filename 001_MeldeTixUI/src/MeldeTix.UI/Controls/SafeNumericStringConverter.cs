/*
 * Shows bound values as text and parses edited text back into the binding's numeric target type
 * using the binding culture. When the text can't become a value, it returns
 * BindingOperations.DoNothing so the source property keeps its current value.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace MeldeTix.UI.Controls;

internal sealed class SafeNumericStringConverter : IValueConverter
{
    /// <summary>
    /// A shared instance of this converter, which holds no state.
    /// </summary>
    public static readonly SafeNumericStringConverter Instance = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return value?.ToString() ?? string.Empty;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Blank or non-string input sets a nullable target to null but leaves a non-nullable
        // target unchanged.
        if (value is not string text || string.IsNullOrWhiteSpace(text))
            return Nullable.GetUnderlyingType(targetType) is { } ? null : BindingOperations.DoNothing;

        // Unwraps Nullable<T> so an int? target is parsed as int.
        var type = Nullable.GetUnderlyingType(targetType) ?? targetType;
        // Integer targets use NumberStyles.Integer, which allows a sign and surrounding whitespace
        // but no group separators or decimals. So "1,000" or "1.5" leave the source unchanged, as
        // does any out-of-range text such as "300" for byte.
        if (type == typeof(long))
            return long.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(int))
            return int.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(short))
            return short.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(byte))
            return byte.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(ulong))
            return ulong.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(uint))
            return uint.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(ushort))
            return ushort.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(sbyte))
            return sbyte.TryParse(text, NumberStyles.Integer, culture, out var result) ? result : BindingOperations.DoNothing;
        // Double and float accept exponents and group separators. Decimal uses
        // NumberStyles.Number, which allows separators and a decimal point but not exponents.
        if (type == typeof(double))
            return double.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(decimal))
            return decimal.TryParse(text, NumberStyles.Number, culture, out var result) ? result : BindingOperations.DoNothing;
        if (type == typeof(float))
            return float.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, culture, out var result) ? result : BindingOperations.DoNothing;
        // Target types not listed above get the raw text back.
        return text;
    }
}
