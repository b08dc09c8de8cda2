/*
 * One bindable summary line, a label and an amount, shown with two decimals and the local currency
 * suffix only on total rows.
 */
namespace pos_app.Screens.Invoices.Models
{
    public class SummaryItem : pos_app.Shared.Base.BaseViewModel
{
    
    private string _label = string.Empty;
    public string Label
    {
        get => _label;
        set => SetProperty(ref _label, value);
    }

    private decimal _amount;
    public decimal Amount
    {
        get => _amount;
        set {
            // IsNegative and DisplayAmount are notified only when SetProperty reports a real
            // change, so setting the same amount again raises nothing.
            if (SetProperty(ref _amount, value))
            {
                OnPropertyChanged(nameof(IsNegative));
                OnPropertyChanged(nameof(DisplayAmount)); // سيمنحك تنسيقاً جاهزاً
            }
        }
    }

    public bool IsNegative => Amount < 0;

    /// <summary>
    /// N2 follows the current culture. Setting IsTotal does not re-notify DisplayAmount, so set
    /// IsTotal before Amount, or the old format can stay on screen.
    /// </summary>
    public string DisplayAmount => IsTotal ? $"{Amount:N2} د.ل" : $"{Amount:N2}";

    private bool _isTotal;
    public bool IsTotal
    {
        get => _isTotal;
        set => SetProperty(ref _isTotal, value);
    }

    private bool _isLast;
    public bool IsLast
    {
        get => _isLast;
        set => SetProperty(ref _isLast, value);
    }
}

}
