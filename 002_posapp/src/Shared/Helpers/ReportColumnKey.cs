/*
 * Attached property naming the printed-list column (InventoryListColumns key) a grid column shows,
 * so a print takes the grid's visible columns in their on-screen order.
 */
using System.Windows;

namespace pos_app.Shared.Helpers;

public static class ReportColumnKey
{
    public static readonly DependencyProperty KeyProperty =
        DependencyProperty.RegisterAttached("Key", typeof(string), typeof(ReportColumnKey), new PropertyMetadata(string.Empty));

    public static string GetKey(DependencyObject obj) => (string)obj.GetValue(KeyProperty);

    public static void SetKey(DependencyObject obj, string value) => obj.SetValue(KeyProperty, value);
}
