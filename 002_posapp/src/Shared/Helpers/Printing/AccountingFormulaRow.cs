/*
 * Holds the display strings for one row of a two-term formula: a left and a right operand joined
 * by an operator and a labelled result. A flag marks that result as negative, and the class does
 * no calculation itself.
 */
namespace pos_app.Shared.Helpers.Printing;

/// <summary>
/// صف من صيغة مالية على نتيجة الجرد. الصافي قيمة مُعطاة لا مجموع الصفّين.
/// </summary>
public class AccountingFormulaRow
{
    public string LeftLabel { get; set; } = "";
    public string LeftValue { get; set; } = "";
    public string Op { get; set; } = "−";
    public string RightLabel { get; set; } = "";
    public string RightValue { get; set; } = "";
    public string ResultLabel { get; set; } = "";
    public string ResultValue { get; set; } = "";
    /// <summary>الصافي بإشارة سالبة.</summary>
    public bool ResultNegative { get; set; }
}
