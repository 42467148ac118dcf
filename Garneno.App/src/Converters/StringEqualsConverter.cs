using System;
using System.Globalization;

using Avalonia.Data;
using Avalonia.Data.Converters;

namespace Garneno.App.Converters;

/// <summary>
/// Ordinal string equality as an Avalonia converter, parameterised by the comparand (<c>{Binding
/// Value, Converter={x:Static StringEqualsConverter.Instance}, ConverterParameter=Foo}</c> is <c>Value ==
/// "Foo"</c>); in <c>TwoWay</c> it writes the parameter back when the bound flag is true — exactly the
/// semantics <c>RadioButton.IsChecked</c> binds. Comparison is Ordinal, not OrdinalIgnoreCase.
/// </summary>
public sealed class StringEqualsConverter : IValueConverter
{
    public static StringEqualsConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value as string, parameter as string, StringComparison.Ordinal);

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true && parameter is string comparand ? comparand : BindingOperations.DoNothing;
}
