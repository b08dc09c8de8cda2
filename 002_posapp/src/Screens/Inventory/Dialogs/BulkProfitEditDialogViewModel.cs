/*
 * Backs the bulk profit-margin dialog. Each change to the margin text, the lock toggle or the
 * rounding value schedules a preview. After a short pause, the preview asks either the injected
 * planner or IProductService for a ProfitMarginPlan, then formats it through BulkProfitPreview. A
 * shared counter, _previewVersion, lets only the newest request reach the screen, and apply and
 * Dispose bump it too. Apply rereads the plan and compares it with the one on screen; if prices
 * moved, it shows the new plan and waits for another click. Rounding edits are saved to settings
 * in a chain, so the last value typed is the last one written.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;

namespace pos_app.Screens.Inventory.Dialogs
{
    public class BulkProfitEditDialogViewModel : BaseViewModel, IDisposable
    {
        private readonly BaseResponsiveDialog _dialog;
        private readonly IReadOnlyList<int> _productIds;
        private readonly int _selectedCount;
        /// <summary>
        /// When set, plans come only from this delegate: the lock state is ignored and the lock
        /// toggle is hidden. When null, the product service plans for _productIds.
        /// </summary>
        private readonly Func<double, Task<pos_app.Shared.Services.ProfitMarginPlan>>? _planner;
        private readonly string? _message;
        private bool _isMarginLocked;
        /// <summary>
        /// Guards against a second Apply starting while the first is still awaiting the rounding
        /// save or the plan reload.
        /// </summary>
        private bool _applying;
        /// <summary>
        /// Set by Cancel and Dispose; after that, SchedulePreview does nothing, so no late preview
        /// reaches a closed dialog.
        /// </summary>
        private bool _closed;
        /// <summary>
        /// Debounce for typing: entering "25" starts two refreshes. The first wakes after 150 ms,
        /// sees the counter has moved, and stops, so only the plan for 25 is loaded.
        /// </summary>
        internal const int PreviewDelayMs = 150;
        internal const string StaleNotice =
            "تحدّثت المعاينة بآخر ما كُتب — راجعها ثم اضغط «تطبيق»";

        private bool _hasPreview;
        private bool _hasPreviewRows;
        /// <summary>
        /// Incremented by every refresh, by the apply check and by Dispose. Async work captures the
        /// value and drops its result if the value has changed by the time the work finishes.
        /// </summary>
        private int _previewVersion;
        private bool _hasLockedRows;

        public string ProfitPercentage
        {
            get => _profitPercentage;
            set
            {
                if (SetProperty(ref _profitPercentage, value))
                    SchedulePreview();
            }
        }

        public string PriceRoundingText
        {
            get => _priceRoundingText;
            set
            {
                if (SetProperty(ref _priceRoundingText, value))
                    SaveRounding();
            }
        }
        public string Message => _message ?? $"سيتم تحديث التسعيرة لـ {_selectedCount} منتج";
        public bool IsMarginLocked
        {
            get => _isMarginLocked;
            set
            {
                // The lock flag is passed to the planning call, so toggling it recomputes the
                // preview as well as the tip text.
                if (SetProperty(ref _isMarginLocked, value))
                {
                    OnPropertyChanged(nameof(LockTip));
                    SchedulePreview();
                }
            }
        }

        /// <summary>زر القفل يظهر فقط في تعديل الأصناف المحدَّدة (بلا خطّةٍ مُمرَّرة).</summary>
        public bool ShowMarginLock => _planner == null;

        public string LockTip => IsMarginLocked
            ? "النسبة مقفلة: تُكتب على الأصناف المحدَّدة فلا تغيّرها تسعيرةٌ أخرى بلا قفل، ويتبع سعرها سعر الشراء — اضغط للفتح"
            : "قفل النسبة على الأصناف المحدَّدة (كقفل التعبئة): لا تتأثر بأي نسبةٍ أخرى ما دام القفل مقفلاً";

        public System.Windows.Input.ICommand ToggleMarginLockCommand => new pos_app.Shared.Base.RelayCommand(
            () => IsMarginLocked = !IsMarginLocked);

        /// <summary>فكّ قفل النسبة عن الأصناف المقفلة في المعاينة الحالية.</summary>
        public System.Windows.Input.ICommand UnlockLockedCommand => new pos_app.Shared.Base.RelayCommand(async () => await UnlockLockedAsync());

        private async Task UnlockLockedAsync()
        {
            // Only the Locked rows of the plan now on screen are unlocked. With no preview, or no
            // locked rows, the method returns before asking anything.
            var ids = PreviewPlan?.Rows.Where(r => r.Kind == pos_app.Shared.Services.ProfitPlanKind.Locked)
                .Select(r => r.ProductId).ToList() ?? new List<int>();
            if (ids.Count == 0) return;
            // فكّ القفل يُنفَّذ فوراً لا عند «تطبيق» — لذا يُسأل المشغّل قبله.
            if (!pos_app.Shared.Helpers.DialogHelper.ShowQuestion(
                    $"فكّ قفل النسبة عن {ids.Count} صنف؟\nتعود أسعارها تتبع التسعيرة العادية ولا تتبع سعر الشراء وحده.",
                    "فكّ القفل", "فكّ القفل"))
                return;
            try
            {
                // The unlock runs on a pool thread inside its own service scope, which is disposed
                // when the call ends.
                await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    await scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IProductService>()
                        .UnlockProfitMarginAsync(ids);
                });
            }
            catch (Exception ex) { pos_app.Shared.Helpers.DialogHelper.ShowError("تعذّر فكّ القفل: " + ex.Message); }
            // Reached after success and after a reported failure alike, so the list is reloaded
            // from the service either way.
            SchedulePreview();
        }

        /// <summary>
        /// The accepted percentage after a successful Apply; null after Cancel, or when
        /// DialogResult could not be set.
        /// </summary>
        public double? Result { get; private set; }
        public System.Windows.Input.ICommand ApplyCommand =>
            new pos_app.Shared.Base.RelayCommand(async () => await ApplyAsync());
        public System.Windows.Input.ICommand CancelCommand =>
            new pos_app.Shared.Base.RelayCommand(Cancel);

        /// <param name="planner">
        /// يحسب خطّة التسعيرة للنسبة المُدخلة. null = الأصناف المحدَّدة عبر خدمة المنتجات.
        /// </param>
        public BulkProfitEditDialogViewModel(
            pos_app.Shared.Base.BaseResponsiveDialog dialog,
            int count,
            Func<double, Task<pos_app.Shared.Services.ProfitMarginPlan>>? planner,
            string? message)
            : this(dialog, new List<int>(), count, planner, message)
        {
        }

        /// <summary>The products picked in the stock list, priced through the product service.</summary>
        public BulkProfitEditDialogViewModel(
            pos_app.Shared.Base.BaseResponsiveDialog dialog,
            IReadOnlyList<int> productIds)
            : this(dialog, productIds.ToList(), productIds.Count, null, null)
        {
        }

        private string _profitPercentage = string.Empty;
        private string _priceRoundingText = "0.25";
        private Task _roundingSave = Task.CompletedTask;

        /// <summary>سطور المعاينة المعروضة تحت حقل النسبة.</summary>
        public System.Collections.ObjectModel.ObservableCollection<ProfitPreviewRow> PreviewRows { get; }
            = new System.Collections.ObjectModel.ObservableCollection<ProfitPreviewRow>();
        private string _previewHeader = string.Empty;
        private string _previewMore = string.Empty;
        private string _previewUntouched = string.Empty;
        private string _previewNotice = string.Empty;

        private BulkProfitEditDialogViewModel(
            pos_app.Shared.Base.BaseResponsiveDialog dialog,
            List<int> productIds,
            int count,
            Func<double, Task<pos_app.Shared.Services.ProfitMarginPlan>>? planner,
            string? message)
        {
            _dialog = dialog;
            _productIds = productIds;
            _selectedCount = count;
            _planner = planner;
            _message = message;
            try
            {
                // Assigns the field, not the property, so loading the stored value does not
                // trigger a save. If loading fails, the initial "0.25" stays.
                _priceRoundingText = pos_app.Shared.Services.SettingsService.Load().Inventory.PriceRoundingValue
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
                // الإعدادات غير متاحة — تبقى القيمة الافتراضية.
            }
        }

        /// <summary>
        /// القيمة تُحفظ لحظة الإدخال، وكل حفظٍ ينتظر الذي قبله فيبقى المحفوظ الأخير هو الأخير.
        /// لا يُحفظ إلا رقمٌ موجب.
        /// </summary>
        private void SaveRounding()
        {
            // While typing "0.5", the intermediate "0" and "0." parse to zero and are skipped, so
            // only 0.5 is saved.
            if (!decimal.TryParse(PriceRoundingText, System.Globalization.NumberStyles.Any,
                    System.Globalization.CultureInfo.InvariantCulture, out var r) || r <= 0)
                return;
            // Each save is chained to the previous task, so writes happen in typing order and the
            // last value typed is written last.
            _roundingSave = SaveRoundingAfterAsync(_roundingSave, r);
        }

        private async Task SaveRoundingAfterAsync(Task previous, decimal r)
        {
            try { await previous; } catch { /* السابق لا يمنع المحفوظ الأخير */ }
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                var svc = scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IEmployeeSettingsService>();
                // Both writes sit in one try block. If the first throws, the second is skipped and
                // the error is swallowed.
                await svc.UpdateSettingsSectionAsync(-1,
                    s => s.Inventory.PriceRoundingValue = r);
                await svc.UpdateSettingsSectionAsync(null, s => s.Inventory.PriceRoundingValue = r);
            }
            catch (Exception) { /* تعذّر الحفظ لا يُسقط النافذة */ }
            // The preview is refreshed after the save attempt finishes, whether or not the save
            // succeeded.
            SchedulePreview();
        }

        /// <summary>قراءة النسبة: مشترَكة بين «تطبيق» ومعاينته حتى لا يفترقا أبداً.</summary>
        internal static bool TryReadMargin(string? text, out double percentage, out string error)
        {
            percentage = 0;
            error = null!;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "يرجى إدخال نسبة الربح";
                return false;
            }

            // Parses with the current culture, unlike the rounding field, which uses invariant
            // culture. The bounds are inclusive: "0" and "1000" pass, while "-1" and "1000.5"
            // fail. The error text is shown only by Apply; an invalid margin just hides the
            // preview.
            if (!double.TryParse(text, out percentage))
            {
                error = "يرجى إدخال قيمة صحيحة";
                return false;
            }
            if (percentage < 0 || percentage > 1000)
            {
                error = "يرجى إدخال نسبة بين 0 و 1000";
                return false;
            }

            return true;
        }

        private async Task ApplyAsync()
        {
            if (_applying)
                return; // منع التطبيق المزدوج
            if (!TryReadMargin(ProfitPercentage, out var percentage, out var error))
            {
                DialogHelper.ShowError(error);
                return;
            }

            // Set before the first await, so a click during the waits returns at the guard above.
            _applying = true;
            // If the reload shows different prices, the method returns with the dialog still open
            // and the new plan on screen. The finally block clears _applying on every path.
            try
            {
                // انتظار حفظ التقريب الجاري قبل إغلاق النافذة.
                try { await _roundingSave; }
                catch { /* الحفظ لا يمنع التطبيق */ }
                // الخطّة تُقرأ من جديد لحظة النقر؛ إن تغيّرت عمّا عُرض تُعرض ولا تُطبَّق.
                if (!await PreviewIsCurrentAsync(percentage))
                    return;
            }
            finally
            {
                _applying = false;
            }
            // Cancel or Dispose during the awaits sets _closed, and closing the window any other
            // way makes it invisible; in both cases nothing is returned.
            if (_closed || !_dialog.IsVisible)
                return; // النافذة أُغلقت أثناء الانتظار
            Result = percentage;
            // WPF throws InvalidOperationException when DialogResult is set on a window not opened
            // with ShowDialog. Result is then cleared, so the caller sees no value.
            try { _dialog.DialogResult = true; }
            catch (InvalidOperationException) { Result = null; return; }
            _dialog.Close();
        }

        private void Cancel()
        {
            _closed = true;
            Result = null;
            _dialog.DialogResult = false;
            _dialog.Close();
        }

        /// <summary>الحوار أُغلق: لا معاينة تُعرض بعده.</summary>
        public void Dispose()
        {
            _closed = true;
            _previewVersion++; // أيّ معاينةٍ في الطريق تبطل
        }

        public bool HasPreview
        {
            get => _hasPreview;
            private set => SetProperty(ref _hasPreview, value);
        }

        public bool HasPreviewRows
        {
            get => _hasPreviewRows;
            private set => SetProperty(ref _hasPreviewRows, value);
        }

        public string PreviewHeader
        {
            get => _previewHeader;
            private set => SetProperty(ref _previewHeader, value);
        }

        public string PreviewMore
        {
            get => _previewMore;
            private set => SetProperty(ref _previewMore, value);
        }

        public string PreviewUntouched
        {
            get => _previewUntouched;
            private set => SetProperty(ref _previewUntouched, value);
        }

        public string PreviewNotice
        {
            get => _previewNotice;
            private set => SetProperty(ref _previewNotice, value);
        }

        /// <summary>
        /// The plan currently shown. UnlockLockedAsync takes its locked ids from it, and
        /// PreviewIsCurrentAsync compares against it.
        /// </summary>
        public pos_app.Shared.Services.ProfitMarginPlan? PreviewPlan { get; private set; }

        private void SchedulePreview()
        {
            if (_closed)
                return;
            // The returned task is not awaited. The setter returns at once, and the plan appears
            // when the refresh finishes.
            RefreshPreviewAsync();
        }

        private async Task RefreshPreviewAsync()
        {
            var version = ++_previewVersion; // كتابةٌ تُبطل الانتظارات والاستعلامات الجارية
            // An invalid margin or a zero selected count clears the preview at once, with no delay
            // and no service call.
            if (!TryReadMargin(ProfitPercentage, out var margin, out _) || _selectedCount == 0)
            {
                ShowPlan(null);
                return;
            }

            await Task.Delay(PreviewDelayMs);
            if (version != _previewVersion)
                return;
            var plan = await LoadPlanAsync(margin);
            // This second check drops the plan if the user edited anything while it was loading.
            if (version != _previewVersion)
                return;
            ShowPlan(plan);
        }

        private async Task<pos_app.Shared.Services.ProfitMarginPlan?> LoadPlanAsync(double margin)
        {
            try
            {
                if (_planner != null)
                    return await _planner(margin);
                // The ids and the lock state are read on the calling thread before Task.Run, so
                // the background query uses the values from this moment.
                var ids = _productIds;
                var lockMargin = IsMarginLocked;
                // نطاق خدمات مستقل لكل استعلام — لا يتشارك المعاينة والتطبيق context واحداً.
                return await Task.Run(async () =>
                {
                    using var scope = App.ServiceProvider.CreateScope();
                    return await scope.ServiceProvider.GetRequiredService<pos_app.Shared.Services.IProductService>()
                        .PlanProfitMarginAsync(ids, margin, lockMargin);
                });
            }
            catch (Exception)
            {
                // Any failure yields null. ShowPlan shows that as no preview, and
                // PreviewIsCurrentAsync treats it as current.
                return null;
            }
        }

        /// <summary>
        /// تجديد لحظيّ قبل التطبيق: لو تغيّر شيءٌ في الخطّة يُظهرها وتُرفض «تطبيق» حتى رؤيتها.
        /// true = الخطّة كما رُئيت → تُطبَّق.
        /// </summary>
        private async Task<bool> PreviewIsCurrentAsync(double margin)
        {
            var version = ++_previewVersion; // أيّ استعلام جارٍ للمعاينة القديمة يسقط
            var shown = PreviewPlan;
            // A null reload counts as current, so a failing service does not block Apply.
            var now = await LoadPlanAsync(margin);
            // If nothing was shown yet and the reload succeeds, SamePrices returns false, so the
            // first click only shows the plan.
            if (now == null || SamePrices(shown, now))
                return true;
            // The new plan is shown only if no later refresh started during the reload. The stale
            // notice is set after ShowPlan, because ShowPlan clears the notice.
            if (version == _previewVersion)
                ShowPlan(now);
            PreviewNotice = StaleNotice;
            return false;
        }

        /// <summary>هويّة الخطّة: أسعارها وأسعار تعبئاتها والنسبة.</summary>
        internal static bool SamePrices(pos_app.Shared.Services.ProfitMarginPlan? a, pos_app.Shared.Services.ProfitMarginPlan b)
        {
            // Compares margin, step, lock flag and then rows by position, so the same rows in
            // another order count as different. For example, one row with NewSale 10.25 against
            // 10.50 returns false.
            if (a == null || a.MarginPercent != b.MarginPercent || a.Step != b.Step
                || a.LockMargin != b.LockMargin || a.Rows.Count != b.Rows.Count)
                return false;
            for (var i = 0; i < a.Rows.Count; i++)
            {
                var x = a.Rows[i];
                var y = b.Rows[i];
                if (x.ProductId != y.ProductId || x.Kind != y.Kind || x.NewSale != y.NewSale
                    || x.OldSale != y.OldSale || x.LockedMargin != y.LockedMargin
                    || !x.Packs.SequenceEqual(y.Packs))
                    return false;
            }
            return true;
        }

        public bool HasLockedRows { get => _hasLockedRows; private set { if (SetProperty(ref _hasLockedRows, value)) OnPropertyChanged(nameof(UnlockText)); } }
        public string UnlockText => $"فكّ قفل النسبة عن المقفلة ({PreviewPlan?.Count(pos_app.Shared.Services.ProfitPlanKind.Locked) ?? 0})";

        private void ShowPlan(pos_app.Shared.Services.ProfitMarginPlan? plan)
        {
            // The notice is cleared on every new plan, so the stale warning lasts only until the
            // next refresh.
            PreviewPlan = plan;
            PreviewNotice = string.Empty;
            PreviewRows.Clear();
            // A plan with no Change rows hides the row list, but still sets HasPreview so the
            // header and the skipped summary show.
            HasPreviewRows = plan != null && plan.Count(pos_app.Shared.Services.ProfitPlanKind.Change) > 0;
            HasLockedRows = plan != null && plan.Count(pos_app.Shared.Services.ProfitPlanKind.Locked) > 0;
            // Raised explicitly because HasLockedRows notifies UnlockText only when the flag
            // flips, while the locked count can change with the flag unchanged.
            OnPropertyChanged(nameof(UnlockText));
            if (plan == null)
            {
                HasPreview = false;
                PreviewHeader = PreviewMore = PreviewUntouched = string.Empty;
                return;
            }
            foreach (var r in BulkProfitPreview.Rows(plan))
                PreviewRows.Add(r);
            PreviewHeader = BulkProfitPreview.Header(plan);
            PreviewMore = BulkProfitPreview.More(plan);
            PreviewUntouched = BulkProfitPreview.Untouched(plan);
            HasPreview = true;
        }
    }
}
