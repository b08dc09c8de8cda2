/*
 * Holds a value in the Data dependency property of a Freezable, so elements that do not inherit
 * the data context can bind to it through a resource.
 */
using System.Windows;

namespace pos_app.Shared.Helpers;

/// <summary>وسيط ربط يحمل قيمةً (عادةً سياق البيانات) إلى عناصر لا ترث هذا السياق.</summary>
public class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Freezable requires this override to create new copies.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
