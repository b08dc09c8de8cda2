/*
 * Vehicle and odometer inputs for an oil change in the sales invoice, where typed text is filtered
 * to digits.
 */
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Windows.Controls;

namespace pos_app.Screens.Sales.Components;

/// <summary>
/// لوحة «تغيير الزيت» المدمجة في فاتورة المبيعات: اختيار السيارة والسيارات المسجّلة
/// وإدخال العداد بأرقام عربية.
/// </summary>
public partial class OilChangePanel : UserControl
{
    // أرقام إنجليزية أو عربية هندية فقط.
    private static readonly Regex DigitRegex = new("^[0-9٠-٩]+$", RegexOptions.Compiled);

    public OilChangePanel()
    {
        InitializeComponent();
    }

    private void OdometerBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Handling the input drops it: "7" or "٧" is kept, while "a" or "-" is discarded.
        e.Handled = !DigitRegex.IsMatch(e.Text);
    }
}
