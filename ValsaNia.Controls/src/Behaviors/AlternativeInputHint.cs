/*
 * Declares two attached properties, Text and Kind, that any DependencyObject can carry, with
 * static accessors that read and write them through GetValue and SetValue. Neither property has a
 * change callback, so setting one only stores a value for other code to read.
 */
using System.Windows;

namespace ValsaNia.Controls.Behaviors;

public static class AlternativeInputHint
{
    public static readonly DependencyProperty TextProperty =
        DependencyProperty.RegisterAttached(
            "Text",
            typeof(string),
            typeof(AlternativeInputHint),
            new PropertyMetadata(null));

    /// <summary>
    /// An element that never had Kind set reports Mouse, while an unset Text reports null.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.RegisterAttached(
            "Kind",
            typeof(AlternativeInputKind),
            typeof(AlternativeInputHint),
            new PropertyMetadata(AlternativeInputKind.Mouse));

    public static string GetText(DependencyObject element)
        => (string)element.GetValue(TextProperty);

    public static void SetText(DependencyObject element, string value)
        => element.SetValue(TextProperty, value);

    public static AlternativeInputKind GetKind(DependencyObject element)
        => (AlternativeInputKind)element.GetValue(KindProperty);

    public static void SetKind(DependencyObject element, AlternativeInputKind value)
        => element.SetValue(KindProperty, value);
}
