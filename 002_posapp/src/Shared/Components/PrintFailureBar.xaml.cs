/*
 * Keeps one window's print-failure state as two separate lines, one for documents and one for
 * cards, and shows them to the bar as a combined text and a visibility flag. Reporting or closing
 * only rewrites the stored lines. It then raises change notices for the two derived properties,
 * which are worked out again on every read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using pos_app.Shared.Base;

namespace pos_app.Shared.Components;

/// <summary>
/// Shared print-failure bar: a red inline message with a Close (X) button.
/// Visibility is driven by <see cref="PrintFailureBarViewModel.HasFailure"/>.
/// Each screen owns one instance and sets its failure text on a failed print.
/// </summary>
public partial class PrintFailureBar : UserControl
{
    public PrintFailureBar()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Per-screen failure state with a document-print line and a card-print line,
/// so a failure on one line never clears the other.
/// HasFailure/Text are derived from the two so the bar shows whenever either failed.
/// </summary>
public sealed class PrintFailureBarViewModel : BaseViewModel
{
    /// <summary>The Sales window's failure state.</summary>
    public static PrintFailureBarViewModel Sales { get; } = new();

    /// <summary>The Returns window's failure state.</summary>
    public static PrintFailureBarViewModel Returns { get; } = new();

    /// <summary>
    /// An empty string means that line has no failure. Null reports are stored as empty, so Text
    /// never has to test for null.
    /// </summary>
    private string _documentText = "";
    private string _cardsText = "";

    /// <summary>
    /// The constructor is private, so the Sales and Returns instances are the only ones.
    /// </summary>
    private PrintFailureBarViewModel()
    {
        CloseCommand = new RelayCommand(Close);
    }

    /// <summary>The combined failure message the bar shows — every failing line,
    /// joined by a line break.</summary>
    public string Text => string.Join("\n", new[] { _documentText, _cardsText }
        .Where(t => t.Length > 0));

    /// <summary>True while either line still has an unresolved failure.</summary>
    public bool HasFailure => Text.Length > 0;

    /// <summary>Closes (clears) both failures — bound to the bar's X.</summary>
    public ICommand CloseCommand { get; }

    /// <summary>Sets or clears the document-print failure line.</summary>
    public void ReportDocument(string? text)
    {
        _documentText = text ?? "";
        Changed();
    }

    /// <summary>Sets or clears the card-print failure line.</summary>
    public void ReportCards(string? text)
    {
        _cardsText = text ?? "";
        Changed();
    }

    /// <summary>Clears both failures.</summary>
    public void Close()
    {
        _documentText = "";
        _cardsText = "";
        Changed();
    }

    /// <summary>
    /// Text and HasFailure have no fields of their own, so both must be announced again after any
    /// change. For example, a document failure "A" plus a card failure "B" reads as "A", a line
    /// break, then "B". Clearing either line leaves the other showing.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Text));
        OnPropertyChanged(nameof(HasFailure));
    }
}
