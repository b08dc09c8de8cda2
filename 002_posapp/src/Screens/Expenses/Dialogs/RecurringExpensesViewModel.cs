/*
 * Runs the fixed-expense dialog, which switches between a list of rules and an add/edit form kept
 * in the same view model. The constructor starts LoadAsync, which fills Items from
 * IRecurringExpenseService. Row commands open the form or run PayNowAsync and DeleteAsync, and
 * SubmitCommand runs SubmitAsync. Each form field's setter calls FormTouched, so the computed
 * preview and skipped-month hint are raised again on every edit. Each service call takes a fresh
 * DI scope, IsBusy blocks overlapping actions, and Changed records that something was actually
 * saved, paid or deleted.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Expenses.Dialogs
{
    /// <summary>
    /// مصروفات ثابتة: قائمة القواعد + نموذج إضافة/تعديل في صفحة واحدة، ومعلومة دفع
    /// واحدة عند الإضافة: «ادفع الآن» ⇒ تُكتب المصروف فوراً وتعلَّم الشهر الحالي كمُسجَّل
    /// مسبقاً (فلا يتكرّر تلقائياً).
    /// <para>
    /// العدّ لمرّة واحدة: <c>LastPostedPeriod</c> = "yyyy-MM" يميّز الشهر. ملء الأشهر
    /// الفائتة (مبالغ مختلفة لا نعرفها) قرار صاحب المحل اليدوي عبر «ادفع الآن» — انظر
    /// <c>RecurringExpenseRule</c> و<c>RecurringExpenseService</c>.
    /// </para>
    /// </summary>
    public class RecurringExpensesViewModel : BaseViewModel
    {
        public ObservableCollection<RecurringExpenseRowViewModel> Items { get; } = new();
        /// <summary>
        /// Days 1 to 31 feed the day picker; only 31 gets a text label instead of its number, so it
        /// is presented as the month's last day rather than a literal date.
        /// </summary>
        public IReadOnlyList<RecurringChoice> Days { get; } = Enumerable.Range(1, 31)
            .Select(d => new RecurringChoice(d, d == 31 ? "آخر يوم في الشهر" : d.ToString()))
            .ToList();
        public IReadOnlyList<RecurringChoice> Hours { get; } = Enumerable.Range(0, 24)
            .Select(h => new RecurringChoice(h, RecurringExpenseRule.HourLabel(h)))
            .ToList();
        public bool HasItems => Items.Count > 0;
        /// <summary>
        /// Stays false while the first load runs, so the empty-state panel does not flash before
        /// the list arrives; the IsLoading setter raises it again.
        /// </summary>
        public bool IsEmpty => !HasItems && !IsLoading;

        /// <summary>
        /// Starts true because the constructor begins loading at once; LoadAsync only ever sets it
        /// to false, so later reloads after a save, payment or delete keep the list on screen.
        /// </summary>
        private bool _isLoading = true;
        public bool IsLoading
        {
            get => _isLoading;
            private set { if (SetProperty(ref _isLoading, value)) OnPropertyChanged(nameof(IsEmpty)); }
        }

        private bool _isBusy;
        public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

        // ================= حالة النموذج =================
        private bool _isFormOpen;
        /// <summary>true ⇒ صفحة الإضافة/التعديل؛ false ⇒ صفحة القائمة.</summary>
        public bool IsFormOpen
        {
            get => _isFormOpen;
            private set { if (SetProperty(ref _isFormOpen, value)) OnPropertyChanged(nameof(IsListOpen)); }
        }
        public bool IsListOpen => !IsFormOpen;

        /// <summary>
        /// Holds the rule being edited, or null when adding; BuildModel copies its Id, UserId,
        /// CreatedAt and LastPostedPeriod, so an edit keeps the rule's identity and posting
        /// history.
        /// </summary>
        private RecurringExpense? _editing;             // null ⇒ إضافة
        public bool IsAdding => _editing is null;
        public bool IsEditing => _editing is not null;
        public string FormTitle => IsAdding ? "مصروف ثابت جديد" : "تعديل المصروف الثابت";
        public string SubmitText => IsAdding ? "إضافة" : "حفظ التعديل";

        private string _formName = string.Empty;
        public string FormName
        {
            get => _formName;
            // A null from the binding becomes an empty string, and only a real change calls
            // FormTouched.
            set { if (SetProperty(ref _formName, value ?? string.Empty)) FormTouched(); }
        }

        private string _formAmountText = string.Empty;
        public string FormAmountText
        {
            get => _formAmountText;
            set { if (SetProperty(ref _formAmountText, value ?? string.Empty)) FormTouched(); }
        }

        private int _formDay = 1;
        public int FormDay
        {
            get => _formDay;
            // Clamped to 1..31 before SetProperty compares it, so a bound 0 becomes 1 and 40
            // becomes 31.
            set { if (SetProperty(ref _formDay, Math.Clamp(value, 1, 31))) FormTouched(); }
        }

        private int _formHour = 9;
        public int FormHour
        {
            get => _formHour;
            // Clamped to 0..23 to match the 24 entries of Hours.
            set { if (SetProperty(ref _formHour, Math.Clamp(value, 0, 23))) FormTouched(); }
        }

        private bool _formPayNow;
        /// <summary>عند الإضافة فقط: «ادفع الآن» يكتب المبلغ نقداً فوراً ويعلِّم الشهر الحالي مدفوعاً.</summary>
        public bool FormPayNow
        {
            get => _formPayNow;
            set { if (SetProperty(ref _formPayNow, value)) FormTouched(); }
        }

        private bool _formIsActive = true;
        public bool FormIsActive
        {
            get => _formIsActive;
            set { if (SetProperty(ref _formIsActive, value)) FormTouched(); }
        }

        /// <summary>المبلغ من حقل النص — null ⇒ غير صالح.</summary>
        public decimal? FormAmount =>
            MoneyInput.TryParse(FormAmountText, out decimal v) && v > 0
                ? Math.Round(v, 3)
                : null;

        /// <summary>نص زر «ادفع الآن» (يذكر الشهر والطريقة صراحة).</summary>
        public string PayNowText =>
            $"ادفع الآن أيضاً — يُسجَّل «{RecurringExpenseRule.MonthLabel(DateTime.Now)}» نقداً من درج المدير الآن";

        /// <summary>
        /// سطر المعاينة الحيّ تحت النموذج: أوّل تشغيل تلقائي مُحتمَل.
        /// دفع مبكّر ⇒ التالي الشهر القادم.
        /// </summary>
        public string PreviewText
        {
            get
            {
                // A paused rule under edit has no upcoming posting, so the preview shows the
                // paused text instead of asking NextDue.
                if (IsEditing && !FormIsActive)
                    return "موقوف — لا يُسجَّل تلقائياً حتى تعيد تشغيله";
                // For a new rule with pay-now ticked this is the current period, so the preview
                // moves on to the following posting; for an edit it is the stored
                // LastPostedPeriod.
                string? lastPosted = PreviewLastPosted();
                // NextDue gets the form's schedule through PreviewModel, the current time and that
                // last posted period; the hour shown after the date comes straight from FormHour.
                DateTime next = RecurringExpenseRule.NextDue(PreviewModel(), DateTime.Now, lastPosted);
                return $"{(IsAdding ? "أوّل تسجيل تلقائي" : "التسجيل التلقائي القادم")}: " +
                       $"{RecurringExpenseRule.DateLabel(next)} — الساعة {RecurringExpenseRule.HourLabel(FormHour)}";
            }
        }

        /// <summary>
        /// تنبيه «فات الموعد»: إضافة جديدة ليوم الشهر مرّ أصلاً وبدون «ادفع الآن» ⇒ التسجيل
        /// التلقائي لن يكتب هذا الشهر ضمناً — صاحب المحل إن دفع فلْيعلِّم «ادفع الآن».
        /// </summary>
        public string SkippedMonthHint
        {
            get
            {
                // Only a new rule without pay-now can miss the current month, so an edit or a
                // ticked pay-now never shows the hint.
                if (!IsAdding || FormPayNow)
                    return string.Empty;
                // Passing null as last posted asks where the first posting would fall if nothing
                // had been paid yet.
                DateTime next = RecurringExpenseRule.NextDue(PreviewModel(), DateTime.Now, null);
                // Month and year are compared together, so a result in the same month of a later
                // year still counts as a passed month.
                bool monthPassed = next.Month != DateTime.Now.Month || next.Year != DateTime.Now.Year;
                // MonthNames is indexed from zero, hence Month - 1 to name the current month.
                return monthPassed
                    ? $"موعد {RecurringExpenseRule.MonthNames[DateTime.Now.Month - 1]} فات فلن يُسجَّل تلقائياً — " +
                      "إن دفعته اليوم فعلّم «ادفع الآن»"
                    : string.Empty;
            }
        }
        /// <summary>
        /// Derived from the hint text, which is why FormTouched raises it along with
        /// SkippedMonthHint.
        /// </summary>
        public bool HasSkippedMonthHint => SkippedMonthHint.Length > 0;

        /// <summary>نموذج للمعاينة من الحقول الحالية.</summary>
        private RecurringExpense PreviewModel()
        {
            // The stored CreatedAt is reused only when day and hour are unchanged and the rule was
            // active; a changed schedule, a paused rule or a new rule uses the current time
            // instead.
            bool sameSchedule = _editing != null
                                && _editing.DayOfMonth == FormDay
                                && _editing.PostHour == FormHour
                                && _editing.IsActive;
            // IsActive is forced true because paused edits return from PreviewText before this
            // point and added rules are always saved active; an invalid amount falls back to 1 so
            // the preview still builds.
            return new RecurringExpense
            {
                DayOfMonth = FormDay,
                PostHour = FormHour,
                IsActive = true,
                Amount = FormAmount ?? 1m,
                CreatedAt = sameSchedule ? _editing!.CreatedAt : DateTime.Now,
            };
        }

        private string? PreviewLastPosted()
        {
            // A new rule has no history; with pay-now ticked the current period counts as posted,
            // matching the period SubmitAsync pays.
            if (_editing is null)
                return FormPayNow ? RecurringExpenseRule.Period(DateTime.Now) : null;
            return _editing.LastPostedPeriod;
        }

        private string _formError = string.Empty;
        public string FormError
        {
            get => _formError;
            // The stored text is whatever FriendlyError.ForPanel returns, and HasFormError is
            // raised only when that stored value changes.
            private set { if (SetProperty(ref _formError, FriendlyError.ForPanel(value))) OnPropertyChanged(nameof(HasFormError)); }
        }
        public bool HasFormError => FormError.Length > 0;

        private void FormTouched()
        {
            FormError = string.Empty;              // أي تعديل يُسقط خطأ الحفظ
            // PreviewText and the hint are computed with no backing field, so every form edit has
            // to raise them by hand.
            OnPropertyChanged(nameof(PreviewText));
            OnPropertyChanged(nameof(SkippedMonthHint));
            OnPropertyChanged(nameof(HasSkippedMonthHint));
        }

        // ================= الرسائل =================
        private string _status = string.Empty;
        /// <summary>
        /// Success line under the list; after each action it is either set or cleared together with
        /// Error, so only the latest outcome shows.
        /// </summary>
        public string Status { get => _status; private set { if (SetProperty(ref _status, value)) OnPropertyChanged(nameof(HasStatus)); } }
        public bool HasStatus => Status.Length > 0;

        private string _error = string.Empty;
        public string Error { get => _error; private set { if (SetProperty(ref _error, FriendlyError.ForPanel(value))) OnPropertyChanged(nameof(HasError)); } }
        public bool HasError => Error.Length > 0;

        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand PayNowCommand { get; }
        public ICommand SubmitCommand { get; }
        public ICommand BackCommand { get; }

        /// <summary>true ⇒ حُفظ أو دُفع أو حُذف شيء فعلاً.</summary>
        public bool Changed { get; private set; }
        /// <summary>آخر تحميل للقائمة — لمن يريد انتظاره.</summary>
        public Task? LastLoad { get; private set; }
        /// <summary>آخر إجراء (حفظ/دفع/حذف) — لمن يريد انتظاره.</summary>
        public Task? LastAction { get; private set; }

        public RecurringExpensesViewModel()
        {
            // Every command except Back is disabled while IsBusy, and each action method also
            // returns early when IsBusy is already set.
            AddCommand = new RelayCommand(_ => OpenForm(null), _ => !IsBusy);
            EditCommand = new RelayCommand(p =>
            {
                // Row commands take the clicked RecurringExpenseRowViewModel as parameter; any
                // other parameter is ignored.
                if (p is RecurringExpenseRowViewModel row) OpenForm(row.Model);
            }, _ => !IsBusy);
            DeleteCommand = new RelayCommand(p =>
            {
                // The running task is kept in LastAction so callers can await it; DeleteAsync
                // catches its own exceptions.
                if (p is RecurringExpenseRowViewModel row) LastAction = DeleteAsync(row);
            }, _ => !IsBusy);
            PayNowCommand = new RelayCommand(p =>
            {
                if (p is RecurringExpenseRowViewModel row) LastAction = PayNowAsync(row);
            }, _ => !IsBusy);
            SubmitCommand = new RelayCommand(_ => LastAction = SubmitAsync(), _ => !IsBusy);
            // Back is not gated by IsBusy; it only returns to the list and clears the form error,
            // leaving the field values for the next OpenForm to overwrite.
            BackCommand = new RelayCommand(_ => { IsFormOpen = false; FormError = string.Empty; });
            // HasItems and IsEmpty are computed from Items, so every Clear and Add in LoadAsync
            // raises them again.
            Items.CollectionChanged += (_, _) =>
            {
                OnPropertyChanged(nameof(HasItems));
                OnPropertyChanged(nameof(IsEmpty));
            };
            // Started without awaiting and kept in LastLoad; LoadAsync reports failures through
            // Error instead of throwing.
            LastLoad = LoadAsync();
        }

        /// <summary>يجلب القواعد (الموقوفة في الآخر، وداخل كل مجموعة بترتيب الإضافة).</summary>
        private async Task LoadAsync()
        {
            try
            {
                // Each load gets its own DI scope, so the service and what it resolves are
                // disposed when the method ends.
                using var scope = App.ServiceProvider.CreateScope();
                IRecurringExpenseService svc = scope.ServiceProvider.GetRequiredService<IRecurringExpenseService>();
                List<RecurringExpense> all = await svc.GetAllAsync();
                // Cleared only after the fetch succeeds, so a failed reload leaves the previous
                // rows on screen.
                Items.Clear();
                // OrderByDescending on a bool puts true first, so active rules come before paused
                // ones, each group in Id order.
                foreach (RecurringExpense r in all.OrderByDescending(i => i.IsActive).ThenBy(i => i.Id))
                    Items.Add(new RecurringExpenseRowViewModel(r));
            }
            catch (Exception ex)
            {
                Error = "تعذّر تحميل المصروفات الثابتة: " + ex.Message;
            }
            finally { IsLoading = false; }
        }

        /// <summary>فتح صفحة الإضافة (parameter == null) أو التعديل (الصفّ).</summary>
        private void OpenForm(RecurringExpense? editing)
        {
            // Backing fields are written directly so FormTouched does not fire once per field; the
            // change notifications are raised in one batch below.
            _editing = editing;
            _formName = editing?.Name ?? string.Empty;
            // "0.###" with the invariant culture shows 1500.500 as "1500.5" and 1500 as "1500",
            // always with a dot.
            _formAmountText = editing is null
                ? string.Empty
                : editing.Amount.ToString("0.###", CultureInfo.InvariantCulture);
            _formDay = editing?.DayOfMonth ?? 1;
            _formHour = editing?.PostHour ?? 9;
            // Pay-now always starts unticked, even when the form is opened again for a new rule.
            _formPayNow = false;
            _formIsActive = editing?.IsActive ?? true;
            FormError = string.Empty;
            Status = string.Empty;
            Error = string.Empty;
            // PayNowText reads DateTime.Now but is raised only here, so its month is the one
            // current when the form was opened.
            foreach (string p in new[]
                     {
                         nameof(FormName), nameof(FormAmountText), nameof(FormDay), nameof(FormHour),
                         nameof(FormPayNow), nameof(FormIsActive), nameof(IsAdding), nameof(IsEditing),
                         nameof(FormTitle), nameof(SubmitText), nameof(PayNowText),
                     })
                OnPropertyChanged(p);
            // Called once after the batch to clear the form error and refresh the preview and hint
            // for the loaded values.
            FormTouched();
            IsFormOpen = true;
        }

        /// <summary>يتحقق من النموذج كاملاً — الاسم والمبلغ هنا، والباقي في RecurringExpenseRule.</summary>
        internal string? ValidateForm()
        {
            // Checks run in order and the first failure is returned; null means the form is valid.
            if (string.IsNullOrWhiteSpace(FormName))
                return "اكتب اسم المصروف (مثل: الإيجار)";
            // FormAmount is null when the text fails MoneyInput.TryParse or is zero or negative;
            // valid input is rounded to three decimals, so "12.3456" becomes 12.346.
            if (FormAmount is null)
                return "اكتب المبلغ — رقمٌ أكبر من صفر";
            // The remaining checks run on the same kind of model that SubmitAsync will save.
            return RecurringExpenseRule.Validate(BuildModel());
        }

        /// <summary>
        /// For a new rule Id is 0 and CreatedAt and LastPostedPeriod stay at their defaults.
        /// </summary>
        private RecurringExpense BuildModel() => new RecurringExpense
        {
            Id = _editing?.Id ?? 0,
            UserId = _editing?.UserId,
            CreatedAt = _editing?.CreatedAt ?? default,
            LastPostedPeriod = _editing?.LastPostedPeriod,
            Name = FormName.Trim(),
            Amount = FormAmount ?? 0m,
            DayOfMonth = FormDay,
            PostHour = FormHour,
            // الإضافة لا تُنشئ قاعدة موقوفة
            IsActive = IsAdding || FormIsActive,
        };

        /// <summary>حفظ إضافة/تعديل + الدفع الواحد إن فُعِّل — ثم العودة للقائمة.</summary>
        private async Task SubmitAsync()
        {
            // Refuses to start while another action is running.
            if (IsBusy) return;
            string? validation = ValidateForm();
            // A validation failure stays on the form and nothing reaches the service.
            if (validation is not null) { FormError = validation; return; }
            RecurringExpense model = BuildModel();
            // المعلومة الوحيدة: ادفع الآن — الجديدة فقط (تعديل قاعدة لا تدفع شهراً)
            bool payNow = IsAdding && FormPayNow;
            IsBusy = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                IRecurringExpenseService svc = scope.ServiceProvider.GetRequiredService<IRecurringExpenseService>();
                (bool ok, string message, int id) = await svc.SaveAsync(model);
                // A refused save keeps the form open and shows the service's message there.
                if (!ok)
                {
                    FormError = message;
                    return;
                }
                // Set only after a successful save, so whoever opens the dialog can tell that
                // something was written.
                Changed = true;
                string said = IsAdding ? "أُضيف «" + model.Name + "»" : "حُفظ تعديل «" + model.Name + "»";
                // Cleared here so that, further down, a non-empty Error can only come from a
                // failed payment.
                Error = string.Empty;

                if (payNow)
                {
                    // The payment uses the id returned by SaveAsync, since a new rule has none
                    // until saved, and the current month's period.
                    DateTime now = DateTime.Now;
                    (bool paid, string payMessage) = await svc.PayNowAsync(id, RecurringExpenseRule.Period(now), now);
                    // A failed payment leaves the rule saved, and the error asks the owner to use
                    // the row's pay button.
                    if (paid)
                        said += " · " + payMessage;
                    else
                        Error = $"أُضيف «{model.Name}» ولم يُدفع: {payMessage} — اضغط «ادفع الآن» بجانبه";
                }
                // Status shows the success text only when no payment error was set.
                Status = Error.Length > 0 ? string.Empty : said;
                // The form closes before reloading whether or not the payment succeeded, because
                // the rule itself was saved.
                IsFormOpen = false;
                await LoadAsync();
            }
            catch (Exception ex)
            {
                // An exception keeps the form open with the message shown on the form.
                FormError = "تعذّر الحفظ: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>تسجيل فوري لشهر الصفّ المستحق بعد التأكيد.</summary>
        private async Task PayNowAsync(RecurringExpenseRowViewModel row)
        {
            // Checked before the question so no dialog appears while another action runs.
            if (IsBusy) return;
            // The period and description both come from the row's PayMonth, while the payment
            // itself is stamped with the current time.
            DateTime month = row.PayMonth;
            string period = RecurringExpenseRule.Period(month);
            string desc = RecurringExpenseRule.Description(row.Name, month);
            // Any PayMonth later than the first day of this month counts as early, for example
            // next month's due when this month is already paid; the question then adds a note.
            bool early = month > new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            // Declining returns before IsBusy is set, so nothing changes.
            if (!DialogHelper.ShowQuestion(
                    $"تسجيل «{desc}» الآن؟\nالمبلغ {row.AmountText} نقداً من درج المدير.{(early ? "\n(دفعٌ مبكّر — هذا الشهر مدفوع)" : string.Empty)}\nالتسجيل التلقائي لن يكرّر هذا الشهر.",
                    "ادفع الآن", "ادفع"))
                return;
            IsBusy = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                IRecurringExpenseService svc = scope.ServiceProvider.GetRequiredService<IRecurringExpenseService>();
                (bool ok, string message) = await svc.PayNowAsync(row.Id, period, DateTime.Now);
                // Status and Error are set as a pair so only this outcome shows.
                if (ok)
                {
                    Changed = true;
                    Status = message;
                    Error = string.Empty;
                }
                else
                {
                    Error = message;
                    Status = string.Empty;
                }
                // The list reloads on both outcomes so each row's due month and state match the
                // stored data.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Error = "تعذّر الدفع: " + ex.Message;
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Follows the same pattern as PayNowAsync: busy guard, confirmation, a fresh scope, paired
        /// Status and Error, then a reload.
        /// </summary>
        private async Task DeleteAsync(RecurringExpenseRowViewModel row)
        {
            if (IsBusy) return;
            // Declining leaves IsBusy untouched and sends nothing to the service.
            if (!DialogHelper.ConfirmDestructive(
                    $"حذف «{row.Name}» من المصروفات الثابتة؟\nما دُفع منه يبقى في المصروفات كما هو.",
                    "حذف مصروف ثابت", "حذف"))
                return;
            IsBusy = true;
            try
            {
                using var scope = App.ServiceProvider.CreateScope();
                IRecurringExpenseService svc = scope.ServiceProvider.GetRequiredService<IRecurringExpenseService>();
                (bool ok, string message) = await svc.DeleteAsync(row.Id);
                if (ok)
                {
                    Changed = true;
                    Status = "حُذف «" + row.Name + "»";
                    Error = string.Empty;
                }
                else
                {
                    Error = message;
                    Status = string.Empty;
                }
                // Reloaded on success and failure alike.
                await LoadAsync();
            }
            catch (Exception ex)
            {
                Error = "تعذّر الحذف: " + ex.Message;
            }
            finally { IsBusy = false; }
        }
    }
}
