/*
 * Lets wheel scrolling pass from nested scroll viewers to an outer ScrollViewer once the nested
 * ones have no room left in the wheel's direction. The outer viewer's PreviewMouseWheel walks up
 * from the element under the cursor; the first nested viewer that can still move keeps the event,
 * and otherwise the outer viewer scrolls itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace pos_app.Shared.Behaviors;

/// <summary>
/// El wheel sobre un <see cref="ScrollViewer"/> anidado lo consume ese anidado
/// aunque no pueda scrollear más (tope, fondo o sin contenido desbordado), y el
/// ScrollViewer padre no se mueve.
///
/// <para>
/// Attached property <c>PageWheelScrollBehavior.IsEnabled="True"</c> en el
/// ScrollViewer padre. Si algún ScrollViewer anidado bajo el cursor puede
/// scrollear en la dirección del wheel, se le deja el evento. Si ninguno puede,
/// el padre scrollea (cuando tiene recorrido) y marca el evento como manejado.
/// </para>
/// </summary>
public static class PageWheelScrollBehavior
{
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(PageWheelScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        // Detaching first means a repeated true never subscribes the handler twice, which would
        // scroll twice per notch.
        sv.PreviewMouseWheel -= OnPreviewMouseWheel;
        if ((bool)e.NewValue)
            sv.PreviewMouseWheel += OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || e.Delta == 0) return;
        if (sender is not ScrollViewer outer) return;
        if (e.OriginalSource is not DependencyObject source) return;

        // Subimos desde el origen hasta el ScrollViewer padre: si un ScrollViewer
        // anidado PUEDE scrollear en la direccion del wheel, dejamos que lo procese.
        bool foundOuter = false;
        // Only viewers between the source and the outer viewer are tested, because the loop stops
        // when it reaches outer.
        for (DependencyObject node = source; node != null; node = ParentOf(node))
        {
            if (ReferenceEquals(node, outer)) { foundOuter = true; break; }
            if (node is ScrollViewer inner && CanScroll(inner, e.Delta))
                return;
        }

        // Si no llegamos al ScrollViewer padre en la cadena, no intervenimos.
        if (!foundOuter) return;

        // A positive Delta means wheel up, so subtracting it moves toward the top. Example: Delta
        // 120 with WheelScrollLines 3 gives scale 1.0 and a 120 DIP move, and 6 lines give 240
        // DIPs. The event is marked handled even when outer cannot move, so no nested viewer gets
        // this notch.
        if (CanScroll(outer, e.Delta))
            outer.ScrollToVerticalOffset(outer.VerticalOffset - e.Delta * NotchScale);
        e.Handled = true;
    }

    /// <summary>
    /// Factor del salto por notch de rueda: <see cref="SystemParameters.WheelScrollLines"/>
    /// dividido por 3 (el valor por defecto), o 1.0 si no hay valor positivo.
    /// </summary>
    private static double NotchScale =>
        SystemParameters.WheelScrollLines > 0 ? SystemParameters.WheelScrollLines / 3.0 : 1.0;

    /// <summary>
    /// El viewer puede scrollear verticalmente en la direccion del wheel?
    /// Umbral 0.5 DIP evita reaccionar a diferencias flotantes minimas.
    /// </summary>
    private static bool CanScroll(ScrollViewer viewer, int delta)
    {
        // Example: at offset 300 with ScrollableHeight 300, a viewer can scroll up but not down,
        // since 300 is not below 299.5. A ScrollableHeight of 0.4 counts as nothing to scroll.
        if (viewer.ScrollableHeight <= 0.5) return false;
        return delta >= 0
            ? viewer.VerticalOffset > 0.5
            : viewer.VerticalOffset < viewer.ScrollableHeight - 0.5;
    }

    /// <summary>
    /// Devuelve el padre visual o lógico. Para Visual/Visual3D usa
    /// VisualTreeHelper; para ContentElement usa ContentOperations; en ambos
    /// casos, si no hay padre, recae en LogicalTreeHelper.
    /// </summary>
    private static DependencyObject? ParentOf(DependencyObject node)
    {
        if (node is System.Windows.Media.Visual ||
            node is System.Windows.Media.Media3D.Visual3D)
        {
            return System.Windows.Media.VisualTreeHelper.GetParent(node)
                   ?? System.Windows.LogicalTreeHelper.GetParent(node);
        }
        // ContentElements have no visual parent, so without this branch the walk would stop at
        // them before reaching outer.
        if (node is ContentElement ce)
        {
            return System.Windows.ContentOperations.GetParent(ce)
                   ?? System.Windows.LogicalTreeHelper.GetParent(node);
        }
        return System.Windows.LogicalTreeHelper.GetParent(node);
    }
}
