/*
 * Fills three text blocks from the constructor arguments and ends the modal with SafeClose(true)
 * on confirm, or SafeClose(false) on cancel or Escape.
 */
using System;
using System.Windows;

namespace pos_app.Shared.Dialogs;

/// <summary>
/// Kart satışı onay diyaloğu: firma, değer ve PIN bilgisini gösterir.
/// Kullanım: ShowDialog() → true (Onayla) | false (İptal / Esc).
/// </summary>
public partial class CardSaleConfirmDialog : Base.BaseResponsiveDialog
{
    /// <summary>
    /// Set only by the four-argument constructor; the parameterless one leaves it 0.
    /// </summary>
    public int CardId { get; }

    [Obsolete("XAML self-test only")]
    public CardSaleConfirmDialog()
    {
        InitializeComponent();
    }

    public CardSaleConfirmDialog(string companyName, decimal value, string pin, int cardId)
    {
        InitializeComponent();
        CardId = cardId;

        CompanyText.Text = companyName;
        // The cast truncates toward zero, so 49.99 shows "49"; values beyond int range throw
        // OverflowException.
        ValueText.Text = ((int)value).ToString();
        PinText.Text = pin;
    }

    private void OnConfirm_Click(object sender, RoutedEventArgs e) =>
        SafeClose(true);

    private void OnCancel_Click(object sender, RoutedEventArgs e) =>
        SafeClose(false);

    protected override void OnEscapePressed()
    {
        SafeClose(false);
    }

    protected override void OnBackgroundClick()
    {
    }
}
