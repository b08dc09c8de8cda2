/*
 * Runs a three-stage payment flow for a mobile-wallet card. In the card stage it checks the number
 * and the gateway's method list, then opens a session. In the code stage it confirms the one-time
 * code against that session. The result stage shows the transaction reference and closes. _stage
 * decides what PrimaryButton_Click does. _activeRequestCts marks a user-started request in flight,
 * and while it is set Escape, repeat clicks, both links and the status poll back off. After any
 * confirm attempt, EnsureSessionNotPaidAsync must run before a new session, a card change or a
 * cancel, so a charge that already went through is found rather than repeated.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DPay;

namespace pos_app.Shared.Dialogs.DPay
{
    /// <summary>
    /// نافذة الدفع بموبي كاش (Ebdaa) — وضع Sandbox عند SandboxMode.
    ///
    /// المسار:
    ///   1. التأكد من حالة البوّابة وحدود المبلغ في DPay.
    ///   2. إرسال OTP → الحصول على session_id
    ///   3. التأكيد بالرمز المؤقت (OTP) → status: paid + tx_id
    /// </summary>
    public partial class DPayMobiCashDialog : BaseResponsiveDialog
    {
        /// <summary>
        /// The three screens the dialog moves through. Each Move* method sets the stage together
        /// with panel visibility. The primary button, the hint timer, the poll and the Escape
        /// handler all branch on it.
        /// </summary>
        private enum Stage { Card, Otp, Result }

        private Stage _stage = Stage.Card;

        /// <summary>
        /// Amount to charge, fixed at construction. It is sent unchanged on every session open and
        /// every reopen, and it is compared against the method's minimum and maximum.
        /// </summary>
        private readonly decimal _amount;
        /// <summary>
        /// Supplies the base URL, the active token and the sandbox flag; the main constructor
        /// throws when it is null.
        /// </summary>
        private readonly DPaySettings _settings;
        /// <summary>
        /// One client instance serves every gateway call the dialog makes: method list, session
        /// open, verify and status poll.
        /// </summary>
        private readonly DPayApiClient _client = new();

        /// <summary>
        /// Ticks every second and redraws the time left from _sessionExpiresAtUtc;
        /// UpdateCountdownDisplay stops it once that time has passed.
        /// </summary>
        private readonly DispatcherTimer _countdownTimer;
        /// <summary>
        /// مؤقّت يُظهر شريط «لم يصل الرمز؟» بعد 30 ثانية من بدء مرحلة الـ OTP.
        /// </summary>
        private readonly DispatcherTimer _otpHintTimer;
        /// <summary>
        /// Session expiry in UTC, taken from the gateway's ExpiredAt or set five minutes ahead when
        /// that is missing. Only the countdown display reads it.
        /// </summary>
        private DateTime _sessionExpiresAtUtc;
        /// <summary>
        /// Non-null while a user-started open, verify or resend runs. Escape, the primary button,
        /// both links and the poll check it so calls do not overlap. The method that creates it
        /// disposes and nulls it in its own finally block.
        /// </summary>
        private CancellationTokenSource? _activeRequestCts;
        /// <summary>
        /// Cancelled by StopSessionStatusPoll, so a status request still in flight ends and its
        /// answer is dropped.
        /// </summary>
        private CancellationTokenSource? _pollCts;
        /// <summary>مؤقّت متابعة حالة الجلسة أثناء مرحلة الـ OTP.</summary>
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Held for the length of one status request, so a 4-second tick that fires before the
        /// previous request returns does nothing.
        /// </summary>
        private bool _pollInProgress;
        /// <summary>حراسة ضد التنفيذ المتزامن لإعادة فتح الجلسة التلقائية.</summary>
        private volatile bool _isReopening;

        /// <summary>
        /// عدّاد الإدخالات الخاطئة في الجلسة الحالية.
        /// عند الوصول إلى الحدّ المسموح، نُعيد فتح الجلسة تلقائيًا بدل إجبار الزبون على
        /// استدعاء الرمز مرة أخرى.
        /// </summary>
        private int _wrongOtpInCurrentSession;
        /// <summary>
        /// With 2, the first wrong code shows "(1/2)" and keeps the session. The second wrong code
        /// reaches the limit, opens a new session and sends a new code.
        /// </summary>
        private const int MaxWrongOtpBeforeRestart = 2;

        /// <summary>
        /// هل تمّت محاولة تأكيد لهذه الجلسة؟
        /// </summary>
        private bool _verifyAttempted;

        /// <summary>حراسة ضد تكرار الإلغاء أثناء التحقق من حالة الدفع.</summary>
        private bool _leaving;

        /// <summary>
        /// Set while the current session can no longer be confirmed; SetBusy then keeps the
        /// confirm button and code box disabled.
        /// </summary>
        private bool _sessionClosed;

        /// <summary>
        /// Set only when the gateway reports the session paid with a non-empty transaction id. That
        /// can come from verify, from the poll or from EnsureSessionNotPaidAsync.
        /// </summary>
        public string? TxId { get; private set; }

        /// <summary>معرّف جلسة الدفع عند DPay — للتحقّق اليدوي من لوحة DPay أو الدعم.</summary>
        public long? SessionId { get; private set; }

        /// <summary>رقم محفظة موبي كاش (مُنقّى) — للمطابقة في لوحة DPay عند الشك.</summary>
        public string? CardNumber { get; private set; }

        /// <summary>
        /// المبلغ المطلوب دفعه (د.ل) كما مُرِّر إلى النافذة.
        /// </summary>
        public decimal ChargedAmount => _amount;

        /// <summary>
        /// المبلغ المؤكَّد من البوّابة (حقل amount في response التأكيد) — قد يختلف بقليل
        /// عن الإجمالي بسبب رسوم البوّابة. <c>null</c> إن لم نحصل عليه.
        /// </summary>
        public decimal? GatewayAmount { get; private set; }

        [Obsolete("XAML self-test only")]
        public DPayMobiCashDialog()
        {
            InitializeComponent();
        }

        public DPayMobiCashDialog(decimal amount, DPaySettings settings)
        {
            InitializeComponent();

            _amount = amount;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));

            // N2 shows two decimals with the current culture's group separators, e.g. 1234.5
            // becomes 1,234.50.
            AmountValueText.Text = amount.ToString("N2");

            // Sandbox mode shows the banner and swaps the subtitle and card hint for test-mode
            // texts. CheckMobiCashAvailableAsync also skips the merchant Enabled check in this
            // mode.
            if (_settings.SandboxMode)
            {
                SandboxBannerBorder.Visibility = Visibility.Visible;
                HeaderSubtitleText.Text = "وَضع تَجريبي (Sandbox) — لا خَصم حَقيقي";
                CardHintText.Text = "كَرت اختِبار: 7279627 | OTP نَجاح: 111111";
            }

            _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _countdownTimer.Tick += CountdownTimer_Tick;

            // بعد 30 ثانية من وصول رمز OTP تقريبًا، نُظهر تلميحًا مفيدًا للزبون.
            _otpHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
            // Fires at most once per start: it stops itself on the first tick, and it shows the
            // hint only if the dialog is still waiting for a code.
            _otpHintTimer.Tick += (s, e) =>
            {
                _otpHintTimer.Stop();
                if (_stage == Stage.Otp)
                    OtpNoReceiveHintBorder.Visibility = Visibility.Visible;
            };

            // Enter in either box goes through PrimaryButton_Click, so it opens the session or
            // confirms the code according to _stage. It is ignored while a request runs.
            CardTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { PrimaryButton_Click(PrimaryButton, new RoutedEventArgs()); e.Handled = true; }
            };
            OtpTextBox.KeyDown += (s, e) =>
            {
                if (e.Key == Key.Enter) { PrimaryButton_Click(PrimaryButton, new RoutedEventArgs()); e.Handled = true; }
            };
        }

        protected override void OnDialogInitialized()
        {
            base.OnDialogInitialized();
            // Focus is queued at Input priority, so it runs after pending layout and loaded work,
            // when the box can take keyboard focus.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                CardTextBox.Focus();
                Keyboard.Focus(CardTextBox);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        protected override void OnScaleApplied(double scaleFactor)
        {
            base.OnScaleApplied(scaleFactor);
            var screenHeight = SystemParameters.PrimaryScreenHeight;
            // Divides the screen height by the scale factor, so the border still fits the screen
            // with a 60-unit margin once scaled, e.g. 1080 / 1.5 - 60 = 660.
            DialogBorder.MaxHeight = screenHeight / scaleFactor - 60;
        }

        /// <summary>
        /// Esc takes the same path as the Cancel button, so an earlier confirm attempt is still
        /// checked with the gateway before the dialog closes.
        /// </summary>
        protected override void OnEscapePressed()
        {
            // إذا كان هناك طلب قيد التنفيذ، نتجاهل Esc
            if (_activeRequestCts != null || _isReopening) return;

            // إذا كانت العملية ناجحة، لا نسمح بالإغلاق عبر Esc
            if (_stage == Stage.Result && (DialogResult ?? false)) return;

            CancelButton_Click(CancelButton, new RoutedEventArgs());
        }

        protected override void OnBackgroundClick()
        {
            // موبي كاش: لا ننبّه و لا نغلق — النقر خارج النافذة لا يُخالف أي سلوك.
        }

        // ==========================================
        // المدخلات: رقم الكرت والـ OTP
        // ==========================================

        private void CardTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // نقبل الأرقام والمسافات والشرطات فقط
            e.Handled = !Regex.IsMatch(e.Text, @"^[\d\s\-]+$");
        }

        /// <summary>
        /// Any edit clears both the card error and the gateway message, so an old failure does not
        /// stay next to a corrected number.
        /// </summary>
        private void CardTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            HideError(CardErrorBorder);
            HideError(ApiErrorBorder);
        }

        private void OtpTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // الرمز عادة أرقام فقط؛ نرفض أي حروف.
            e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
        }

        /// <summary>
        /// Editing the code clears the gateway border, including the wrong-code counter text and
        /// any green notice shown there.
        /// </summary>
        private void OtpTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            HideError(ApiErrorBorder);
        }

        // ==========================================
        // الخطوة 1→2: إرسال OTP وفتح جلسة الدفع
        // ==========================================

        private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
        {
            // منع الضغط المتكرر أثناء انتظار استجابة الخادم
            if (_activeRequestCts != null) return;

            // One button sends the code, confirms it or closes with success, depending on the
            // stage.
            switch (_stage)
            {
                case Stage.Card:
                    await TryOpenSessionAsync();
                    break;
                case Stage.Otp:
                    await TryVerifyAsync();
                    break;
                case Stage.Result:
                    SafeClose(true);
                    break;
            }
        }

        private async System.Threading.Tasks.Task TryOpenSessionAsync()
        {
            // The raw text may hold spaces and dashes. MobiCashCardValidator checks it first, and
            // only its sanitized form is sent and stored.
            var raw = CardTextBox.Text;
            var error = MobiCashCardValidator.Validate(raw);
            if (error != null)
            {
                ShowError(CardErrorBorder, CardErrorText, error);
                return;
            }

            var card = MobiCashCardValidator.Sanitize(raw);

            // Checked before the token source exists, so returning here never leaves the dialog
            // marked busy.
            if (string.IsNullOrWhiteSpace(_settings.ActiveToken))
            {
                ShowError(ApiErrorBorder, ApiErrorText, "لَم يَتِم ضَبط API Token. الرَّجاء فَتح الإعدادات → وَسائِل الدَّفع الإلكتروني.");
                return;
            }

            // From here until the finally block a request counts as running: Escape, repeat clicks
            // and the poll back off.
            _activeRequestCts = new CancellationTokenSource();

            try
            {
                // نعرض رسالة واضحة عند هذا المقطع أيضًا، بدل عرض
                // "إرسال رمز" بينما العملية لم تصل بعد إلى DPay.
                SetBusy(true, "جارِ التَّحقُّق مِن حالة البَوّابة...");
                // A non-null message means the gateway cannot be used. Returning inside the try
                // still runs the finally, which clears the busy state and the token source.
                var unavailableMessage = await CheckMobiCashAvailableAsync(_activeRequestCts.Token);
                if (unavailableMessage != null)
                {
                    ShowError(ApiErrorBorder, ApiErrorText, unavailableMessage);
                    return;
                }

                SetBusy(true, "جارِ إرسال رَمز التَّحقُّق...");
                // On success the same sanitized card is stored in CardNumber, so resend and
                // automatic reopen can reuse it without the card box.
                var result = await _client.OpenMobiCashSessionAsync(
                    _settings.MobiCashBaseUrl,
                    _settings.ActiveToken!,
                    _amount,
                    card,
                    _activeRequestCts.Token);

                // Success without data counts as a failure and shows ErrorMessage, or a fixed text
                // when that is null.
                if (result.Success && result.Data != null)
                {
                    // SessionId and CardNumber are stored before the status check, so a session
                    // that failed at once still keeps its id. _verifyAttempted is cleared because
                    // this new session has had no confirm yet.
                    SessionId = result.Data.SessionId;
                    CardNumber = card;
                    _verifyAttempted = false;

                    // بوّابة «موبي كاش» (Ebdaa) قد تفشل فورًا في session/open
                    // (status: failed) بدل إرجاع جلسة معلّقة.
                    // لا نفتح مرحلة الـ OTP في هذه الحالة، حتى لا ينتظر الزبون
                    // رمزًا لا يصل أبدًا، ونعرض السبب الظاهر من DPay.
                    var openStatus = result.Data.Status?.ToLowerInvariant();
                    // The status is lowercased first. A null status, or any other value such as
                    // pending, goes on to the code stage.
                    if (openStatus is "failed" or "declined" or "rejected")
                    {
                        // Shows the first non-null of the gateway's failure reason, error and
                        // code, or a fixed text when all three are missing.
                        var reason = result.Data.FailureReason
                            ?? result.Data.Error
                            ?? result.Data.Code
                            ?? "فَشَلَت العَملية فَوراً مِن جانِب البَوّابة (الكَرت قَد لا يَكون مُسَجَّلاً).";
                        ShowError(ApiErrorBorder, ApiErrorText, reason);
                        return;
                    }

                    // ToUniversalTime treats an unspecified-kind value as local time. The fallback
                    // gives a five-minute countdown.
                    _sessionExpiresAtUtc = result.Data.ExpiredAt?.ToUniversalTime()
                                            ?? DateTime.UtcNow.AddMinutes(5);

                    MoveToOtpStage(card);

                    // متابعة حالة الجلسة في الخلفية: إن انتهت صلاحيتها أثناء مرحلة الـ OTP
                    // (مثلاً تأخّر المستخدم في إدخال الرمز) نُعيد فتح جلسة جديدة تلقائيًا
                    // بدل أن ينتظر المستخدم رمزًا لجلسة لم تعد قائمة.
                    StartSessionStatusPoll();
                }
                else
                {
                    ShowError(ApiErrorBorder, ApiErrorText,
                        result.ErrorMessage ?? "فَشَل فَتح جَلسة الدَّفع.");
                }
            }
            finally
            {
                // Disposing and clearing the source here, on every path including exceptions, is
                // what lets Escape, clicks and the poll work again.
                _activeRequestCts?.Dispose();
                _activeRequestCts = null;

                SetBusy(false);
            }
        }

        /// <summary>
        /// التحقق من أن بوّابة «موبي كاش» مُدرَجة ومفعّلة في حساب التاجر لدى DPay،
        /// وأن المبلغ ضمن حدّيها الأدنى والأقصى، قبل إرسال الكرت للبوّابة.
        /// تُعيد رسالة عربية واضحة عند المنع، أو null إن كان كل شيء سليمًا.
        /// </summary>
        private async System.Threading.Tasks.Task<string?> CheckMobiCashAvailableAsync(CancellationToken ct)
        {
            // forceRefresh false allows a cached method list. The checks below run in order, and
            // the first one that fails returns its message.
            var methodsResult = await _client.GetPayMethodsCachedAsync(
                _settings.MobiCashBaseUrl,
                _settings.ActiveToken!,
                ct,
                forceRefresh: false);

            if (!methodsResult.Success || methodsResult.Data == null)
            {
                return "تَعَذَّر الاتِّصال بِـ DPay لِلتَحَقُّق مِن البَوّابة:\n  • " +
                       (methodsResult.ErrorMessage ?? "خَطأ غَير مَعروف") +
                       "\n\nتَحَقَّق مِن الإنترنِت وَإعدادات الدَّفع الإلكتروني.";
            }

            // The tag match ignores case; if several entries match, only the first is checked.
            DPayMethodInfo? mobicash = methodsResult.Data.FirstOrDefault(m =>
                string.Equals(m.Tag, "mobicash", StringComparison.OrdinalIgnoreCase));

            if (mobicash == null)
            {
                return "بَوّابة 'موبي كاش' غَير مُدرَجة في قائِمة بَوّاباتك في DPay.\n" +
                       "تَواصَل مَع DPay لِإدراجها (support@dpay.ly).";
            }

            if (!mobicash.Active)
            {
                return "بَوّابة 'موبي كاش' مُعَطَّلة حالياً مِن جانِب DPay.\n" +
                       "أَعِد المُحاولة بَعد قَليل أَو راسِل support@dpay.ly.";
            }

            // Active is checked in every mode, Enabled only outside sandbox mode.
            if (!_settings.SandboxMode && !mobicash.Enabled)
            {
                return "بَوّابة 'موبي كاش' غَير مُفَعَّلة في حِسابك التَّاجِر بـ DPay.\n" +
                       "ادخُل لَوحة DPay → Payment Methods → فَعِّل MobiCash.";
            }
            // Both limits are optional and inclusive. With MinDeposit 10, an amount of 10.00
            // passes and 9.99 is refused; a null limit is not checked.
            if (mobicash.MinDeposit.HasValue && _amount < mobicash.MinDeposit.Value)
            {
                return $"المَبلَغ {_amount:N2} د.ل أَقَل مِن الحَدّ الأدنى لِبَوّابة 'موبي كاش' " +
                       $"({mobicash.MinDeposit.Value:N2} د.ل).";
            }
            if (mobicash.MaxDeposit.HasValue && _amount > mobicash.MaxDeposit.Value)
            {
                return $"المَبلَغ {_amount:N2} د.ل أَكبَر مِن الحَدّ الأقصى لِبَوّابة 'موبي كاش' " +
                       $"({mobicash.MaxDeposit.Value:N2} د.ل).";
            }

            return null; // كل شيء تمام
        }

        // ==========================================
        // الخطوة 2→3: تأكيد OTP
        // ==========================================

        private async System.Threading.Tasks.Task TryVerifyAsync()
        {
            // A code shorter than 4 characters, e.g. "123", is refused before any call; no upper
            // length is checked here.
            var otp = (OtpTextBox.Text ?? "").Trim();
            if (otp.Length < 4)
            {
                ShowError(ApiErrorBorder, ApiErrorText, "أَدخِل رَمز التَّحقُّق المَطلوب.");
                return;
            }

            // SessionId is null only before the first session opens or after a return to the card
            // stage.
            if (!SessionId.HasValue)
            {
                ShowError(ApiErrorBorder, ApiErrorText,
                    "الجَلسة غَير صَحيحة. أَعِد المُحاولة مِن البِداية.");
                return;
            }

            SetBusy(true, "جارِ تَأكيد الدَّفع...");

            // إيقاف المتابعة مؤقتًا أثناء التأكيد، ثم نُعيد التشغيل إذا لم تُغلق النافذة
            StopSessionStatusPoll();
            // Marks that the gateway may charge this session. From now on
            // EnsureSessionNotPaidAsync asks the gateway before a new session, a card change or a
            // cancel, until the outcome is known.
            _verifyAttempted = true;

            // هل نُعيد تشغيل المتابعة إذا بقينا في مرحلة الـ OTP؟ (خطأ مؤقت/قابل للمحاولة)
            // لا نفعل ذلك بعد paid/مرفوض نهائيًا، ولا إذا فتحنا جلسة جديدة تلقائيًا
            // (المتابعة تبدأ معها عبر TryReopenSessionAsync).
            bool resumePoll = false;

            _activeRequestCts = new CancellationTokenSource();

            try
            {
                // The result is handled in three tiers: paid with a transaction id, a gateway
                // status without payment, and a failed call whose ErrorCode picks the next step.
                var result = await _client.VerifySessionAsync(
                    _settings.MobiCashBaseUrl,
                    _settings.ActiveToken!,
                    SessionId.Value,
                    otp,
                    DPayErrorMapper.GatewayKind.MobiCash,
                    _activeRequestCts.Token);

                // A paid status without a transaction id is not accepted here. It falls into the
                // switch below and shows the unexpected-status message.
                if (result.Success && result.Data != null &&
                    string.Equals(result.Data.Status, "paid", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(result.Data.TxId))
                {
                    TxId = result.Data.TxId;
                    // An amount of 0 or less is stored as null, meaning the gateway gave no usable
                    // amount.
                    GatewayAmount = result.Data.Amount > 0 ? result.Data.Amount : null;
                    MoveToResultStage(true);
                    return;
                }

                // العملية تمّت جزئيًا أو رُفضت من البوّابة بدل فشل تقني حقيقي.
                if (result.Success && result.Data != null &&
                    !string.IsNullOrWhiteSpace(result.Data.Status))
                {
                    var status = result.Data.Status!.ToLowerInvariant();
                    string gatewayMessage;
                    bool terminal = false;
                    // failed, declined, rejected and expired end the session. pending and unknown
                    // statuses keep it and resume polling, so the poll can still pick up a later
                    // paid state.
                    switch (status)
                    {
                        case "failed":
                        case "declined":
                        case "rejected":
                            terminal = true;
                            gatewayMessage = !string.IsNullOrWhiteSpace(result.Data.Message)
                                ? result.Data.Message!
                                : "تَم رَفض العَملية مِن جانِب البَوّابة.\n" +
                                  "قَد يَكون السَّبَب: رَمز تَحقُّق خاطِئ، رَصيد غَير كافٍ، أَو الكَرت غَير مُسَجَّل.";
                            break;
                        case "expired":
                            terminal = true;
                            gatewayMessage = "انتَهَت صَلاحية الجَلسة. أَعِد البَدء مِن جَديد.";
                            break;
                        case "pending":
                            gatewayMessage = "العَملية لا تَزال قَيد المُعالَجة. أَعِد المُحاولة بَعد لَحظات.";
                            break;
                        default:
                            gatewayMessage = $"حالة غَير مُتَوَقَّعة مِن البَوّابة ({status}).";
                            break;
                    }

                    ShowError(ApiErrorBorder, ApiErrorText, gatewayMessage);

                    if (terminal)
                    {
                        _sessionClosed = true;
                        PrimaryButton.IsEnabled = false;
                        OtpTextBox.IsEnabled = false;
                        // A terminal status means the session was not paid, so later steps need
                        // not ask the gateway about it first.
                        _verifyAttempted = false;
                    }
                    else
                    {
                        resumePoll = true;
                    }
                    return;
                }

                // جلسة منتهية أو رمز خاطئ → نُعيد فتح جلسة جديدة تلقائيًا، لكن نُميّز
                // بين الحالتين:
                //   - SESSION_NOT_PENDING: الجلسة نفسها انتهت صلاحيتها، الرمز لم يكن
                //     خاطئًا → لا داعي لعدّاد محاولات ولا رسالة إضافية مزعجة.
                //   - INVALID_OTP: الجلسة ما زالت سليمة لكن الرمز غير صحيح → نعمل
                //     بعدّاد محاولات، ونُعيد الفتح فقط بعد N محاولات خاطئة.
                if (result.ErrorCode == "SESSION_NOT_PENDING")
                {
                    // resumePoll stays false here: the reopen starts its own poll when it
                    // succeeds.
                    await TriggerAutoRestartAsync(
                        "انتَهَت صَلاحية الجَلسة الحالية. جارِ فَتح جَلسة جَديدة...");
                }
                else if (result.ErrorCode == "INVALID_OTP")
                {
                    // The counter resets only when a new session opens, so two wrong codes on one
                    // session always lead to a reopen.
                    _wrongOtpInCurrentSession++;

                    if (_wrongOtpInCurrentSession >= MaxWrongOtpBeforeRestart)
                    {
                        await TriggerAutoRestartAsync(
                            $"تَم إدخال رَمز خاطِئ {_wrongOtpInCurrentSession} مَرَّات. جارِ إرسال رَمز جَديد...");
                    }
                    else
                    {
                        // رمز خاطئ ومازلنا في نفس الجلسة → نحتفظ برقم الكرت ونسمح
                        // بإعادة المحاولة بنفس الكرت.
                        ShowError(ApiErrorBorder, ApiErrorText,
                            $"رَمز التَّحقُّق غَير صَحيح ({_wrongOtpInCurrentSession}/{MaxWrongOtpBeforeRestart}). أَعِد المُحاولة.");
                        OtpTextBox.SelectAll();
                        OtpTextBox.Focus();
                        resumePoll = true;
                    }
                }
                else
                {
                    // Any other failure, such as a timeout, keeps the session and the attempted
                    // flag. The poll and EnsureSessionNotPaidAsync can then still find out whether
                    // the charge went through.
                    var message = result.ErrorMessage ?? "فَشَل تَأكيد الدَّفع.";
                    ShowError(ApiErrorBorder, ApiErrorText,
                        message + "\nقد يكون المبلغ خُصم — لا تُعِد الإرسال: نتحقّق من الحالة تلقائياً قبل أي خطوة.");
                    resumePoll = true;
                }
            }
            finally
            {
                _activeRequestCts?.Dispose();
                _activeRequestCts = null;
                SetBusy(false);

                // إعادة تشغيل متابعة الجلسة، مع تجنّب التكرار إذا كانت المتابعة
                // قد بدأت بالفعل أو كانت إعادة الفتح التلقائية جارية.
                if (resumePoll && _stage == Stage.Otp &&
                    SessionId != null && _pollTimer == null && !_isReopening)
                {
                    // These checks skip the restart when the reopen path already started a timer,
                    // when a reopen is running, or when the dialog has left the code stage, e.g.
                    // after a paid result.
                    StartSessionStatusPoll();
                }
            }
        }

        /// <summary>
        /// بعد محاولة تأكيد سابقة، قد تكون الجلسة قد خُصمت عند DPay حتى لو لم تصلنا
        /// الاستجابة. هذه الدالة تتحقّق من حالة الجلسة وتمنع فتح جلسة جديدة
        /// (أو الإلغاء) فوق جلسة محتمل نجاحها.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> EnsureSessionNotPaidAsync(bool forCancel)
        {
            // Returning true lets the caller go on. With no confirm attempted, or no session,
            // nothing can have been charged, so no request is made.
            if (!_verifyAttempted || SessionId == null) return true;

            // The poll stops so it cannot race this lookup. It is restarted below only when the
            // answer stays undecided, or the cancel is declined, while still in the code stage.
            StopSessionStatusPoll();
            SetBusy(true, "جارِ التَّحقُّق مِن حالة الدَّفع قَبل المُتابَعة...");
            DPaySessionCheck check;
            try
            {
                // نسأل DPay عن الحالة الفعلية للجلسة السابقة قبل أي خطوة جديدة.
                check = await DPaySessionResolver.ResolveAsync(
                    _client, _settings, SessionId.Value,
                    DPayErrorMapper.GatewayKind.MobiCash,
                    default, 2);
            }
            finally { SetBusy(false); }

            // A paid session found here finishes the payment instead of the requested action, and
            // false stops the caller.
            if (check.State == DPaySessionState.Paid)
            {
                TxId = check.TxId;
                GatewayAmount = check.Amount;
                MoveToResultStage(true);
                return false;
            }
            // NotPaid clears the flag, so a later call for the same session goes ahead without a
            // new lookup.
            if (check.State == DPaySessionState.NotPaid)
            {
                _verifyAttempted = false;
                return true;
            }

            // With the state unknown, a cancel goes ahead only if the user confirms the
            // destructive prompt. The session id, amount and card are then passed to
            // DPaySaleCoordinator.RecordUnverifiedSession before the caller closes.
            if (forCancel && DialogHelper.ConfirmDestructive(
                    DPaySessionResolver.CancelUnknownConfirmMessage(_amount),
                    "حالة الدفع غير معروفة",
                    "إلغاءٌ رغم ذلك"))
            {
                DPaySaleCoordinator.RecordUnverifiedSession(
                    SessionId.Value, _amount, "mobicash", CardNumber);
                return true;
            }

            // A declined prompt on cancel leaves the dialog open without a message; callers that
            // are not cancelling get the explanation below instead.
            if (!forCancel)
            {
                // غير مؤكَّد (مهلة/خلل جزئي): نُبقي النافذة مفتوحة بدل فتح جلسة جديدة
                // كي لا يحدث خصم مزدوج ما لم نتأكد أن الجلسة السابقة لم تُخصم.
                ShowError(ApiErrorBorder, ApiErrorText,
                    "تعذّر التحقق من حالة جلسة الدفع السابقة عند DPay (الإنترنت أو البوّابة).\n" +
                    "لا نفتح جلسةً جديدة قبل أن نتأكّد أن الزبون لم يُخصم منه — كي لا يُخصم مرّتين.\n" +
                    "انتظر لحظات ثم أعد المحاولة.");
            }
            if (_stage == Stage.Otp) StartSessionStatusPoll();
            return false;
        }

        /// <summary>
        /// إعادة فتح جلسة موبي كاش تلقائيًا بدون تدخل المستخدم:
        ///   - بعد استنفاذ محاولات رمز خاطئ.
        ///   - بعد انتهاء صلاحية الجلسة.
        ///
        /// مهم: هذا الإجراء يعيد فتح جلسة جديدة **فقط** إذا كان رقم الكرت
        /// ما زال متاحًا.
        /// </summary>
        private async System.Threading.Tasks.Task TriggerAutoRestartAsync(string statusMessage)
        {
            // _isReopening keeps this method and the poll-driven reopen from running together. It
            // is cleared in finally on every path.
            if (_isReopening) return;
            _isReopening = true;
            try
            {
                // Reached only from TryVerifyAsync after a confirm attempt, so this asks the
                // gateway about the old session before a new one opens.
                if (!await EnsureSessionNotPaidAsync(false)) return;
                // Ends any busy state left over, so the status message shows with the inputs
                // usable during the short delay.
                SetBusy(false);
                ShowError(ApiErrorBorder, ApiErrorText, statusMessage);

                // مهلة قصيرة (نصف ثانية) ليرى المستخدم رسالة الإعادة،
                // ثمّ نعيد فتح جلسة جديدة بنفس الكرت.
                await System.Threading.Tasks.Task.Delay(500);

                // CTS جديد إذا لم يكن هناك واحد صالح (حراسة إضافية)
                if (_activeRequestCts == null || _activeRequestCts.IsCancellationRequested)
                {
                    _activeRequestCts?.Dispose();
                    _activeRequestCts = new CancellationTokenSource();
                }

                // When called from TryVerifyAsync, the confirm's token source is still set and is
                // reused here. TryVerifyAsync's finally disposes it after this returns.
                var success = await TryReopenSessionAsync(
                    _activeRequestCts.Token,
                    "جارِ إرسال رَمز تَحقُّق جَديد للزَّبون...");

                if (success)
                {
                    _wrongOtpInCurrentSession = 0;
                    ShowSuccessNotice("✓ تَم إرسال رَمز جَديد للزَّبون. أَدخِل الرَّمز الآن.");
                }
            }
            finally
            {
                _isReopening = false;
            }
        }

        // ==========================================
        // تبديل المراحل
        // ==========================================

        private void MoveToOtpStage(string card)
        {
            // Switches panels and texts to the code stage. The caller starts the status poll
            // itself.
            _stage = Stage.Otp;

            CardStagePanel.Visibility = Visibility.Collapsed;
            OtpStagePanel.Visibility = Visibility.Visible;
            ResultStagePanel.Visibility = Visibility.Collapsed;

            StageIndicatorText.Text = "الخَطوة 2 من 2";
            PrimaryButton.Content = "تَأكيد الدَّفع";
            OtpCardEchoText.Text = MobiCashCardValidator.FormatForDisplay(card);

            OtpTextBox.Text = "";
            OtpNoReceiveHintBorder.Visibility = Visibility.Collapsed;

            // Draws the countdown once right away, because the timer's first tick only comes a
            // second later.
            UpdateCountdownDisplay();
            _countdownTimer.Start();

            // تلميح «لم يصل الرمز؟» يظهر بعد 30 ثانية فقط. إعادة تشغيل المؤقّت هنا
            // تُعيد ضبطه إذا أُعيد الدخول إلى المرحلة أثناء مهلة الـ 30 ثانية.
            _otpHintTimer.Stop();
            _otpHintTimer.Start();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                OtpTextBox.Focus();
                Keyboard.Focus(OtpTextBox);
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void MoveBackToCardStage()
        {
            // Reached only after EnsureSessionNotPaidAsync allowed it. It clears the session id
            // and the wrong-code counter but keeps CardNumber and the typed card, so the number
            // can be edited.
            _stage = Stage.Card;

            CardStagePanel.Visibility = Visibility.Visible;
            OtpStagePanel.Visibility = Visibility.Collapsed;
            ResultStagePanel.Visibility = Visibility.Collapsed;

            StageIndicatorText.Text = "الخَطوة 1 من 2";
            PrimaryButton.Content = "إرسال رَمز التَّحقُّق";
            _sessionClosed = false;
            PrimaryButton.IsEnabled = true;

            _countdownTimer.Stop();
            _otpHintTimer.Stop();
            StopSessionStatusPoll();
            OtpNoReceiveHintBorder.Visibility = Visibility.Collapsed;

            SessionId = null;
            _wrongOtpInCurrentSession = 0;
            HideError(CardErrorBorder);
            HideError(ApiErrorBorder);

            Dispatcher.BeginInvoke(new Action(() =>
            {
                CardTextBox.Focus();
                Keyboard.Focus(CardTextBox);
                CardTextBox.SelectAll();
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        private void MoveToResultStage(bool success)
        {
            // Stops all three timers first, so nothing can change the result screen or reopen a
            // session after payment.
            _stage = Stage.Result;
            _countdownTimer.Stop();
            _otpHintTimer.Stop();
            StopSessionStatusPoll();

            CardStagePanel.Visibility = Visibility.Collapsed;
            OtpStagePanel.Visibility = Visibility.Collapsed;
            ResultStagePanel.Visibility = Visibility.Visible;

            HideError(ApiErrorBorder);
            _sessionClosed = false;
            PrimaryButton.IsEnabled = true;

            StageIndicatorText.Text = success ? "اكتَمَلَت" : "فَشَلَت";
            StageIndicatorBorder.Background = success
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#DCFCE7")!
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FEE2E2")!;
            StageIndicatorBorder.BorderBrush = success
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#86EFAC")!
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FCA5A5")!;
            StageIndicatorText.Foreground = success
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#15803D")!
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#B91C1C")!;

            ResultIconBorder.Background = success
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#DCFCE7")!
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#FEE2E2")!;
            ResultIconText.Text = success ? "✓" : "✕";
            ResultIconText.Foreground = success
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#16A34A")!
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#DC2626")!;

            ResultTitleText.Text = success ? "تَم الدَّفع بِنَجاح" : "فَشَل الدَّفع";
            ResultSubtitleText.Text = success
                ? "تَم تَأكيد العَملية وَحَفظ المَرجَع مَع الفاتورة"
                : "تَعَذَّر إتمام العَملية. أَعِد المُحاولة.";
            ResultTxIdText.Text = DPayDisplayHelper.FormatShortTxId(TxId);
            // The full id goes into the tooltip whenever there is one.
            if (!string.IsNullOrEmpty(TxId))
                ResultTxIdText.ToolTip = "النَّسخة الكامِلة: " + TxId;
            // Local clock time at which the result was shown, not a time from the gateway.
            ResultTimeText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // On success only the primary button stays, labelled as close.
            CancelButton.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
            CancelButton.Content = "إغلاق";

            PrimaryButton.Content = success ? "إغلاق" : "إعادة";

            if (success)
            {
                // Setting DialogResult throws when the window was not shown modally, and the empty
                // catch ignores that. OnEscapePressed reads this value to block Esc after success.
                try { DialogResult = true; } catch { }
                // After 1.6 seconds the close is sent back to the UI thread through the
                // dispatcher, so the cashier sees the result first. The task is not awaited.
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    await System.Threading.Tasks.Task.Delay(1600);
                    await Dispatcher.InvokeAsync(() => SafeClose(true));
                });
            }
        }

        // ==========================================
        // متابعة حالة الجلسة (مرحلة الـ OTP)
        // ==========================================

        /// <summary>
        /// بدء مؤقّت يتحقّق دوريًا من حالة الجلسة عند DPay، لاكتشاف انتهاء صلاحيتها
        /// (مثل: تأخّر الزبون في الرمز فانتهت مدّة الجلسة) قبل أن يُدخل رمزًا
        /// لجلسة لم تعد قائمة. نتوقّف تلقائيًا عند الانتقال لمرحلة أخرى.
        /// </summary>
        private void StartSessionStatusPoll()
        {
            // Any previous timer and token source are dropped first, so at most one poll timer
            // exists.
            StopSessionStatusPoll();

            _pollCts = new CancellationTokenSource();

            _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
            // Each 4-second tick starts one status request; PollSessionStatusAsync itself prevents
            // overlapping requests.
            _pollTimer.Tick += async (s, e) => await PollSessionStatusAsync();
            _pollTimer.Start();
        }

        private void StopSessionStatusPoll()
        {
            // Errors from Stop and Cancel are ignored, so this never throws to its many callers,
            // including finally blocks.
            try { _pollTimer?.Stop(); } catch { }
            _pollTimer = null;

            try { _pollCts?.Cancel(); } catch { }
            _pollCts?.Dispose();
            _pollCts = null;

            // Clearing the flag lets a new poll start even if a cancelled request has not returned
            // yet.
            _pollInProgress = false;
        }

        private async System.Threading.Tasks.Task PollSessionStatusAsync()
        {
            // Skips the tick outside the code stage, without a session, after polling stopped, or
            // while the previous request runs.
            if (_pollInProgress || _stage != Stage.Otp || SessionId == null || _pollCts == null)
                return;
            // لا تتداخل مع تأكيد الرمز أو مع إعادة الفتح التلقائية
            if (_isReopening || _activeRequestCts != null) return;

            _pollInProgress = true;
            try
            {
                var ct = _pollCts.Token;
                var statusResult = await _client.GetSessionAsync(
                    _settings.MobiCashBaseUrl,
                    _settings.ActiveToken!,
                    SessionId.Value,
                    DPayErrorMapper.GatewayKind.MobiCash,
                    ct);

                // A stop during the request cancels this token, so a late answer for an old
                // session is dropped.
                if (ct.IsCancellationRequested) return;
                // A failed call is not treated as a session change; polling goes on and the next
                // tick asks again.
                if (!statusResult.Success || statusResult.Data == null) return; // خطأ مؤقّت: نُعيد المحاولة في الجولة التالية

                var status = statusResult.Data.Status?.ToLowerInvariant();

                if (status == "paid" && !string.IsNullOrEmpty(statusResult.Data.TxId))
                {
                    TxId = statusResult.Data.TxId;
                    GatewayAmount = statusResult.Data.Amount > 0 ? statusResult.Data.Amount : null;
                    StopSessionStatusPoll();
                    MoveToResultStage(true);
                    return;
                }

                // These statuses mean the session can no longer be paid, so a new one opens with
                // the saved card. pending and any other status keep the poll running.
                if (status == "failed" || status == "declined" || status == "expired" || status == "cancelled")
                {
                    // الجلسة لم تعد قائمة: نُعيد الفتح تلقائيًا بدل انتظار رمز لن يصل.
                    StopSessionStatusPoll();
                    await AutoRestartFromPollAsync();
                }
            }
            catch (OperationCanceledException) { }
            catch { /* خطأ شبكة مؤقّت — سنحاول مجددًا بعد المهلة التالية */ }
            finally
            {
                _pollInProgress = false;
            }
        }

        /// <summary>
        /// Reopen path used by the poll. It shares the _isReopening guard with
        /// TriggerAutoRestartAsync and uses its own token source, disposed at the end.
        /// _activeRequestCts stays null, and the busy state set inside TryReopenSessionAsync
        /// disables the inputs meanwhile.
        /// </summary>
        private async System.Threading.Tasks.Task AutoRestartFromPollAsync()
        {
            if (_isReopening) return;
            _isReopening = true;
            try
            {
                ShowError(ApiErrorBorder, ApiErrorText,
                    "انتَهَت صَلاحية الجَلسة. جارِ فَتح جَلسة جَديدة...");

                await System.Threading.Tasks.Task.Delay(500);

                using var cts = new CancellationTokenSource();
                if (await TryReopenSessionAsync(cts.Token, "جارِ إرسال رَمز جَديد للزَّبون..."))
                    ShowSuccessNotice("✓ تَم إرسال رَمز جَديد للزَّبون. أَدخِل الرَّمز الآن.");
            }
            finally
            {
                _isReopening = false;
            }
        }

        private void CountdownTimer_Tick(object? sender, EventArgs e)
        {
            UpdateCountdownDisplay();
        }

        private void UpdateCountdownDisplay()
        {
            // Shows whole minutes and the seconds part of the time left, e.g. 4 minutes 5.7
            // seconds shows as 04:05. The text turns red at 60 seconds or less.
            var remain = _sessionExpiresAtUtc - DateTime.UtcNow;
            // Once expired, the timer stops and the user is told to resend. Separately, the poll
            // may reopen the session when the gateway reports it expired.
            if (remain.TotalSeconds <= 0)
            {
                _countdownTimer.Stop();
                OtpCountdownText.Text = "00:00";
                OtpCountdownText.Foreground = (System.Windows.Media.Brush)
                    new System.Windows.Media.BrushConverter().ConvertFrom("#DC2626")!;

                ShowError(ApiErrorBorder, ApiErrorText,
                    "انتَهَت صَلاحية رَمز التَّحقُّق. اضغَط 'إعادة الإرسال' لِجَلسة جَديدة.");
                return;
            }

            var minutes = (int)remain.TotalMinutes;
            var seconds = remain.Seconds;
            OtpCountdownText.Text = $"{minutes:D2}:{seconds:D2}";
            OtpCountdownText.Foreground = remain.TotalSeconds <= 60
                ? (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#DC2626")!
                : (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFrom("#D97706")!;
        }

        private async void ChangeCardLink_Click(object sender, RoutedEventArgs e)
        {
            // A card change is blocked while a request runs and, after a confirm attempt, until
            // the gateway shows the old session was not paid.
            if (_activeRequestCts != null) return;
            if (!await EnsureSessionNotPaidAsync(false)) return;
            MoveBackToCardStage();
        }

        private async void ResendOtpLink_Click(object sender, RoutedEventArgs e)
        {
            if (_activeRequestCts != null) return;
            // Same gate as the card change, so a resend never opens a second session over one that
            // may already be charged.
            if (!await EnsureSessionNotPaidAsync(false)) return;
            // احتياطيًا: إن لم يكن رقم الكرت محفوظًا → نعود لمرحلة الكرت
            if (string.IsNullOrEmpty(CardNumber)) { MoveBackToCardStage(); return; }

            // This source marks the resend as a running request until the finally block clears it.
            _activeRequestCts = new CancellationTokenSource();
            try
            {
                await TryReopenSessionAsync(
                    _activeRequestCts.Token,
                    "جارِ إعادة إرسال الرَّمز...");
            }
            finally
            {
                _activeRequestCts?.Dispose();
                _activeRequestCts = null;
            }
        }

        /// <summary>
        /// يعيد فتح الجلسة بنفس الكرت المحفوظ:
        ///   - يستدعي /session/open من جديد.
        ///   - ينسخ SessionId و expiry الجديدين.
        ///   - يصفر الـ OTP ويصفّر عدّاد المحاولات.
        ///   - يعيد ضبط المؤقت والمتابعة.
        ///
        /// يُستخدم من: رابط "إعادة الإرسال" + الإعادة التلقائية عند الانتهاء
        /// أو عند تجاوز حد المحاولات الخاطئة.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TryReopenSessionAsync(
            CancellationToken ct, string busyMessage)
        {
            // With no saved card, nothing is sent and nothing on screen changes; callers treat
            // false as "not reopened".
            if (string.IsNullOrEmpty(CardNumber)) return false;

            SetBusy(true, busyMessage);
            // The old session's poll stops before the request, so it cannot trigger a second
            // reopen while this one runs.
            StopSessionStatusPoll();

            try
            {
                var result = await _client.OpenMobiCashSessionAsync(
                    _settings.MobiCashBaseUrl,
                    _settings.ActiveToken!,
                    _amount,
                    CardNumber,
                    ct);

                // On failure the previous session id and the running countdown are left as they
                // were.
                if (!result.Success || result.Data == null)
                {
                    ShowError(ApiErrorBorder, ApiErrorText,
                        result.ErrorMessage ?? "فَشَل إعادة فَتح الجَلسة.");
                    return false;
                }

                // إذا جاءت الجلسة الجديدة فورًا في حالة failed، لا نُظهر رمزًا ولا
                // نعرض عدّادًا يوهم الزبون أن الرمز سيصله.
                var reopenStatus = result.Data.Status?.ToLowerInvariant();
                if (reopenStatus is "failed" or "declined" or "rejected")
                {
                    var reason = result.Data.FailureReason
                        ?? result.Data.Error
                        ?? result.Data.Code
                        ?? "فَشَلَت العَملية فَوراً مِن جانِب البَوّابة.";
                    ShowError(ApiErrorBorder, ApiErrorText, reason);
                    _sessionClosed = true;
                    PrimaryButton.IsEnabled = false;
                    OtpTextBox.IsEnabled = false;
                    return false;
                }

                // The new session fully replaces the old one: id, attempted flag, expiry and
                // wrong-code counter. EnsureSessionNotPaidAsync no longer looks at the old
                // session.
                SessionId = result.Data.SessionId;
                _verifyAttempted = false;
                _sessionExpiresAtUtc = result.Data.ExpiredAt?.ToUniversalTime()
                                        ?? DateTime.UtcNow.AddMinutes(5);

                // تصفير حالة المحاولات الخاطئة
                _wrongOtpInCurrentSession = 0;

                // تجهيز حقول OTP
                OtpTextBox.Text = "";
                _sessionClosed = false;
                OtpTextBox.IsEnabled = true;
                PrimaryButton.IsEnabled = true;
                OtpNoReceiveHintBorder.Visibility = Visibility.Collapsed;
                HideError(ApiErrorBorder);

                UpdateCountdownDisplay();
                _countdownTimer.Start();

                _otpHintTimer.Stop();
                _otpHintTimer.Start();

                // Polling now follows the new session id, since the poll reads SessionId on each
                // tick.
                StartSessionStatusPoll();

                Dispatcher.BeginInvoke(new Action(() =>
                {
                    OtpTextBox.Focus();
                    Keyboard.Focus(OtpTextBox);
                }), System.Windows.Threading.DispatcherPriority.Input);

                return true;
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// يعرض رسالة نجاح مؤقتة في شريط الخطأ (مع قلب الألوان للأخضر للقراءة المريحة).
        ///
        /// نستخدم نفس الشريط بدل بناء نظام إشعارات كامل — رسائل
        /// النجاح قصيرة وتُستبدل تلقائيًا بالرسالة التالية.
        /// </summary>
        private void ShowSuccessNotice(string message)
        {
            // Reuses the gateway message border with green brushes. ShowError always sets its red
            // brushes back, so the next error does not keep these colors.
            ApiErrorText.Text = message;
            ApiErrorBorder.Background = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFrom("#ECFDF5")!;
            ApiErrorBorder.BorderBrush = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFrom("#86EFAC")!;
            ApiErrorText.Foreground = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFrom("#15803D")!;
            ApiErrorBorder.Visibility = Visibility.Visible;
        }

        private async void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // الإغلاق حسب المرحلة:
            //   - مرحلة Result مع مرجع دفع: المعاملة اكتملت، فقط نُغلق.
            //   - غير ذلك: نتحقّق أولاً من أن الجلسة لم تُخصم قبل الإلغاء.
            if (_stage == Stage.Result && !string.IsNullOrEmpty(TxId))
            {
                // A finished payment closes with success and skips the paid check.
                SafeClose(true);
                return;
            }

            // _leaving drops repeat presses of Cancel, Esc or the header close while the paid
            // check from an earlier press is still waiting.
            if (_leaving) return; // جاري مغادرة النافذة — لا طلبات جديدة
            _leaving = true;
            try
            {
                // لا نسمح بالإلغاء إذا تبيّن أن الجلسة دُفعت بالفعل
                if (!await EnsureSessionNotPaidAsync(true)) return;

                // Cancels a request still in flight, e.g. one running when the header close button
                // was pressed, since SetBusy does not disable that button.
                _activeRequestCts?.Cancel();
                _countdownTimer.Stop();
                StopSessionStatusPoll();

                SafeClose(false);
            }
            finally { _leaving = false; }
        }

        // ==========================================
        // مساعدات UI
        // ==========================================

        private void SetBusy(bool busy, string? message = null)
        {
            // A null message keeps the previous busy text. Every input and both links follow the
            // busy flag, and the confirm button and code box also stay off while _sessionClosed
            // is set; the header close button does not.
            BusyIndicatorPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            if (message != null) BusyMessageText.Text = message;

            PrimaryButton.IsEnabled = !busy && !_sessionClosed;
            CancelButton.IsEnabled = !busy;
            CardTextBox.IsEnabled = !busy;
            OtpTextBox.IsEnabled = !busy && !_sessionClosed;
            ChangeCardLink.IsEnabled = !busy;
            ResendOtpLink.IsEnabled = !busy;
        }

        private static void ShowError(Border container, TextBlock textBlock, string message)
        {
            textBlock.Text = message;
            // Red brushes are set on every call, so a border that ShowSuccessNotice turned green
            // reads as an error again.
            container.Background = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFrom("#FEF2F2")!;
            container.BorderBrush = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFrom("#FCA5A5")!;
            textBlock.Foreground = (System.Windows.Media.Brush)
                new System.Windows.Media.BrushConverter().ConvertFrom("#B91C1C")!;
            container.Visibility = Visibility.Visible;
        }

        private static void HideError(Border container)
        {
            container.Visibility = Visibility.Collapsed;
        }
    }
}
