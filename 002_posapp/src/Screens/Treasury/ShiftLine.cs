/*
 * Holds one fixed row of the shift breakdown: a label, an unsigned amount, a plus or minus flag
 * rendered as a sign, and a details command. HasDetails is false for zero amounts.
 */
namespace pos_app.Screens.Treasury;

/// <summary>One +/− row of the closed-shift breakdown.</summary>
public sealed class ShiftLine
{
    public ShiftLine(string label, decimal amount, bool isPlus,
                     System.Windows.Input.ICommand details)
    {
        Label = label;
        Amount = amount;
        IsPlus = isPlus;
        Details = details;
    }

    public string Label { get; }
    public decimal Amount { get; }
    public bool IsPlus { get; }
    public string Sign => IsPlus ? "+" : "−";
    public bool HasDetails => Amount != 0;
    public System.Windows.Input.ICommand Details { get; }
}
