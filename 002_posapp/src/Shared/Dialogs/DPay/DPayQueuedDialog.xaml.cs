/*
 * Shows a notice that cannot be skipped when a card payment has gone through but its invoice is
 * not yet saved. The constructor sets all content once: the amount, a shortened transaction id
 * with the full id on hover, and the raw error text. The needsAttention flag picks one of two
 * subtitles and explanation texts. Afterwards only the OK button, Enter or Space close the dialog,
 * each calling SafeClose(true). Escape and background clicks are swallowed by empty overrides.
 */
using System;
using System.Windows;
using System.Windows.Input;
using pos_app.Shared.Base;
using pos_app.Shared.Services.DPay;

namespace pos_app.Shared.Dialogs.DPay
{
    /// <summary>
    /// Queued / needs-attention dialog shown while a payment's invoice is not yet saved.
    ///
    /// The customer's MONEY has been taken in BOTH outcomes, only the RECORD differs:
    ///   Queued: the invoice waits on this device and is retried automatically.
    ///   NeedsAttention: the invoice could not be saved and is left for the manager.
    /// </summary>
    public partial class DPayQueuedDialog : BaseResponsiveDialog
    {
        // Both outcomes tell the cashier not to charge the customer again — only the record differs.
        internal const string QueuedExplanation =
            "● المال خُصِم مِن الزَّبون — لا تَطلُب الدَّفع مَرَّةً أُخرى.\n" +
            "● الفاتورة مَحفوظة مَحَلِّياً عَلى هذا الجِهاز بِانتِظار قاعِدة البَيانات.\n" +
            "● يُعيد النِّظام المُحاوَلة تِلقائياً (كُل دَقيقة ثُمَّ أَبطَأ حَتّى كُل 30 دَقيقة) بِلا حَدٍّ وَلا حَذف.\n" +
            "● إن بَقِيَت مُعَلَّقة يُنَبَّه المُدير عِند دُخوله — أَبقِ هذا الجِهاز يَعمَل.";

        /// <summary>
        /// Chosen when needsAttention is true. Like QueuedExplanation it is internal, so other code
        /// in the assembly can read the same wording.
        /// </summary>
        internal const string AttentionExplanation =
            "● المال خُصِم مِن الزَّبون — لا تَطلُب الدَّفع مَرَّةً أُخرى.\n" +
            "● لَم تُحفَظ الفاتورة لِسَبَبٍ لا يَزول وَحدَه (التَّفاصيل أَدناه).\n" +
            "● الفاتورة مَحفوظة مَحَلِّياً وَلَن تَضيع، وَتُعرَض عَلى المُدير عِند دُخوله لِيُقَرِّر.\n" +
            "● أَبلِغ المُدير الآن.";

        /// <summary>
        /// Obsolete makes any direct call from code raise a compiler warning. This constructor
        /// fills no text, so every block keeps its XAML default.
        /// </summary>
        [Obsolete("XAML self-test only")]
        public DPayQueuedDialog()
        {
            InitializeComponent();
        }

        public DPayQueuedDialog(
            decimal amount,
            string txId,
            string errorDetail,
            bool needsAttention = false)
        {
            // Must run before any named element is touched; they stay null until it does.
            InitializeComponent();

            // Static content — set once at construction.
            AmountText.Text = amount.ToString("N2");
            // Short reference is shown; the full id appears on hover.
            var short8 = DPayDisplayHelper.FormatShortTxId(txId);
            // A blank or whitespace txId shows a dash instead of the labelled short form, and the
            // tooltip below is skipped for the same case.
            TxIdText.Text = string.IsNullOrWhiteSpace(txId)
                ? "—"
                : "رَقم العَملية: " + short8;
            if (!string.IsNullOrWhiteSpace(txId))
                TxIdText.ToolTip = "النَّسخة الكامِلة: " + txId;

            // Raw code/message is shown on its own line.
            ErrorDetailText.Text = string.IsNullOrWhiteSpace(errorDetail) ? "—" : errorDetail;

            // needsAttention defaults to false, so callers that omit it get the queued wording.
            if (needsAttention)
            {
                HeaderSubtitleText.Text = "الفاتورة لَم تُحفَظ — تَحتاج قَرار المُدير";
                ExplanationText.Text = AttentionExplanation;
            }
            else
            {
                HeaderSubtitleText.Text = "الفاتورة في قائِمة الانتِظار، سَتُحفَظ تِلقائياً";
                ExplanationText.Text = QueuedExplanation;
            }

            // Focusing OK once the window is loaded puts keyboard focus inside the dialog, so the
            // KeyDown handler below receives Enter and Space.
            Loaded += (_, _) => OkButton.Focus();
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Enter || e.Key == Key.Space)
                {
                    SafeClose(true);
                    // Marking the key handled stops it from travelling further up the element tree
                    // after the close.
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Both overrides are empty, so whatever the base does on Escape or a background click
        /// never happens here; the cashier must acknowledge with OK, Enter or Space.
        /// </summary>
        protected override void OnEscapePressed() { /* not dismissable by Escape */ }
        protected override void OnBackgroundClick() { /* non-dismissable by click */ }

        private void OkButton_Click(object sender, RoutedEventArgs e) => SafeClose(true);
    }
}
