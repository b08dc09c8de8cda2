/*
 * Runs a two-step mobile-wallet payment inside a modal dialog. The cashier enters a phone number,
 * a gateway session is opened (which sends an SMS code), and the code is then verified to obtain a
 * transaction id, which callers read from TxId, SessionId, CustomerPhone and GatewayAmount. _stage
 * decides which panel is visible and what PrimaryButton does, and a non-null _activeRequestCts
 * acts as the busy flag that blocks overlapping requests. During the code stage, a 4-second poll
 * watches the session so a payment that succeeded without a verify reply still reaches the result
 * stage. Every path that would abandon a session after a verify attempt first calls
 * EnsureSessionNotPaidAsync, and _isReopening keeps poll-driven and verify-driven restarts from
 * running together.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DPay;

namespace pos_app.Shared.Dialogs.DPay;

// ====================================================================================
// DPayEdfaliDialog — مَودال دَفع "إدفَع لي" بِرَقم الهاتِف وَرَمز التَّحقُّق.
//
// هذا الـ dialog مَسؤول عَن كامِل دَورة الدَّفع عَبر EDFali:
//   1) الزَّبون يُدخِل رَقم الهاتِف المُرتَبِط بِبرنامَج ادفع لي
//   2) POS يَطلُب OTP مِن DPay
//   3) الزَّبون يُدخِل رَمز التَّحقُّق الذي وَصَلَه بِالـ SMS
//   4) POS يَتَحَقَّق مِن الرَّمز ونَحصُل على `txId` (TxId).
//
// أَثناء مَرحلة الرَّمز نَفحَص حالة الجَلسة في الخَلفِيَّة لِمَنع الخَصم المُزدَوَج.
// ====================================================================================

public partial class DPayEdfaliDialog : BaseResponsiveDialog
{
    // ────────────────────────── الـ states ──────────────────────────

    private enum Stage
    {
        Phone,    // المَرحلة 1: إدخال رَقم الهاتِف
        Otp,      // المَرحلة 2: تَحَقُّق بِالـ OTP
        Result    // الخَطوة 3: النَّتيجَة النِّهائيَّة (نَجاح أَو فَشَل)
    }

    /// <summary>
    /// Starts at Phone, which matches the markup: PhoneStagePanel is visible and the other two
    /// stage panels are collapsed.
    /// </summary>
    private Stage _stage = Stage.Phone;

    /// <summary>
    /// Fixed at construction and sent unchanged with every session open, every reopen and the
    /// min/max deposit check; it is also exposed as ChargedAmount.
    /// </summary>
    private readonly decimal _amount;
    private readonly DPaySettings _settings;
    /// <summary>
    /// One client per dialog, shared by the availability check, session open, verify and the
    /// background poll.
    /// </summary>
    private readonly DPayApiClient _client = new();
    /// <summary>
    /// One-second timer that recomputes the remaining time from _sessionExpiresAtUtc on each tick,
    /// so missed ticks never cause drift.
    /// </summary>
    private readonly DispatcherTimer _countdownTimer;
    /// <summary>
    /// One-shot 30-second timer that reveals the "code not received" hint; it is restarted each
    /// time a new code is sent.
    /// </summary>
    private readonly DispatcherTimer _otpHintTimer;

    // وَقت انتهاء صَلاحية الجَلسة الحالي (لِعَدّاد الـ OTP).
    private DateTime _sessionExpiresAtUtc;

    // خِلال فَتح/التَّحَقُّق لا نُسمِح بإعادة المُحاولة (زَر الرَّجوع مَعطَّل).
    private CancellationTokenSource? _activeRequestCts;

    // حالة فَحص الجَلسة في الخَلفِيَّة (مُراقَبة حالة session عِندَما يَصل الزَّبون إلى OTP)
    // لِمَنع DOUBLE-CHARGE إذا تَم الدَّفع بالفِعل لكن رَدّ الـ verify لَم يَصِل إلى الـ POS.
    // كُل 4 ثَوانٍ نَفحَص حالة الجَلسة ونَستَجيب فَوراً إذا كانَت "paid" أو "failed" أو "expired".
    private CancellationTokenSource? _pollCts;
    /// <summary>
    /// Null whenever no poll is running; TryVerifyAsync checks for null so it never starts a second
    /// poll on top of one begun by a reopen.
    /// </summary>
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// DispatcherTimer keeps ticking while an awaited GetSessionAsync is still pending, so this
    /// flag stops a tick from starting an overlapping status request.
    /// </summary>
    private bool _pollInProgress;

    // قُفل مَنع إعادة فَتح متعدِّدة مُتَزامِنة (auto-restart نَتيجة polling + button click مَعاً).
    private volatile bool _isReopening;

    // عَدّاد الأخطاء في الإدخال لِكُل session — بَعد حَدّ مُعَيَّن نُعيد OPEN تِلقائيَّاً:
    // الزَّبون أَدخَل رَمَز خاطِئ مرَّتَين → لا توقُّف، نُرسِل رَمَز جَديد.
    private int _wrongOtpInCurrentSession;
    /// <summary>
    /// With a value of 2, the first INVALID_OTP reply shows "(1/2)" and the second triggers an
    /// automatic reopen with a fresh code.
    /// </summary>
    private const int MaxWrongOtpBeforeRestart = 2;

    // هَل المُستَخدم ضَغَط verify على الأَقَل مَرَّة واحِدَة مَع إدخال رَمز؟ إذا نعم
    // فَـ Escape/تَغيير الرَّقم/إعادة الإرسال يَتطَلَّب فَحص حالة الجَلسة أَوَّلاً
    // لِـ فَهم إن كان الدَّفع تَمَّ من قَبل (وإعادة استخدام txId) قَبل فَتح جَلسة جَديدة.
    private bool _verifyAttempted;

    // قُفل مَنع double-close: لو الزَّبون ضَغَط Escape/Cancel/X في نَفس اللَّحظة.
    private bool _leaving;

    /// <summary>
    /// Set while the current session can no longer be confirmed; SetBusy then keeps the confirm
    /// button and code box disabled.
    /// </summary>
    private bool _sessionClosed;

    // ────────────────────────── الخَصائِص القابِلَة للقراءة ──────────────────────────

    public string? TxId { get; private set; }
    /// <summary>
    /// Replaced on every successful open or reopen, and cleared when the dialog returns to the
    /// phone stage.
    /// </summary>
    public long? SessionId { get; private set; }
    public string? CustomerPhone { get; private set; }
    /// <summary>
    /// Always the constructor amount; GatewayAmount holds what the gateway reported, and it may be
    /// null.
    /// </summary>
    public decimal ChargedAmount => _amount;
    /// <summary>
    /// Set only on a paid outcome, and left null when the gateway reports an amount of zero or
    /// less.
    /// </summary>
    public decimal? GatewayAmount { get; private set; }

    // ────────────────────────── البِناء ──────────────────────────

#pragma warning disable CS0618 // Designer-only constructor - XAML self-test
    [Obsolete("XAML self-test only")]
    public DPayEdfaliDialog()
    {
        // Only loads the markup; the settings, the timers and the Return-key handlers that the
        // other constructor sets up are never created here.
        InitializeComponent();
    }
#pragma warning restore CS0618

    public DPayEdfaliDialog(decimal amount, DPaySettings settings)
    {
        // InitializeComponent must run first, because it assigns the named elements that the
        // following lines write to.
        InitializeComponent();
        _amount = amount;
        // A null settings object throws before any timer or handler is attached.
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));

        // "N2" formats with the current culture and two decimals, e.g. 1234.5 becomes "1,234.50"
        // under an invariant-like culture.
        AmountValueText.Text = amount.ToString("N2");
        HeaderSubtitleText.Text = _settings.SandboxMode
            ? "وَضع تَجريبي (Sandbox) — لا خَصم حَقيقي"
            : "دَفع إلكتروني آمِن عَبر DPay";

        // Created here but not started until MoveToOtpStage, so nothing ticks during the phone
        // stage.
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += CountdownTimer_Tick;

        _otpHintTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // Stops itself on its first tick, which makes it one-shot; the hint appears only if the
        // dialog is still in the code stage at that moment.
        _otpHintTimer.Tick += (_, _) =>
        {
            _otpHintTimer.Stop();
            if (_stage == Stage.Otp)
            {
                OtpNoReceiveHintBorder.Visibility = Visibility.Visible;
            }
        };

        // Return goes through PrimaryButton_Click rather than the button itself, so it hits the
        // same busy guard and stage switch; marking it handled stops further processing of the
        // key.
        PhoneTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
                e.Handled = true;
            }
        };

        // Same Return routing as the phone box, so pressing Enter in the code box submits the
        // verify.
        OtpTextBox.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return)
            {
                PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
                e.Handled = true;
            }
        };
    }

    // ────────────────────────── Lifecycle ──────────────────────────

    protected override void OnDialogInitialized()
    {
        base.OnDialogInitialized();
        // Deferred to Loaded priority so that focus is set after the visual tree is ready; Focus
        // sets logical focus and Keyboard.Focus moves keyboard input.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            PhoneTextBox.Focus();
            System.Windows.Input.Keyboard.Focus(PhoneTextBox);
        }), DispatcherPriority.Loaded);
    }

    protected override void OnScaleApplied(double scaleFactor)
    {
        base.OnScaleApplied(scaleFactor);
        // Dividing by scaleFactor converts the screen height into the dialog's unscaled units,
        // e.g. a 1080 screen at scale 1.5 gives 720, minus 60 leaves a MaxHeight of 660.
        double availableHeight = SystemParameters.PrimaryScreenHeight;
        DialogBorder.MaxHeight = (availableHeight / scaleFactor) - 60;
    }

    protected override void OnEscapePressed()
    {
        // Escape يَعمل بِنَفس سُلوك زَر الإلغاء (مَشروط بِـ SessionId لو Verify فَشل جُزئيَّاً).
        if (_activeRequestCts != null || _isReopening) return;
        // After a successful result, DialogResult is already true and an automatic close is
        // pending, so Escape does nothing.
        if (_stage == Stage.Result && DialogResult == true) return;
        // Otherwise Escape takes the full Cancel path, including the paid-status check and the
        // possible confirmation prompt.
        CancelButton_Click(CancelButton, new RoutedEventArgs());
    }

    /// <summary>
    /// Left empty on purpose, so a click outside the dialog never ends a payment in progress.
    /// </summary>
    protected override void OnBackgroundClick()
    {
        // عَمداً لا نَفعل شَيء: لا نُريد إغلاق العَمليَّة بِضَغطة خاطِئة.
    }

    // ────────────────────────── Validation على الـ inputs ──────────────────────────

    private void PhoneTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // نَقبَل الأَرقام والمَسافات واليَصلة (لِأَنَّ الزَّبون قَد يَكتَب 091 234 5678 أَو 0912-3456789).
        e.Handled = !Regex.IsMatch(e.Text, @"^[\d\s\-]+$");
    }

    /// <summary>
    /// Any edit to the phone clears both the phone error and the API error, so a stale message
    /// never sits next to new input.
    /// </summary>
    private void PhoneTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        HideError(PhoneErrorBorder);
        HideError(ApiErrorBorder);
    }

    /// <summary>
    /// This only filters typed characters; TryVerifyAsync still enforces the minimum length before
    /// anything is sent.
    /// </summary>
    private void OtpTextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // رَمز التَّحَقُّق عَدَد فَقَط.
        e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
    }

    /// <summary>
    /// The code stage has no error border of its own, so only the shared API error is cleared.
    /// </summary>
    private void OtpTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        HideError(ApiErrorBorder);
    }

    // ────────────────────────── المَرحلة 1: فَتح الجَلسة ──────────────────────────

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // The Return-key handlers call this method directly, bypassing the disabled button, so
        // this guard is what actually stops a second open or verify while one is in flight.
        if (_activeRequestCts != null) return;

        switch (_stage)
        {
            case Stage.Phone:
                await TryOpenSessionAsync();
                break;
            case Stage.Otp:
                await TryVerifyAsync();
                break;
            case Stage.Result:
                // Closes with a true result; once a success is shown, the same button is
                // relabelled as the close button.
                SafeClose(true);
                break;
        }
    }

    private async System.Threading.Tasks.Task TryOpenSessionAsync()
    {
        string rawPhone = PhoneTextBox.Text;
        // Validate returns null for acceptable input, or a message to display; Sanitize runs only
        // after validation passes, and its output is what gets sent and stored.
        string? localValidationError = EdfaliPhoneValidator.Validate(rawPhone);
        if (localValidationError != null)
        {
            ShowError(PhoneErrorBorder, PhoneErrorText, localValidationError);
            return;
        }
        string phone = EdfaliPhoneValidator.Sanitize(rawPhone);

        // Returns before _activeRequestCts is created, so the finally block below does not run for
        // this case.
        if (string.IsNullOrWhiteSpace(_settings.ActiveToken))
        {
            ShowError(ApiErrorBorder, ApiErrorText,
                "لَم يَتِم ضَبط API Token. الرَّجاء فَتح الإعدادات → وَسائِل الدَّفع الإلكتروني.");
            return;
        }

        // Assigned before the first await, so the re-entry guard is already in place while the
        // availability check is pending.
        _activeRequestCts = new CancellationTokenSource();

        try
        {
            // نَفحَص حالَة البَوّابة العامَّة `edfali` قَبل فَتح session كي لا يَعرِض DPay
            // رِسالة عامَّة "فَشَل فَتح جَلسة الدَّفع" حين تَكون البَوّابة سَبَب الفَشَل.
            SetBusy(true, "جارِ التَّحقُّق مِن حالة البَوّابة...");
            // A non-null message means the gateway cannot take this payment; the method returns
            // early, and finally still clears the busy state and the token source.
            string? availabilityError = await CheckEdfaliAvailableAsync(_activeRequestCts.Token);
            if (availabilityError != null)
            {
                ShowError(ApiErrorBorder, ApiErrorText, availabilityError);
                return;
            }

            SetBusy(true, "جارِ إرسال رَمز التَّحقُّق...");

            // ActiveToken was checked as non-blank above; the same token source covers both the
            // availability check and the open call.
            var result = await _client.OpenEdfaliSessionAsync(
                _settings.BaseUrl, _settings.ActiveToken!, _amount, phone, _activeRequestCts.Token);

            if (result.Success && result.Data != null)
            {
                SessionId = result.Data.SessionId;
                CustomerPhone = phone;
                // A brand-new session has had no verify attempt yet, so cancelling or changing the
                // phone will not trigger a status check for it.
                _verifyAttempted = false; // جَلسة جَديدة → لا يَحقُّ لها تَجاوُز التَّحقُّق

                // لو رَدَّ فَتح الجَلسة بِحالة نِهائيَّة فاشِلة نَعرِض رِسالة البَوّابة
                // بِالتَّفضيل: FailureReason → Error → Code.
                string? openStatus = result.Data.Status?.ToLowerInvariant();
                // The status is lower-cased before comparing, so "Declined" matches; any other
                // value, or null, continues into the code stage.
                if (openStatus == "failed" || openStatus == "declined" || openStatus == "rejected")
                {
                    // Takes the first non-null of these fields and falls back to a fixed message;
                    // the dialog stays on the phone stage.
                    string errMsg = result.Data.FailureReason
                        ?? result.Data.Error
                        ?? result.Data.Code
                        ?? "فَشَلَت العَملية فَوراً مِن جانِب البَوّابة (الرَّقم قَد لا يَكون مُسَجَّلاً).";
                    ShowError(ApiErrorBorder, ApiErrorText, errMsg);
                    return;
                }

                // ExpiredAt is converted to UTC for the countdown; when it is absent, a 5-minute
                // window from now is assumed, matching the "05:00" text in the markup.
                _sessionExpiresAtUtc = result.Data.ExpiredAt?.ToUniversalTime()
                                      ?? DateTime.UtcNow.AddMinutes(5);
                // The stage is switched before polling starts, because PollSessionStatusAsync
                // returns immediately unless _stage is Otp.
                MoveToOtpStage(phone);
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
            // Runs on every exit, including early returns; setting the field to null re-opens the
            // PrimaryButton_Click guard.
            _activeRequestCts?.Dispose();
            _activeRequestCts = null;
            SetBusy(false);
        }
    }

    /// <summary>
    /// يَفحَص حالَة بَوّابة EDFali عَبر قائِمة بَوّابات الدَّفع (pay-methods).
    /// يَرُد <c>null</c> عِندما البَوّابة مُتاحة، وإلّا رِسالة عَرَبيَّة واضِحة.
    /// </summary>
    private async Task<string?> CheckEdfaliAvailableAsync(CancellationToken ct)
    {
        // Any failure or empty result becomes a connectivity message, so the open call is never
        // attempted.
        var pmResult = await _client.GetPayMethodsCachedAsync(
                _settings.BaseUrl, _settings.ActiveToken!, ct, false);

        if (!pmResult.Success || pmResult.Data == null)
        {
            return $"تَعَذَّر الاتِّصال بِـ DPay لِلتَحَقُّق مِن البَوّابة:\n" +
                   $"  • {pmResult.ErrorMessage ?? "خَطأ غَير مَعروف"}\n\n" +
                   $"تَحَقَّق مِن الإنترنِت وَإعدادات الدَّفع الإلكتروني.";
        }

        // The tag is matched case-insensitively, and the first matching entry is used.
        var edfali = pmResult.Data.FirstOrDefault(m =>
            string.Equals(m.Tag, "edfali", StringComparison.OrdinalIgnoreCase));

        if (edfali == null)
        {
            return "بَوّابة 'ادفع لي' غَير مُدرَجة في قائِمة بَوّابات حِسابك في DPay.\n" +
                   "تَواصَل مَع DPay لِإدراجها (support@dpay.ly).";
        }
        // Active is required in every mode, while Enabled is required only when SandboxMode is
        // off.
        if (!edfali.Active)
        {
            return "بَوّابة 'ادفع لي' مُعَطَّلة حالياً مِن جانِب DPay.\n" +
                   "أَعِد المُحاولة بَعد قَليل أَو راسِل support@dpay.ly.";
        }
        if (!_settings.SandboxMode && !edfali.Enabled)
        {
            return "بَوّابة 'ادفع لي' غَير مُفَعَّلة في حِسابك التَّاجِر بـ DPay.\n" +
                   "ادخُل لَوحة DPay → Payment Methods → فَعِّل EDFali.";
        }
        // Both bounds are inclusive: with a minimum of 10, an amount of 10.00 passes and 9.99 is
        // rejected, and a missing bound is never checked.
        if (edfali.MinDeposit.HasValue && _amount < edfali.MinDeposit.Value)
        {
            return $"المَبلَغ {_amount:N2} د.ل أَقَل مِن الحَدّ الأدنى لِبَوّابة 'ادفع لي' " +
                   $"({edfali.MinDeposit.Value:N2} د.ل).";
        }
        if (edfali.MaxDeposit.HasValue && _amount > edfali.MaxDeposit.Value)
        {
            return $"المَبلَغ {_amount:N2} د.ل أَكبَر مِن الحَدّ الأقصى لِبَوّابة 'ادفع لي' " +
                   $"({edfali.MaxDeposit.Value:N2} د.ل).";
        }

        // Null is the only "available" answer; TryOpenSessionAsync treats any string as a blocking
        // message.
        return null;
    }

    // ────────────────────────── المَرحلة 2: التَّحَقُّق بِالـ OTP ──────────────────────────

    private async System.Threading.Tasks.Task TryVerifyAsync()
    {
        // A null text becomes empty before trimming, so whitespace-only input fails the length
        // check.
        string otp = (OtpTextBox.Text ?? "").Trim();

        // Fewer than 4 digits is rejected locally, e.g. "123"; the markup's MaxLength of 8 caps
        // the upper end.
        if (otp.Length < 4)
        {
            ShowError(ApiErrorBorder, ApiErrorText, "أَدخِل رَمز التَّحقُّق المَطلوب.");
            return;
        }
        // Without an open session there is nothing to verify against; the cashier has to restart
        // from the phone stage.
        if (!SessionId.HasValue)
        {
            ShowError(ApiErrorBorder, ApiErrorText, "الجَلسة غَير صَحيحة. أَعِد المُحاولة مِن البداية.");
            return;
        }

        // نُجَمِّد الـ polling لو Verify شَغَّال — كي لا يَتصادَمان.
        SetBusy(true, "جارِ تَأكيد الدَّفع...");
        // Polling stops before the verify request so that a tick cannot act on the same session
        // mid-request; a tick would also bail out while _activeRequestCts is set.
        StopSessionStatusPoll();

        // Set before the request, so even a network failure counts as an attempt and forces a
        // status check before the session can be abandoned.
        _verifyAttempted = true;
        // Only outcomes that leave the session still usable set this flag; the finally block uses
        // it to restart polling.
        bool resumePoll = false;
        _activeRequestCts = new CancellationTokenSource();

        try
        {
            var verifyResult = await _client.VerifySessionAsync(
                _settings.BaseUrl, _settings.ActiveToken!, SessionId.Value, otp,
                DPayErrorMapper.GatewayKind.Edfali, _activeRequestCts.Token);

            // Success needs all four conditions; a "paid" status with an empty TxId falls through
            // to the next branch and is reported as an unexpected status "(paid)".
            if (verifyResult.Success
                && verifyResult.Data != null
                && string.Equals(verifyResult.Data.Status, "paid", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(verifyResult.Data.TxId))
            {
                TxId = verifyResult.Data.TxId;
                // Zero or negative amounts are stored as null rather than as a number.
                GatewayAmount = verifyResult.Data.Amount > 0 ? verifyResult.Data.Amount : null;
                // Returns with resumePoll still false; MoveToResultStage has already stopped every
                // timer.
                MoveToResultStage(success: true);
                return;
            }

            // حالات أُخرى رَدَّها DPay: FAILED (reason في body أيضاً)
            if (verifyResult.Success
                && verifyResult.Data != null
                && !string.IsNullOrWhiteSpace(verifyResult.Data.Status))
            {
                string statusLower = verifyResult.Data.Status.ToLowerInvariant();
                string statusMsg;
                bool noRetry = false;

                // These are terminal outcomes: noRetry keeps polling stopped, and the gateway's
                // own message is preferred over the fixed text.
                if (statusLower == "failed" || statusLower == "declined" || statusLower == "rejected")
                {
                    noRetry = true;
                    statusMsg = !string.IsNullOrWhiteSpace(verifyResult.Data.Message)
                        ? verifyResult.Data.Message!
                        : "تَم رَفض العَملية مِن جانِب البَوّابة.\nقَد يَكون السَّبَب: رَمز تَحقُّق خاطِئ، رَصيد غَير كافٍ، أَو الرَّقم غَير مُسَجَّل.";
                }
                else if (statusLower == "expired")
                {
                    noRetry = true;
                    statusMsg = "انتَهَت صَلاحية الجَلسة. أَعِد البَدء مِن جَديد.";
                }
                else if (statusLower == "pending")
                {
                    // لا تَزال تُعالَج — نَدَع الـ polling يَستمر
                    statusMsg = "العَملية لا تَزال قَيد المُعالَجة. أَعِد المُحاولة بَعد لَحظات.";
                }
                else
                {
                    // Covers any status not handled above, including "paid" without a TxId.
                    statusMsg = $"حالة غَير مُتَوَقَّعة مِن البَوّابة ({statusLower}).";
                }

                ShowError(ApiErrorBorder, ApiErrorText, statusMsg);

                if (noRetry)
                {
                    // حالة نهائيَّة — لا نُعيد polling.
                    _sessionClosed = true;
                    PrimaryButton.IsEnabled = false;
                    OtpTextBox.IsEnabled = false;
                    // The session is finished, so later cancel, change-phone or resend actions
                    // skip the paid-status check.
                    _verifyAttempted = false; // لا نُشير بأنَّ verify رُكِّز — الجلسة ماتت أصلاً
                }
                else
                {
                    resumePoll = true;
                }
                return;
            }

            // The gateway says this session can no longer be verified; the restart first checks
            // whether it was paid, because _verifyAttempted is already true.
            if (verifyResult.ErrorCode == "SESSION_NOT_PENDING")
            {
                await TriggerAutoRestartAsync(
                    "انتَهَت صَلاحية الجَلسة الحالية. جارِ فَتح جَلسة جَديدة...");
                return;
            }

            if (verifyResult.ErrorCode == "INVALID_OTP")
            {
                // Counted per session and reset whenever a new session is opened.
                _wrongOtpInCurrentSession++;
                // Example: on the second wrong code the counter reaches 2, equal to the limit, so
                // a new code is sent instead of showing "(2/2)".
                if (_wrongOtpInCurrentSession >= MaxWrongOtpBeforeRestart)
                {
                    await TriggerAutoRestartAsync(
                        $"تَم إدخال رَمز خاطِئ {_wrongOtpInCurrentSession} مَرَّات. " +
                        "جارِ إرسال رَمز جَديد...");
                    return;
                }
                ShowError(ApiErrorBorder, ApiErrorText,
                    $"رَمز التَّحقُّق غَير صَحيح ({_wrongOtpInCurrentSession}/{MaxWrongOtpBeforeRestart}). أَعِد المُحاولة.");
                // Selecting the old code lets the cashier type the replacement straight over it.
                OtpTextBox.SelectAll();
                OtpTextBox.Focus();
                resumePoll = true;
                return;
            }

            {
                // خَطأ آخَر (شَبَكة أو 4xx/5xx) — قَد يَكون الخَصم تَمَّ فِعلاً.
                // نُظهِر الخطأ ونَستَمر في الـ polling كي يَعرِف POS إن تَم الدَّفع فعلاً.
                string msg = verifyResult.ErrorMessage ?? "فَشَل تَأكيد الدَّفع.";
                ShowError(ApiErrorBorder, ApiErrorText,
                    msg + "\nقد يكون المبلغ خُصم — لا تُعِد الإرسال: نتحقّق من الحالة تلقائياً قبل أي خطوة.");
                resumePoll = true;
            }
        }
        finally
        {
            _activeRequestCts?.Dispose();
            _activeRequestCts = null;
            SetBusy(false);
            // فقط لو بدلنا stage أو الجلسة انتهت، لا نَستأنف
            if (resumePoll && _stage == Stage.Otp && SessionId.HasValue && _pollTimer == null && !_isReopening)
            {
                StartSessionStatusPoll();
            }
        }
    }

    /// <summary>
    /// يَتحَقَّق مِن حالة الجَلسة الحاليَّة لِمَعرفة إن كانت انتَهَت بِنَجاح من قَبل (الخَصم حَصَل)،
    /// وفي هذه الحالة يَنتَقِل إلى النَّتيجَة بـ txId الأصلي ويَرجِع false.
    /// يَرجِع true عِندما يَكون فَتح جَلسة جَديدة أَو الإغلاق آمِناً.
    /// لو بَقيَت الحالة غَير مَعروفة: عِند الإلغاء يُسأَل الكاشير، وإلّا يَرجِع false.
    /// </summary>
    private async Task<bool> EnsureSessionNotPaidAsync(bool forCancel)
    {
        // Returns true without any network call when no verify has been attempted on the current
        // session, or when no session exists.
        if (!_verifyAttempted || !SessionId.HasValue) return true;

        // The poll is stopped so it cannot race the resolver; it is restarted at the end only for
        // the unknown outcome.
        StopSessionStatusPoll();
        SetBusy(true, "جارِ التَّحقُّق مِن حالة الدَّفع قَبل المُتابَعة...");

        DPaySessionCheck resolved;
        try
        {
            // Called with no cancellation token, so cancelling the dialog cannot interrupt this
            // check.
            resolved = await DPaySessionResolver.ResolveAsync(
                _client, _settings, SessionId.Value, DPayErrorMapper.GatewayKind.Edfali,
                default, 2);
        }
        finally
        {
            SetBusy(false);
        }

        // Paid: the result stage uses the resolver's transaction id, and returning false tells the
        // caller not to open or close anything.
        if (resolved.State == DPaySessionState.Paid)
        {
            TxId = resolved.TxId;
            GatewayAmount = resolved.Amount;
            MoveToResultStage(success: true);
            return false;
        }
        // NotPaid clears the attempt flag, so repeated actions on this same session skip the
        // check.
        if (resolved.State == DPaySessionState.NotPaid)
        {
            // الجلسة مرفوضة/منتهية حقاً — open جديد آمن ولا خصم مُحتمل.
            _verifyAttempted = false;
            return true;
        }

        // حالة غير معروفة: الخصم إمّا تمّ أو لا — لا يمكن التأكّد الآن.
        // عند الإلغاء ندع الكاشير يقرّر: الخروج يحذّر صراحةً من الخصم المحتمل.
        if (forCancel && DialogHelper.ConfirmDestructive(
                DPaySessionResolver.CancelUnknownConfirmMessage(_amount),
                "حالة الدفع غير معروفة", "إلغاءٌ رغم ذلك"))
        {
            DPaySaleCoordinator.RecordUnverifiedSession(
                SessionId.Value, _amount, "edfali", CustomerPhone);
            return true;
        }

        // Resend, change-phone and auto-restart get this message instead of a prompt, and they
        // stay on the current session.
        if (!forCancel)
        {
            ShowError(ApiErrorBorder, ApiErrorText,
                "تعذّر التحقق من حالة جلسة الدفع السابقة عند DPay (الإنترنت أو البوّابة).\n" +
                "لا نفتح جلسةً جديدة قبل أن نتأكّد أن الزبون لم يُخصم منه — كي لا يُخصم مرّتين.\n" +
                "انتظر لحظات ثم أعد المحاولة.");
        }
        // A declined prompt or a non-cancel path lands here; polling resumes so that a late "paid"
        // can still complete the sale.
        if (_stage == Stage.Otp) StartSessionStatusPoll();
        return false;
    }

    // ────────────────────────── المَرحلة 3: النَّتيجَة ──────────────────────────

    /// <summary>
    /// يَفتَح جَلسة دَفع جَديدة تِلقائيَّاً عِندما تَنتَهي الجَلسة الحالية
    /// (OTP خَطأ مُتَكَرِّر / SESSION_NOT_PENDING).
    /// يُرسِل رَمز تَحَقُّق جَديد من DPay مَع رِسالة واضِحة للكاشير تَشرح السَّبب.
    /// قَبل ذلك نَفحَص إن كانت الجَلسة نَفسها قَد تَمَّت بَنجاح لِتَجَنُّب DOUBLE-CHARGE.
    /// </summary>
    private async Task TriggerAutoRestartAsync(string statusMessage)
    {
        // Shared with AutoRestartFromPollAsync; all of this runs on the UI thread, so
        // check-then-set is enough to stop a second restart starting across the awaits below.
        if (_isReopening) return;
        _isReopening = true;
        try
        {
            // لو الجَلسة السَّابِقة تَمَّت بَنجاح (PAID) → EnsureSessionNotPaidAsync يَستدعي
            // MoveToResultStage(success:true) بَدَل الفَتح، ولا يَكون هُناك جَلسة ثانية للخَصم.
            if (!await EnsureSessionNotPaidAsync(false))
            {
                return;
            }

            SetBusy(false);
            ShowError(ApiErrorBorder, ApiErrorText, statusMessage);

            // Keeps the restart message readable for half a second before the reopen's busy text
            // appears.
            await System.Threading.Tasks.Task.Delay(500);

            // Only ever called from inside TryVerifyAsync, whose token source is normally still
            // live and is reused here; that keeps the busy guard set during the reopen, and
            // TryVerifyAsync's finally disposes whichever instance the field holds.
            if (_activeRequestCts == null || _activeRequestCts.IsCancellationRequested)
            {
                _activeRequestCts?.Dispose();
                _activeRequestCts = new CancellationTokenSource();
            }

            var reopened = await TryReopenSessionAsync(
                _activeRequestCts.Token,
                "جارِ إرسال رَمز تَحقُّق جَديد للزَّبون...");

            // On failure, TryReopenSessionAsync has already shown the gateway's error, so nothing
            // more is done here.
            if (reopened)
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

    /// <summary>
    /// Also used after a first successful open; reopens reset the same controls themselves without
    /// switching panels.
    /// </summary>
    private void MoveToOtpStage(string phone)
    {
        _stage = Stage.Otp;
        PhoneStagePanel.Visibility = Visibility.Collapsed;
        OtpStagePanel.Visibility = Visibility.Visible;
        ResultStagePanel.Visibility = Visibility.Collapsed;

        StageIndicatorText.Text = "الخَطوة 2 من 2";
        PrimaryButton.Content = "تَأكيد الدَّفع";

        // Shows the sanitized phone in display format after a fixed prefix, so the cashier can
        // confirm where the code went.
        OtpPhoneEchoText.Text = "+218 " + EdfaliPhoneValidator.FormatForDisplay(phone);
        OtpTextBox.Text = "";
        OtpNoReceiveHintBorder.Visibility = Visibility.Collapsed;

        // Called once right away so the label is correct before the timer's first tick a second
        // later.
        UpdateCountdownDisplay();
        _countdownTimer.Start();

        // Stop then Start restarts the full 30-second interval even if the timer was already
        // running.
        _otpHintTimer.Stop();
        _otpHintTimer.Start();

        Dispatcher.BeginInvoke(new Action(() =>
        {
            OtpTextBox.Focus();
            System.Windows.Input.Keyboard.Focus(OtpTextBox);
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Clears SessionId and the wrong-code counter but keeps CustomerPhone; callers reach this only
    /// after EnsureSessionNotPaidAsync allowed it, or when no phone is known.
    /// </summary>
    private void MoveBackToPhoneStage()
    {
        _stage = Stage.Phone;
        PhoneStagePanel.Visibility = Visibility.Visible;
        OtpStagePanel.Visibility = Visibility.Collapsed;
        ResultStagePanel.Visibility = Visibility.Collapsed;
        StageIndicatorText.Text = "الخَطوة 1 من 2";

        PrimaryButton.Content = "إرسال رَمز التَّحقُّق";
        // Re-enabled explicitly, because terminal verify or reopen outcomes may have disabled it.
        _sessionClosed = false;
        PrimaryButton.IsEnabled = true;
        _countdownTimer.Stop();
        _otpHintTimer.Stop();
        StopSessionStatusPoll();
        OtpNoReceiveHintBorder.Visibility = Visibility.Collapsed;
        SessionId = null;
        _wrongOtpInCurrentSession = 0;

        HideError(PhoneErrorBorder);
        HideError(ApiErrorBorder);

        Dispatcher.BeginInvoke(new Action(() =>
        {
            PhoneTextBox.Focus();
            System.Windows.Input.Keyboard.Focus(PhoneTextBox);
            PhoneTextBox.SelectAll();
        }), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Stops the countdown, hint and poll first, so no timer can switch the stage back after a
    /// result is shown.
    /// </summary>
    private void MoveToResultStage(bool success)
    {
        _stage = Stage.Result;
        _countdownTimer.Stop();
        _otpHintTimer.Stop();
        StopSessionStatusPoll();

        PhoneStagePanel.Visibility = Visibility.Collapsed;
        OtpStagePanel.Visibility = Visibility.Collapsed;
        ResultStagePanel.Visibility = Visibility.Visible;
        HideError(ApiErrorBorder);
        _sessionClosed = false;
        PrimaryButton.IsEnabled = true;

        StageIndicatorText.Text = success ? "اكتَمَلَت" : "فَشَلَت";
        // Every call parses fresh brushes from hex strings; success and failure each get their own
        // set.
        StageIndicatorBorder.Background = success
            ? (Brush)new BrushConverter().ConvertFrom("#DCFCE7")!
            : (Brush)new BrushConverter().ConvertFrom("#FEE2E2")!;
        StageIndicatorBorder.BorderBrush = success
            ? (Brush)new BrushConverter().ConvertFrom("#86EFAC")!
            : (Brush)new BrushConverter().ConvertFrom("#FCA5A5")!;
        StageIndicatorText.Foreground = success
            ? (Brush)new BrushConverter().ConvertFrom("#15803D")!
            : (Brush)new BrushConverter().ConvertFrom("#B91C1C")!;

        ResultIconBorder.Background = success
            ? (Brush)new BrushConverter().ConvertFrom("#DCFCE7")!
            : (Brush)new BrushConverter().ConvertFrom("#FEE2E2")!;
        ResultIconText.Text = success ? "✓" : "✕";
        ResultIconText.Foreground = success
            ? (Brush)new BrushConverter().ConvertFrom("#16A34A")!
            : (Brush)new BrushConverter().ConvertFrom("#DC2626")!;
        ResultTitleText.Text = success ? "تَم الدَّفع بِنَجاح" : "فَشَل الدَّفع";
        ResultSubtitleText.Text = success
            ? "تَم تَأكيد العَملية وَحَفظ المَرجَع مَع الفاتورة"
            : "تَعَذَّر إتمام العَملية. أَعِد المُحاولة.";
        // The label shows a shortened id, and the tooltip carries the full value only when TxId is
        // non-empty.
        ResultTxIdText.Text = DPayDisplayHelper.FormatShortTxId(TxId);
        if (!string.IsNullOrEmpty(TxId))
        {
            ResultTxIdText.ToolTip = "النَّسخة الكامِلة: " + TxId;
        }
        // Uses local time, formatted with a fixed pattern.
        ResultTimeText.Text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        // A successful result leaves only PrimaryButton; CancelButton_Click would also close with
        // true in that state.
        CancelButton.Visibility = success ? Visibility.Collapsed : Visibility.Visible;
        CancelButton.Content = "إغلاق";
        PrimaryButton.Content = success ? "إغلاق" : "إعادة";

        // إغلاق تِلقائي بعد 1.6 ثانية في حالة النَّجاح — لا نَنتَظر ضَغطة الزَّر.
        if (success)
        {
            // Any exception from setting DialogResult is ignored, so the delayed close below is
            // always scheduled.
            try { DialogResult = true; } catch { }
            // The 1.6-second wait runs on a thread-pool thread, and SafeClose is marshalled back
            // through Dispatcher because window members can only be touched on the UI thread.
            _ = System.Threading.Tasks.Task.Run(async () =>
            {
                await System.Threading.Tasks.Task.Delay(1600);
                await Dispatcher.InvokeAsync(() => SafeClose(true));
            });
        }
    }

    // ────────────────────────── فَحص حالة الجَلسة في الخَلفِيَّة ──────────────────────────

    /// <summary>
    /// يَبدأ timer يَفحَص حالة الجَلسة كُل 4 ثَوانٍ في المَرحلة 2 (OTP).
    /// يُوقِف أَوَّلاً أي timer/cancellation source سابِق.
    /// يَتَوَقَّف عِندما: paid/failed/cancelled/expired | Escape | changePhone | cancel.
    /// </summary>
    private void StartSessionStatusPoll()
    {
        // Stopping first guarantees at most one poll timer and one poll token source at any time.
        StopSessionStatusPoll();
        _pollCts = new CancellationTokenSource();
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        // The tick handler awaits the poll, which catches its own exceptions, so failures never
        // escape into the dispatcher.
        _pollTimer.Tick += async (_, _) => await PollSessionStatusAsync();
        _pollTimer.Start();
    }

    private void StopSessionStatusPoll()
    {
        try { _pollTimer?.Stop(); } catch { }
        _pollTimer = null;
        // Cancelling aborts any in-flight status request; the captured token in
        // PollSessionStatusAsync then stops that request's result from being applied.
        try { _pollCts?.Cancel(); } catch { }
        _pollCts?.Dispose();
        _pollCts = null;
        // Reset here so that a poll started right after a stop is not blocked by an old request
        // that is still unwinding.
        _pollInProgress = false;
    }

    /// <summary>
    /// دَورَة polling واحِدَة: يَفحَص الحالة. لو paid نَنتَقِل إلى RESULT-stage بالـ txId.
    /// لو failed/declined/expired/cancelled نَفتَح جَلسة جَديدة تِلقائيَّاً.
    /// لو pending/خَطأ نَستَمر بالـ polling بِصَمت.
    /// </summary>
    private async Task PollSessionStatusAsync()
    {
        // Skips the tick if a previous status request is still pending, if the stage has changed,
        // if there is no session, or if polling has been stopped.
        if (_pollInProgress || _stage != Stage.Otp || !SessionId.HasValue || _pollCts == null)
        {
            return;
        }
        // لا polling إذا Verify شَغَّال أو الجَلسة عم تُعاد فَتحها (الـPollTimer لازم يَبقى STOPPED)
        if (_isReopening || _activeRequestCts != null)
        {
            return;
        }

        _pollInProgress = true;
        try
        {
            // The token is captured before the await, so a stop or restart that replaces _pollCts
            // during the request is still seen on the old token at the next check.
            var ct = _pollCts.Token;
            var result = await _client.GetSessionAsync(
                _settings.BaseUrl, _settings.ActiveToken!, SessionId.Value,
                DPayErrorMapper.GatewayKind.Edfali, ct);

            // A poll that was stopped while waiting discards its answer, even if the answer was a
            // success.
            if (ct.IsCancellationRequested) return;

            // Failed requests are ignored silently, and the next tick retries four seconds later.
            if (!result.Success || result.Data == null)
            {
                // خطأ شَبَكة / token / 5xx → نَستَمر بالـ polling بِصَمت
                return;
            }

            string? statusLower = result.Data.Status?.ToLowerInvariant();

            // A paid status without a TxId is not treated as final, so polling continues.
            if (statusLower == "paid" && !string.IsNullOrEmpty(result.Data.TxId))
            {
                TxId = result.Data.TxId;
                GatewayAmount = result.Data.Amount > 0 ? result.Data.Amount : null;
                StopSessionStatusPoll();
                MoveToResultStage(success: true);
                return;
            }
            // The gateway has just reported a non-paid terminal state, so the reopen skips the
            // paid check that TriggerAutoRestartAsync performs.
            if (statusLower == "failed" || statusLower == "declined" || statusLower == "expired" || statusLower == "cancelled")
            {
                StopSessionStatusPoll();
                await AutoRestartFromPollAsync();
            }
            // else: pending/processing → احتفظ بالـ poll
        }
        catch (OperationCanceledException) { /* أُلغي عَمداً — لا شيء لِلتَسجيل */ }
        catch
        {
            // أي خطأ غير متوقَّع → نَعتَبره غير حاسِم ونَستَمر بالـ polling
        }
        finally
        {
            _pollInProgress = false;
        }
    }

    /// <summary>
    /// يَعيد تَشغيل الجَلسة تِلقائيَّاً عِندما يَنتَهي OTP بالفَشل أو انتَهَت الجَلسة
    /// مِن خَلفِيَّة polling. يَعرض رِسالة عَربيَّة واضِحة للكاشير والزَّبون،
    /// ثم يَفتَح جَلسة جَديدة بِنَفس رَقم الهاتِف (SMS جديد) — أَنضَف من إلغاء صَريح للمُستَخدم.
    /// </summary>
    private async Task AutoRestartFromPollAsync()
    {
        // Shares the re-entry flag with TriggerAutoRestartAsync, so a verify-driven restart and a
        // poll-driven restart never overlap.
        if (_isReopening) return;
        _isReopening = true;
        try
        {
            ShowError(ApiErrorBorder, ApiErrorText,
                "انتَهَت صَلاحية الجَلسة. جارِ فَتح جَلسة جَديدة...");
            await System.Threading.Tasks.Task.Delay(500);

            // This local token source is not stored in _activeRequestCts; it is disposed when the
            // method returns, and nothing else can cancel it.
            using var cts = new CancellationTokenSource();
            var reopened = await TryReopenSessionAsync(cts.Token,
                "جارِ إرسال رَمز جَديد للزَّبون...");

            // لا نُعيد StartSessionStatusPoll هُنا لأنَّ TryReopenSessionAsync يَستَدعيه بِنَفسه.
            if (reopened)
            {
                ShowSuccessNotice("✓ تَم إرسال رَمز جَديد للزَّبون. أَدخِل الرَّمز الآن.");
            }
        }
        finally
        {
            _isReopening = false;
        }
    }

    // ────────────────────────── عَدّاد الـ OTP ──────────────────────────

    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        UpdateCountdownDisplay();
    }

    private void UpdateCountdownDisplay()
    {
        // Example: with 4 minutes 5.7 seconds left, TotalMinutes truncates to 4 and Seconds is 5,
        // so the label shows "04:05"; minutes are not capped at 59.
        TimeSpan remaining = _sessionExpiresAtUtc - DateTime.UtcNow;
        // At zero the timer stops and the expiry message is shown; nothing is reopened
        // automatically from here, so the cashier has to press resend.
        if (remaining.TotalSeconds <= 0)
        {
            _countdownTimer.Stop();
            OtpCountdownText.Text = "00:00";
            OtpCountdownText.Foreground = (Brush)new BrushConverter().ConvertFrom("#DC2626")!;
            ShowError(ApiErrorBorder, ApiErrorText,
                "انتَهَت صَلاحية رَمز التَّحقُّق. اضغَط 'إعادة الإرسال' لِجَلسة جَديدة.");
            return;
        }

        int totalMinutes = (int)remaining.TotalMinutes;
        int seconds = remaining.Seconds;
        OtpCountdownText.Text = $"{totalMinutes:D2}:{seconds:D2}";
        // At 60 seconds or less, the remaining time switches to the warning brush.
        OtpCountdownText.Foreground = remaining.TotalSeconds <= 60
            ? (Brush)new BrushConverter().ConvertFrom("#DC2626")!
            : (Brush)new BrushConverter().ConvertFrom("#0F766E")!;
    }

    // ────────────────────────── روابط التَّحَوُّل بين المَراحِل ──────────────────────────

    private async void ChangePhoneLink_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while any request is in flight, for the same reason as the PrimaryButton_Click
        // guard.
        if (_activeRequestCts != null) return;
        // قبل الرّجوع للمرحلة 1 يَجب فَحص حالة الجَلسة القَديمة لِتَجَنّب الخَصم المُزدَوَج.
        // لو EnsureSessionNotPaidAsync وَجَد "Paid" → MoveToResultStage(success:true) =
        // إغلاق شفافٍ بِـ txId صحيح، نفس نتيجة الدفع الناجح.
        if (!await EnsureSessionNotPaidAsync(false))
        {
            return;
        }
        // Reached only when the old session is confirmed not paid, or when no verify was ever
        // attempted on it.
        MoveBackToPhoneStage();
    }

    private async void ResendOtpLink_Click(object sender, RoutedEventArgs e)
    {
        // Resend is blocked during a request, so two sessions can never be opened at the same
        // time.
        if (_activeRequestCts != null) return;
        // نَفس المَبدأ — قبل إعادة الإرسال نَفحَص الجَلسة القَديمة
        // لِأَنَّ resend = open() جَديدة = SMS جَديد ولا يُلغي الجَلسة القَديمة.
        if (!await EnsureSessionNotPaidAsync(false))
        {
            return;
        }
        // Without a remembered phone there is nothing to reopen with, so the cashier re-enters the
        // number.
        if (string.IsNullOrEmpty(CustomerPhone))
        {
            MoveBackToPhoneStage();
            return;
        }

        // Setting the shared field keeps the Enter key and the other links from starting another
        // request during the resend.
        _activeRequestCts = new CancellationTokenSource();
        try
        {
            await TryReopenSessionAsync(_activeRequestCts.Token, "جارِ إعادة إرسال الرَّمز...");
        }
        finally
        {
            _activeRequestCts?.Dispose();
            _activeRequestCts = null;
        }
    }

    /// <summary>
    /// يَفتَح جَلسة جَديدة بِنَفس رَقم الهاتِف ويُعيد ضَبط مَرحلة الرَّمز.
    /// يَرجِع true عِند النَّجاح.
    /// </summary>
    private async Task<bool> TryReopenSessionAsync(CancellationToken ct, string busyMessage)
    {
        // Needs the phone saved by an earlier successful open; without it, returns false before
        // touching any UI.
        if (string.IsNullOrEmpty(CustomerPhone)) return false;

        SetBusy(true, busyMessage);
        // The old session's poll stops here, and a new poll is started only after the new session
        // is accepted.
        StopSessionStatusPoll();

        try
        {
            var result = await _client.OpenEdfaliSessionAsync(
                _settings.BaseUrl, _settings.ActiveToken!, _amount, CustomerPhone!, ct);

            // On failure the previous SessionId is kept and no poll is restarted, while the
            // countdown keeps running against the old expiry time.
            if (!result.Success || result.Data == null)
            {
                ShowError(ApiErrorBorder, ApiErrorText,
                    result.ErrorMessage ?? "فَشَل إعادة فَتح الجَلسة.");
                return false;
            }

            // نفس الـ defensive check في TryOpenSessionAsync — افتح فقط إذا
            // Status لم يكن failed/declined/rejected.
            string? reopenStatus = result.Data.Status?.ToLowerInvariant();
            // Applies the same terminal-status check as the first open, using the same fallback
            // order for the message.
            if (reopenStatus == "failed" || reopenStatus == "declined" || reopenStatus == "rejected")
            {
                string errMsg = result.Data.FailureReason
                    ?? result.Data.Error
                    ?? result.Data.Code
                    ?? "فَشَلَت العَملية فَوراً مِن جانِب البَوّابة.";
                ShowError(ApiErrorBorder, ApiErrorText, errMsg);
                _sessionClosed = true;
                PrimaryButton.IsEnabled = false;
                OtpTextBox.IsEnabled = false;
                return false;
            }

            // From here on every piece of per-session state is replaced, so verify, poll and
            // countdown all refer to the new session.
            SessionId = result.Data.SessionId;
            // A fresh session has had no verify attempt, so the paid-status check is not needed
            // for it yet.
            _verifyAttempted = false;
            _sessionExpiresAtUtc = result.Data.ExpiredAt?.ToUniversalTime() ?? DateTime.UtcNow.AddMinutes(5);
            _wrongOtpInCurrentSession = 0;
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

            // polling للجَلسة الجديدة كَذلِك
            StartSessionStatusPoll();

            Dispatcher.BeginInvoke(new Action(() =>
            {
                OtpTextBox.Focus();
                System.Windows.Input.Keyboard.Focus(OtpTextBox);
            }), DispatcherPriority.Loaded);

            return true;
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// يَعرِض رِسالة نَجاح خَضراء في خانة الخَطأ (لِسُرعة البِناء بَدَل الفَصل).
    /// </summary>
    private void ShowSuccessNotice(string message)
    {
        // Reuses the shared error border with success colours; ShowError rewrites all three
        // colours each time, so the next error restores the error styling.
        ApiErrorText.Text = message;
        ApiErrorBorder.Background = (Brush)new BrushConverter().ConvertFrom("#ECFDF5")!;
        ApiErrorBorder.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#86EFAC")!;
        ApiErrorText.Foreground = (Brush)new BrushConverter().ConvertFrom("#15803D")!;
        ApiErrorBorder.Visibility = Visibility.Visible;
    }

    private async void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // After a successful result, cancel simply confirms the close; no status check is needed.
        if (_stage == Stage.Result && !string.IsNullOrEmpty(TxId))
        {
            SafeClose(true);
            return;
        }

        // قُفل _leaving يَمنَع تَكرار الإغلاق عِند الضَّغط المُتَكَرِّر على Escape.
        if (_leaving) return;
        // The flag is cleared in finally, so if the check refuses to close, a later press can try
        // again.
        _leaving = true;
        try
        {
            // Passing true lets an unknown status turn into a confirmation prompt instead of
            // blocking the cancel outright.
            if (!await EnsureSessionNotPaidAsync(true))
            {
                return;
            }

            // Cancels any in-flight open or verify, and stops both timers, before closing with a
            // false result.
            _activeRequestCts?.Cancel();
            _countdownTimer.Stop();
            StopSessionStatusPoll();
            SafeClose(false);
        }
        finally
        {
            _leaving = false;
        }
    }

    // ────────────────────────── أدوات مُساعِدة UI ──────────────────────────

    private void SetBusy(bool busy, string? message = null)
    {
        BusyIndicatorPanel.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        // A null message leaves the previous busy text in place, which hidden states do not show
        // anyway.
        if (message != null) BusyMessageText.Text = message;
        // Disables every input, including both links; the Enter key still reaches
        // PrimaryButton_Click, which is why that method checks _activeRequestCts.
        PrimaryButton.IsEnabled = !busy && !_sessionClosed;
        CancelButton.IsEnabled = !busy;
        PhoneTextBox.IsEnabled = !busy;
        OtpTextBox.IsEnabled = !busy && !_sessionClosed;
        ChangePhoneLink.IsEnabled = !busy;
        ResendOtpLink.IsEnabled = !busy;
    }

    /// <summary>
    /// Static because it touches only the elements passed in; the same helper serves both the phone
    /// error border and the shared API border.
    /// </summary>
    private static void ShowError(Border container, TextBlock textBlock, string message)
    {
        textBlock.Text = message;
        container.Background = (Brush)new BrushConverter().ConvertFrom("#FEF2F2")!;
        container.BorderBrush = (Brush)new BrushConverter().ConvertFrom("#FCA5A5")!;
        textBlock.Foreground = (Brush)new BrushConverter().ConvertFrom("#B91C1C")!;
        container.Visibility = Visibility.Visible;
    }

    private static void HideError(Border container)
    {
        container.Visibility = Visibility.Collapsed;
    }
}
