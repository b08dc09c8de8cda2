/*
 * Routes every user-facing notice and question in the app through one place. Successes go to a
 * toast; errors, warnings and info go to the project's message dialog, with a native MessageBox
 * behind it; connection failures go to ConnectionErrorPolicy instead of any window. All questions
 * funnel into Ask, which builds a ConfirmDialog, picks an owner, guards the application's shutdown
 * mode and main window while the dialog is modal, and falls back to NativeFallback on exceptions.
 * The SelfTest fields are shared static state: with SelfTestSilence set, notices are appended to
 * SelfTestShown and questions return preset answers, so tests must set them before calling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using pos_app.Models;
using pos_app.Shared.Components;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Dialogs.DocumentChanges;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentChanges;
using pos_app.Shared.Services.Drawer;
using pos_app.Shared.Shell;

namespace pos_app.Shared.Helpers
{
    public static class DialogHelper
    {
        private const string DefaultTitle = "نظام نقاط البيع";

        /// <summary>
        ///   إسكات نوافذ الرسائل في اختبارات واجهة الإدخال. نافذة الرسائل مودال:
        /// عمل بلا مشرف ينشر التطبيق ثم يغادر، فتقف النافذة منتظرةً نقرة.</summary>
        public static bool SelfTestSilence;
        /// <summary>
        /// Collects "kind|message" entries while silenced; it stays null until a test assigns a
        /// list, and until then RecordSilenced drops entries. Writers lock on the list instance
        /// itself.
        /// </summary>
        internal static List<string> SelfTestShown = null!;
        /// <summary>
        /// Preset result of ConfirmDestructive and ConfirmDestructiveWithDrawer while silenced;
        /// false makes the drawer variant return null.
        /// </summary>
        internal static bool SelfTestConfirmDestructiveAnswer;
        /// <summary>
        /// Preset result of ShowQuestion, ConfirmDefaultAction and AskSaveChanges while silenced;
        /// Confirm, ConfirmDanger and ConfirmWithCancel ignore it and always decline.
        /// </summary>
        internal static bool SelfTestQuestionAnswer;
        /// <summary>
        /// When true, Silenced lets questions reach the real dialogs even though notices stay
        /// silenced.
        /// </summary>
        internal static bool SelfTestRealQuestions;
        /// <summary>
        /// Optional test hook that answers the drawer question; when it is null, the silenced path
        /// returns the default CashNow choice.
        /// </summary>
        internal static Func<DrawerQuestion, DrawerChoice>? SelfTestDrawerAnswer;
        /// <summary>
        /// Set on every ConfirmDestructiveWithDrawer call, silenced or not, before anything is
        /// shown, so a test can inspect the question that was asked.
        /// </summary>
        internal static DrawerQuestion? LastDrawerQuestion;

        /// <summary>
        ///   طريق واحد لكل <b>إخفاقٍ بالاتصال</b>: يُسجَّل في الاختبارات الصامتة،
        ///   وإلا يمرّ إلى سياسة أخطاء الاتصال.</summary>
        internal static void ConnectionNotice(string raw)
        {
            // Silenced tests record the raw text and skip the connection policy entirely.
            if (SelfTestSilence)
            {
                RecordSilenced("connection", raw);
                return;
            }
            ConnectionErrorPolicy.HandleAndSuppress(raw);
        }

        /// <summary>
        /// Appends one line of the form kind, bar, message; for example, an error "x" becomes
        /// "error|x". It does nothing when no list is assigned. Copying the field to a local first
        /// means a list swapped mid-call is still the one that is locked and written.
        /// </summary>
        private static void RecordSilenced(string kind, string message)
        {
            var shown = SelfTestShown;
            if (shown is null) return;
            lock (shown) shown.Add($"{kind}|{message}");
        }

        /// <summary>
        /// Native MessageBox, owned when an owner can be found: the active loaded window, else the
        /// loaded MainWindow. The lookup runs only on the application's dispatcher thread, and any
        /// exception during it just yields an unowned box.
        /// </summary>
        private static MessageBoxResult Show(string message, string title, MessageBoxButton button, MessageBoxImage image,
            MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            Window? owner = null;
            try
            {
                var app = Application.Current;
                if (app is not null && app.Dispatcher.CheckAccess())
                {
                    owner = app.Windows.OfType<Window>()
                        .FirstOrDefault(w => w.IsActive && w.IsLoaded)
                        ?? (app.MainWindow is { IsLoaded: true } main ? main : null);
                }
            }
            catch { owner = null; }
            return owner is null
                ? MessageBox.Show(message, title, button, image, defaultResult)
                : MessageBox.Show(owner, message, title, button, image, defaultResult);
        }

        /// <summary>
        /// The toast receives only the message; successes never open a modal.
        /// </summary>
        public static void ShowSuccess(string message, string title = "نجح")
        {
            if (SelfTestSilence) { RecordSilenced("success", message); return; }
            SuccessToast.Show(message);
        }

        public static void ShowError(string message, string title = "خطأ")
        {
            string original = message;
            // Connection detection tests the raw text before FriendlyError.Clean can alter it.
            // Connection messages are left uncleaned, so silenced tests record them verbatim.
            bool connection = ConnectionErrorPolicy.IsConnectionFailure(original);
            if (!connection) message = FriendlyError.Clean(message);
            if (SelfTestSilence) { RecordSilenced("error", message); return; }
            // Connection failures go to the policy instead of opening the error dialog.
            if (connection) { ConnectionErrorPolicy.HandleAndSuppress(original); return; }
            ShowAppMessage(AppMessageKind.Error, message, title);
        }

        public static MessageBoxResult SafeShow(string message, string title, MessageBoxButton button, MessageBoxImage image)
        {
            // Unlike the Show notices, silencing here returns None without recording anything.
            if (SelfTestSilence) return MessageBoxResult.None;
            string original = message;
            message = FriendlyError.Clean(message);
            // The connection check still uses the raw text, and it diverts only Error or Warning
            // boxes, reporting OK to the caller.
            if (image is MessageBoxImage.Error or MessageBoxImage.Warning && ConnectionErrorPolicy.IsConnectionFailure(original))
            {
                ConnectionErrorPolicy.HandleAndSuppress(original);
                return MessageBoxResult.OK;
            }
            // OK-only boxes use the project dialog. Other button sets keep the native MessageBox
            // so Yes, No and Cancel results come back.
            if (button == MessageBoxButton.OK)
            {
                ShowAppMessage(KindOf(image), message, title);
                return MessageBoxResult.OK;
            }
            return Show(message, title, button, image, MessageBoxResult.None);
        }

        public static void ShowWarning(string message, string title = "تحذير")
        {
            string original = message;
            bool connection = ConnectionErrorPolicy.IsConnectionFailure(original);
            if (!connection) message = FriendlyError.Clean(message);
            if (SelfTestSilence) { RecordSilenced("warning", message); return; }
            if (connection) { ConnectionErrorPolicy.HandleAndSuppress(original); return; }
            ShowAppMessage(AppMessageKind.Warning, message, title);
        }

        public static void ShowInfo(string message, string title = "معلومات")
        {
            // Info never checks for connection failures, so connection text here is cleaned and
            // shown like any other message.
            message = FriendlyError.Clean(message);
            if (SelfTestSilence) { RecordSilenced("info", message); return; }
            ShowAppMessage(AppMessageKind.Info, message, title);
        }


        /// <summary>
        ///   إخفاقُ الطباعة المُبلَّغ عنه — يُمرَّر إلى دالة الإبلاغ دون أن يفتح
        ///   نافذةَ رسائل، ويُسجَّل في الاختبارات الصامتة.</summary>
        public static void ShowPrintFailure(Action<string> report, string message)
        {
            // The report callback runs even when silenced; silencing only adds the record.
            if (SelfTestSilence) RecordSilenced("notice", message);
            report(message);
        }

        /// <summary>
        /// تأكيد إضافة
        /// </summary>
        public static void ShowAddSuccess(string itemType)
        {
            ShowSuccess($"تم إضافة {itemType} بنجاح");
        }

        /// <summary>
        /// تأكيد تحديث
        /// </summary>
        public static void ShowUpdateSuccess(string itemType)
        {
            ShowSuccess($"تم تحديث {itemType} بنجاح");
        }

        /// <summary>
        /// تأكيد حذف
        /// </summary>
        public static void ShowDeleteSuccess(string itemType)
        {
            ShowSuccess($"تم حذف {itemType} بنجاح");
        }

        /// <summary>
        /// رسالة خطأ في العملية
        /// </summary>
        public static void ShowOperationFailed(string operation, string errorMessage)
        {
            // The connection check runs on the combined text. If it matches, the whole combined
            // string goes to the policy uncleaned.
            ShowError($"فشل في {operation}\n\n{errorMessage}", "فشلت العملية");
        }

        /// <summary>
        /// رسالة تحقق
        /// </summary>
        public static void ShowValidationError(string validationMessage)
        {
            ShowError(validationMessage, "خطأ في البيانات");
        }

        /// <summary>
        /// منتج غير متوفر
        /// </summary>
        public static void ShowOutOfStock(string productName)
        {
            ShowWarning($"المنتج '{productName}' غير متوفر في المخزون", "نفذ المخزون");
        }

        /// <summary>
        ///   النافذة المفعَّلة الظاهرة، وإلا النافذة الرئيسية إن كانت ظاهرة.</summary>
        internal static Window? TargetWindow(Window? exclude = null)
        {
            // Returns null off the UI thread or on any exception. A window qualifies only if it is
            // loaded, visible, not the excluded one and on the application's dispatcher. The
            // active qualifying window wins, then MainWindow; a null MainWindow is rejected by
            // Usable.
            try
            {
                var app = Application.Current;
                if (app is null || !app.Dispatcher.CheckAccess()) return null;
                bool Usable(Window w) => w is not null && !ReferenceEquals(w, exclude)
                    && w.IsLoaded && w.IsVisible && w.Dispatcher == app.Dispatcher;
                var target = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && Usable(w));
                if (target is not null) return target;

                if (Usable(app.MainWindow!)) return app.MainWindow;
                return null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Uses AppMessageDialog only when the application has a MainWindow, owned by
        /// TargetWindow's pick, which may be null. If the dialog throws before its Loaded event,
        /// the exception is swallowed and the native MessageBox shows instead. Once Loaded has
        /// fired, an exception propagates, so the message is not shown twice.
        /// </summary>
        private static void ShowAppMessage(AppMessageKind kind, string message, string title)
        {
            var app = Application.Current;
            var window = TargetWindow();
            if (app is not null
                && app.MainWindow is Window main)
            {
                bool opened = false;
                try
                {
                    var dialog = new AppMessageDialog(kind, title, message);
                    dialog.Loaded += (_, _) => opened = true;
                    if (!ReferenceEquals(window, dialog)) dialog.Owner = window;
                    dialog.ShowDialog();
                    return;
                }
                catch (Exception) when (!opened)
                {
                }
            }
            // Native fallback maps the kind back to an icon; any kind other than Warning or Info
            // shows as Error.
            MessageBox.Show(message, title, MessageBoxButton.OK,
                kind == AppMessageKind.Warning ? MessageBoxImage.Warning
                : kind == AppMessageKind.Info ? MessageBoxImage.Information
                : MessageBoxImage.Error);
        }

        /// <summary>
        /// Anything other than Error or Warning, including Question or None, becomes Info.
        /// </summary>
        private static AppMessageKind KindOf(MessageBoxImage image) =>
            image == MessageBoxImage.Error ? AppMessageKind.Error
            : image == MessageBoxImage.Warning ? AppMessageKind.Warning
            : AppMessageKind.Info;

        /// <summary>
        ///   سؤال نعم/لا بتصميم المشروع مطابقاً لـ MessageBox.Show(message,title,YesNo,Question)
        ///   ونتيجته.</summary>
        public static bool Confirm(string message, string title = "تأكيد", string confirmText = "تأكيد", string cancelText = null) =>
            Silenced("question", message)
                ? false
                : Ask(title, message, confirmText, cancelText, null, danger: false) == ConfirmChoice.Confirm;

        /// <summary>سؤال بخياري نعم/لا كرسالة MessageBox ذات أيقونة سؤال.</summary>
        public static bool ShowQuestion(string message, string title = "سؤال", string confirmText = "نعم", string cancelText = null) =>
            Silenced("question", message)
                ? SelfTestQuestionAnswer
                : Ask(title, message, confirmText, cancelText, null, danger: false) == ConfirmChoice.Confirm;

        /// <summary>سؤال بالخيارين بزريْ المشروع، والزر الافتراضي هو التأكيد.</summary>
        public static bool ConfirmDefaultAction(string message, string title, string confirmText, string cancelText) =>
            Silenced("question", message)
                ? SelfTestQuestionAnswer
                : Ask(title, message, confirmText, cancelText, null, danger: false, confirmIsDefault: true)
                    == ConfirmChoice.Confirm;

        /// <summary>
        /// تأكيد عملية خطرة.
        /// </summary>
        public static bool ConfirmDanger(string message, string title = "تحذير", string confirmText = "متابعة", string cancelText = null) =>
            Silenced("question", message)
                ? false
                : Ask(title, message, confirmText, cancelText, null, danger: true) == ConfirmChoice.Confirm;

        /// <summary>
        /// تأكيد فعل مُخرّب.
        /// </summary>
        public static bool ConfirmDestructive(string message, string title, string confirmText = "حذف", string okLabel = null) =>
            Silenced("confirm", message)
                ? SelfTestConfirmDestructiveAnswer
                : Ask(title, message, okLabel ?? confirmText, cancelText: null, alternativeText: null, danger: true)
                    == ConfirmChoice.Confirm;

        /// <summary>
        ///   التأكيد نفسه، مع سؤال الدرج عن وجهة النقد.
        ///   Null = ألغى على تأكيد الفعل.</summary>
        public static DrawerChoice? ConfirmDestructiveWithDrawer(
            string message, string title, string confirmText, DrawerQuestion question)
        {
            LastDrawerQuestion = question;
            // The choice used whenever no explicit answer exists: cash lands now, attributed to
            // the question's default owner.
            var startsWith = new DrawerChoice(DrawerLanding.CashNow, question.DefaultOwnerId);
            // The recorded text joins the message, caption and question, so tests can assert on
            // all three.
            if (Silenced("confirm", message + "\n\n" + question.Caption + "\n" + question.Question))
            {
                // A declined silenced confirmation returns null, the same as cancelling the real
                // dialog.
                if (!SelfTestConfirmDestructiveAnswer) return null;
                return SelfTestDrawerAnswer?.Invoke(question) ?? startsWith;
            }
            DrawerChoice? chosen = null;
            // prepare adds the drawer question to the dialog before it shows, and done copies the
            // dialog's DrawerChoice after it closes. If Ask falls back to the native box, done
            // never runs and chosen stays null.
            var confirmed = Ask(title, message, confirmText, cancelText: null, alternativeText: null, danger: true,
                prepare: dialog => dialog.ShowDrawerQuestion(question),
                done: dialog => chosen = dialog.DrawerChoice);
            if (confirmed != ConfirmChoice.Confirm) return null;
            // A confirmation without a drawer answer asks again through a native Yes/No box.
            return chosen ?? NativeDrawerFallback(question, startsWith);
        }

        /// <summary>سؤال الدرج برسالة النظام حين لا تعيد نافذة المشروع خياراً.</summary>
        private static DrawerChoice NativeDrawerFallback(DrawerQuestion question, DrawerChoice startsWith)
        {
            // Silenced runs, including those with SelfTestRealQuestions set, take the default
            // without showing a box.
            if (SelfTestSilence) return startsWith;
            try
            {
                // The native box cannot rename its buttons, so the labels are spelled out in the
                // text; Yes is the default button.
                var answer = MessageBox.Show(
                    $"{question.Caption}\n\n{question.Question}\n\nنعم = {question.YesLabel}\nلا = {question.NoLabel}",
                    "الخزينة", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
                // Only an explicit No switches to CorrectionOnly; Yes, or any exception, keeps the
                // starting choice.
                return answer == MessageBoxResult.No ? new DrawerChoice(DrawerLanding.CorrectionOnly, null) : startsWith;
            }
            catch { return startsWith; }
        }

        /// <summary>
        /// سؤال نعم/لا مع مخرج ثالث «إلغاء».
        /// </summary>
        public static MessageBoxResult ConfirmWithCancel(string message, string title = "تأكيد",
            string yesText = "نعم", string noText = "لا", string cancelText = null) =>
            Silenced("question", message)
                ? MessageBoxResult.Cancel
                : Ask(title, message, yesText, cancelText, noText, danger: false) switch
                {
                    ConfirmChoice.Confirm => MessageBoxResult.Yes,
                    ConfirmChoice.Alternative => MessageBoxResult.No,
                    _ => MessageBoxResult.Cancel,
                };

        /// <summary>
        ///   ثلاثة خيارات: «حفظ وإغلاق» = true، «إغلاق بلا حفظ» = false، والإلغاء = null.</summary>
        public static bool? AskSaveChanges(string message, string title = "تعديلات غير محفوظة",
            string saveText = "حفظ وإغلاق", string discardText = "إغلاق بلا حفظ") =>
            Silenced("question", message)
                ? SelfTestQuestionAnswer
                : Ask(title, message, saveText, cancelText: null, alternativeText: discardText, danger: false) switch
                {
                    ConfirmChoice.Confirm => true,
                    ConfirmChoice.Alternative => false,
                    _ => null,
                };

        /// <summary>
        ///   تأكيد حذف بنمط المشروع.
        /// </summary>
        public static bool ConfirmDelete(string itemName) =>
            ConfirmDestructive($"هل أنت متأكد من حذف '{itemName}'؟\n\nهذا الإجراء لا يمكن التراجع عنه.", "تأكيد الحذف", "حذف");

        /// <summary>
        ///   تأكيد حفظ بنمط المشروع.
        /// </summary>
        public static bool ConfirmSave() =>
            Confirm("هل تريد حفظ التغييرات؟", "تأكيد الحفظ", "حفظ");

        /// <summary>
        ///   تأكيد إلغاء بنمط المشروع.
        /// </summary>
        public static bool ConfirmCancel() =>
            ConfirmDanger("هناك تغييرات غير محفوظة.\n\nهل تريد الإلغاء والتجاهل؟",
                "تأكيد الإلغاء", "تجاهل التغييرات");

        /// <summary>
        /// Shared gate for every question method. It returns true and records the text only when
        /// silencing is on and real questions are off. Callers then return their preset answer,
        /// which for Confirm, ConfirmDanger and ConfirmWithCancel is always a decline or Cancel,
        /// and for AskSaveChanges is never null.
        /// </summary>
        private static bool Silenced(string kind, string message)
        {
            if (!SelfTestSilence || SelfTestRealQuestions) return false;
            RecordSilenced(kind, message);
            return true;
        }

        /// <summary>
        /// Shows a ConfirmDialog modally and returns its Choice. Any exception from building,
        /// preparing, showing or the done callback falls through to NativeFallback, which asks
        /// again with a plain MessageBox.
        /// </summary>
        private static ConfirmChoice Ask(string title, string message, string confirmText, string cancelText,
            string alternativeText, bool danger, bool confirmIsDefault = false,
            Action<ConfirmDialog> prepare = null, Action<ConfirmDialog> done = null)
        {
            var app = Application.Current;
            // The shutdown mode's initial value only matters when app is null, in which case the
            // finally block restores nothing. The main window is read before the dialog exists,
            // because WPF makes the first window created the MainWindow when none is set. A
            // HiddenMainWindow is not remembered, so it is not put back as MainWindow afterwards.
            var previousShutdown = ShutdownMode.OnMainWindowClose;
            Window previousMain = app?.MainWindow is HiddenMainWindow ? null : app?.MainWindow;
            bool redirected = false;
            try
            {
                var dialog = new ConfirmDialog(title, message, confirmText, cancelText, alternativeText, danger);
                if (confirmIsDefault) dialog.MakeConfirmDefault();
                prepare?.Invoke(dialog);
                // The owner candidate is the active loaded window other than the dialog, else
                // MainWindow; it is assigned only when loaded and visible.
                var owner = app?.Windows.OfType<Window>()
                    .FirstOrDefault(w => w.IsActive && w.IsLoaded && !ReferenceEquals(w, dialog))
                    ?? app?.MainWindow;
                if (owner is { IsLoaded: true, IsVisible: true } && !ReferenceEquals(owner, dialog))
                    dialog.Owner = owner;
                // An unowned dialog is made topmost so it cannot end up behind the app's windows.
                if (!ReferenceEquals(dialog.Owner, owner)) dialog.Topmost = true;
                if (app is not null)
                {
                    previousShutdown = app.ShutdownMode;
                    // While the modal is open, the application may only shut down explicitly. WPF
                    // makes the first window created the MainWindow when none is set, and closing
                    // that dialog would otherwise end the application.
                    app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    redirected = true;
                }
                dialog.ShowDialog();
                done?.Invoke(dialog);
                return dialog.Choice;
            }
            catch (Exception)
            {
                return NativeFallback(title, message, confirmText, cancelText, alternativeText, danger);
            }
            finally
            {
                if (redirected && app is not null)
                {
                    try
                    {
                        // Only a ConfirmDialog left as MainWindow is replaced; any other
                        // MainWindow set meanwhile is kept. Restoration errors are ignored so they
                        // cannot replace the returned choice.
                        if (app.MainWindow is ConfirmDialog) app.MainWindow = previousMain;
                        app.ShutdownMode = previousShutdown;
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// بديل أقل تجملاً عند فشل نافذة المشروع قبل العرض.
        /// </summary>
        private static ConfirmChoice NativeFallback(string title, string message, string confirmText,
            string cancelText, string alternativeText, bool danger)
        {
            // Silenced runs always get Cancel here.
            if (SelfTestSilence) return ConfirmChoice.Cancel;
            // Example: with no cancel text and an alternative "discard", the box offers
            // Yes/No/Cancel labelled confirm, discard and the default cancel label. Without an
            // alternative, No carries the cancel label.
            var third = string.IsNullOrWhiteSpace(cancelText) ? "إلغاء" : cancelText;
            var hasAlternative = !string.IsNullOrWhiteSpace(alternativeText);
            var labels = hasAlternative ? $"\n\nنعم = {confirmText}\nلا = {alternativeText}\nإلغاء = {third}" : $"\n\nنعم = {confirmText}\nلا = {third}";
            try
            {
                // The default button is Cancel with an alternative and No without, so pressing
                // Enter does not confirm.
                var answer = MessageBox.Show(message + labels, title,
                    hasAlternative ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo,
                    danger ? MessageBoxImage.Warning : MessageBoxImage.Question,
                    hasAlternative ? MessageBoxResult.Cancel : MessageBoxResult.No);
                // No maps to Alternative only when an alternative exists; otherwise No, a closed
                // box or an exception all mean Cancel.
                return answer == MessageBoxResult.Yes ? ConfirmChoice.Confirm
                     : answer == MessageBoxResult.No && hasAlternative ? ConfirmChoice.Alternative
                     : ConfirmChoice.Cancel;
            }
            catch { return ConfirmChoice.Cancel; }
        }
    }
}
