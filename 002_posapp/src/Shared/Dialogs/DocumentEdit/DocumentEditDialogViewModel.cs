/*
 * Backs the edit window for an approved document. It copies the session's snapshot into editable
 * text fields and line view models, and recomputes the shown total whenever a field changes. From
 * whatever now differs it builds a DocumentEditRequest. Lined documents edit lines, discount and
 * payment; entry documents edit one amount or split cash and service parts, plus notes and payment
 * method; both kinds can move the day and the party. Saving runs three steps: the session preview,
 * a drawer confirmation, then the session save with the preview's token. A text signature,
 * compared with the one taken at construction, decides whether closing must ask first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;
using pos_app.Shared.Services.DocumentDelete;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit
{
    /// <summary>
    /// The edit window for approved documents. One view serves every kind: the
    /// title, fields and what may change come from the editable document held
    /// by the session.
    ///
    /// Documents with lines expose line edits, added products, discount and
    /// payment changes; entry documents (payments / debts) expose their amount,
    /// split parts, notes and payment method. Validation and planning are done
    /// by the session; this ViewModel only collects input, previews and
    /// presents feedback.
    /// </summary>
    public sealed class DocumentEditDialogViewModel : BaseViewModel
    {
        /// <summary>
        /// The session owns preview, planning and saving; this class only reads the document
        /// through it and hands it requests.
        /// </summary>
        private readonly IDocumentEditSession _session;
        private readonly EditableDocument _doc;
        /// <summary>
        /// The kind string from the snapshot selects the packaging rules, the damage flag, the
        /// party side and whether the party can be moved.
        /// </summary>
        private readonly string _kind;
        /// <summary>
        /// Signature of the untouched form, taken once in the constructor; HasUnsavedChanges
        /// compares the live signature against it.
        /// </summary>
        private readonly string _baseline;

        public DocumentEditDialogViewModel(IDocumentEditSession session)
        {
            _session = session ?? throw new ArgumentNullException(nameof(session));
            var doc = session.Document;
            _doc = doc;
            var s = doc.Snapshot;
            _kind = s.Kind;
            Title = "تعديل " + doc.Title + " " + s.Number;
            Subtitle = BuildSubtitle(s);
            PaymentRule = doc.PaymentRule;
            HasLines = doc.HasLines;
            SupportsDiscount = doc.SupportsDiscount;
            IsSplitPayment = doc.IsSplitPayment;

            foreach (var line in s.Lines)
            {
                // Each line gets Recalculate as its callback, so editing a quantity or price
                // refreshes the totals. A blank packaging name shows "قطعة" and a non-positive
                // unit count becomes 1. Lines listed in LockedLineIds are marked locked, and
                // RemoveLine refuses them.
                Lines.Add(new EditLineViewModel(_kind, Recalculate, line.Quantity, line.Price)
                {
                    LineId = line.Id,
                    ProductId = line.ProductId,
                    Name = line.Name ?? string.Empty,
                    PackagingId = line.PackagingId,
                    PackagingName = string.IsNullOrWhiteSpace(line.PackagingName) ? "قطعة" : line.PackagingName,
                    PackagingUnits = line.PackagingUnits > 0 ? line.PackagingUnits : 1,
                    IsLocked = doc.LockedLineIds.Contains(line.Id),
                    Reason = line.Reason,
                });
            }

            // The backing field is written directly, so no property notification fires while the
            // window is still being built.
            _discountText = Number(s.Discount);

            // Entry documents only. Amount starts at the saved total. The split parts come from
            // the sum of the ledger rows of each type, and only when the document is a split payment;
            // otherwise they start at "0".
            if (!HasLines)
            {
                var saved = SavedEntryPayment();
                _amountText = Number(s.Total);
                _cashPartText = Number(IsSplitPayment ? saved.Cash : 0m);
                _servicePartText = Number(IsSplitPayment ? saved.Service : 0m);
                _notesText = s.Notes ?? string.Empty;
            }

            // Formatted with Money, the same format NewTotalText uses, because TotalChanged
            // compares the two strings.
            OldTotalText = Money(s.Total);
            // Taken before InitFacts runs. That order is harmless: a null day and an unchanged day
            // both add nothing to the facts signature, and no pending payment adds nothing to the
            // payment signature.
            _baseline = CurrentSignature();

            // Disabled while busy. SaveAsync checks IsBusy again, because a click can arrive
            // before the UI re-queries CanExecute.
            SaveCommand = new RelayCommand(async _ => await SaveAsync(), _ => !IsBusy);
            CloseCommand = new RelayCommand(_ => Close(), null);
            // A parameter of another type casts to null, and RemoveLine and AddProduct ignore
            // null.
            RemoveLineCommand = new RelayCommand(line => RemoveLine(line as EditLineViewModel), null);
            AddProductCommand = new RelayCommand(hit => AddProduct(hit as EditProductState), null);
            ShowVersionsCommand = new RelayCommand(async _ => await ShowVersionsAsync(), null);

            // These two calls assign the remaining commands, which stay null! until they run.
            // InitFacts also sets the shown day.
            InitPaymentCommands();
            InitFacts();
        }

        public string Title { get; }
        public string Subtitle { get; }
        public string PaymentRule { get; }
        public bool HasPaymentRule => !string.IsNullOrWhiteSpace(PaymentRule);
        public bool HasLines { get; }
        public bool IsEntry => !HasLines;
        public bool SupportsDiscount { get; }
        public bool IsSplitPayment { get; }

        /// <summary>An entry document that was not a split payment: it carries one
        /// amount.</summary>
        public bool IsSingleEntry => IsEntry && !IsSplitPayment;
        public bool IsDamage => _kind == "DamagedGoods";
        public string OldTotalText { get; }

        private bool _isBusy;
        public bool IsBusy
        {
            get => _isBusy;
            // Raised only on a real change; it lets the host re-query the commands whose
            // CanExecute reads IsBusy.
            private set { if (SetProperty(ref _isBusy, value)) CommandManagerRefresh?.Invoke(); }
        }
        public Action? CommandManagerRefresh { get; set; }

        private string _discountText = "0";
        public string DiscountText
        {
            get => _discountText;
            // Null becomes an empty string. Only a real change raises the notification and
            // refreshes the totals.
            set { if (SetProperty(ref _discountText, value ?? string.Empty)) Recalculate(); }
        }

        // ---- Entry amounts for payment / debt documents (no editable lines).
        private string _amountText = string.Empty;
        private string _cashPartText = string.Empty;
        private string _servicePartText = string.Empty;

        public string AmountText
        {
            get => _amountText;
            set { if (SetProperty(ref _amountText, value ?? string.Empty)) Recalculate(); }
        }

        public string CashPartText
        {
            get => _cashPartText;
            set { if (SetProperty(ref _cashPartText, value ?? string.Empty)) Recalculate(); }
        }

        public string ServicePartText
        {
            get => _servicePartText;
            set { if (SetProperty(ref _servicePartText, value ?? string.Empty)) Recalculate(); }
        }

        /// <summary>True for an entry document whose only ledger row is an old
        /// debt.</summary>
        private bool IsOldDebt
            => IsEntry && _doc.Snapshot.Ledger.Count == 1
               && _doc.Snapshot.Ledger[0].Type == "دين قديم";

        /// <summary>True while the shown form is the split form (cash + service):
        /// the pending method decides once one was chosen, otherwise the
        /// document itself.</summary>
        private bool SplitNow
            => IsEntry && (_pendingPayment == null
                ? IsSplitPayment
                : _pendingPayment.Method == "متعدد");

        /// <summary>The single amount box shows exactly while the form is the single
        /// one — never both grids at once.</summary>
        public bool ShowSingleAmount => IsEntry && !SplitNow;

        /// <summary>The cash + service boxes show exactly while the split form is
        /// open.</summary>
        public bool ShowSplitParts => SplitNow;

        /// <summary>
        /// For an old debt the same button changes the debt type instead of the payment method.
        /// </summary>
        public string ChangePaymentButtonText
            => IsOldDebt ? "تغيير نوع الدين" : "تغيير طريقة الدفع";

        /// <summary>The payment this document actually has, read from its saved
        /// ledger rows.</summary>
        private PaymentChange SavedEntryPayment()
        {
            // Method falls back to "نقدي" when the planner finds none. Cash and Service sum every
            // ledger row of their type; for example, cash rows of 30 and 20 give Cash 50.
            var s = _doc.Snapshot;
            return new PaymentChange
            {
                Method = DocumentEditPlanner.EntryMethod(s) ?? "نقدي",
                Cash = s.Ledger.Where(r => r.Type == "سداد نقدي").Sum(r => r.Amount),
                Service = s.Ledger.Where(r => r.Type == "سداد خدمات").Sum(r => r.Amount),
                ServiceId = s.ServiceId,
                ServiceName = s.ServiceName,
            };
        }

        /// <summary>The amount the form now shows: the single box or the sum of the
        /// split ones.</summary>
        private decimal CurrentEntryTotal()
            => SplitNow ? Parse(_cashPartText) + Parse(_servicePartText) : Parse(_amountText);

        /// <summary>The pending new payment for the save request — a split one
        /// takes its parts from the form; anything else travels as itself.</summary>
        private PaymentChange? EntryPaymentForRequest()
        {
            // Null keeps the saved payment. A non-split pick is sent exactly as the picker built
            // it. A split pick is rebuilt from the boxes, so amounts the cashier typed after
            // picking are what gets sent.
            if (_pendingPayment == null) return null;
            if (_pendingPayment.Method != "متعدد") return _pendingPayment;
            return new PaymentChange
            {
                Method = "متعدد",
                Cash = Parse(_cashPartText),
                Service = Parse(_servicePartText),
                ServiceId = _pendingPayment.ServiceId,
                ServiceName = _pendingPayment.ServiceName,
            };
        }

        /// <summary>Fills the boxes after the marked choice changed.</summary>
        private void ShapeEntryFields(PaymentChange? payment, decimal total)
        {
            // Three cases. A new split pick fills both parts from the pick. A cleared pick on a
            // split document puts back the saved parts. Anything else puts the total, taken when
            // the picker opened, into the single box. Fields are written directly, and
            // RaiseEntryShape then notifies everything once.
            if (payment?.Method == "متعدد")
            {
                _cashPartText = Number(payment.Cash);
                _servicePartText = Number(payment.Service);
            }
            else if (payment == null && IsSplitPayment)
            {
                var saved = SavedEntryPayment();
                _cashPartText = Number(saved.Cash);
                _servicePartText = Number(saved.Service);
            }
            else
            {
                _amountText = Number(total);
            }

            RaiseEntryShape();
        }

        /// <summary>Puts the form back to the document itself (the pending change
        /// was cancelled).</summary>
        private void RestoreSavedEntryFields()
        {
            // Resets the amount to the saved total. The split parts get the saved values only on a
            // split document, and zero otherwise.
            var s = _doc.Snapshot;
            var saved = SavedEntryPayment();
            _amountText = Number(s.Total);
            _cashPartText = Number(IsSplitPayment ? saved.Cash : 0m);
            _servicePartText = Number(IsSplitPayment ? saved.Service : 0m);
            RaiseEntryShape();
        }

        /// <summary>
        /// Raises every property that reads these fields or SplitNow, then the totals, so the
        /// visible form and the total switch together.
        /// </summary>
        private void RaiseEntryShape()
        {
            OnPropertyChanged(nameof(AmountText));
            OnPropertyChanged(nameof(CashPartText));
            OnPropertyChanged(nameof(ServicePartText));
            OnPropertyChanged(nameof(ShowSingleAmount));
            OnPropertyChanged(nameof(ShowSplitParts));
            Recalculate();
        }

        private string PendingEntryPaymentText()
        {
            var s = _doc.Snapshot;
            // Reached only while a payment change is pending; PendingPaymentText checks this
            // before calling.
            var next = _pendingPayment!;
            if (IsOldDebt)
            {
                var fromDebt = DocumentEditPlanner.EntryMethod(s);
                return $"نوع الدين: من {fromDebt} إلى {next.Method} — يُطبَّق عند «حفظ التعديل»";
            }

            // The service name is quoted only when one is present.
            var svc = string.IsNullOrWhiteSpace(next.ServiceName) ? "" : $" «{next.ServiceName}»";
            var target = next.Method == "متعدد"
                ? $"متعدد (نقدي وخدمات{svc})"
                : DocumentEditPlanner.MethodWords(next.Method!, next.ServiceName);
            var from = DocumentEditPlanner.EntryMethodWords(s);
            return $"طريقة الدفع: من {from} إلى {target} — تُطبَّق عند «حفظ التعديل»";
        }

        private async Task ShowVersionsAsync()
        {
            IReadOnlyList<DocumentVersionInfo> versions;
            // A failure shows a warning and leaves the count as it was.
            try { versions = await _session.VersionsAsync(); }
            catch (Exception ex)
            {
                DialogHelper.ShowWarning($"تعذّرت قراءة سجلّ التعديلات: {ex.Message}", "سجل التعديلات");
                return;
            }

            EditsCount = versions.Count(v => !v.IsCreation);

            // Sorted newest first by version number. Nothing is shown when no handler is attached.
            VersionsRequested?.Invoke(
                $"سجل تعديلات {_doc.Title} {_doc.Snapshot.Number}",
                versions.OrderByDescending(v => v.Number).ToList());
        }

        private void RemoveLine(EditLineViewModel? line)
        {
            // A null line or a locked line is ignored, so locked lines can never leave the
            // request.
            if (line == null || line.IsLocked) return;
            Lines.Remove(line);
            Recalculate();
        }

        /// <summary>
        /// Only raises notifications; NewTotalText and TotalChanged compute their values when read.
        /// </summary>
        private void Recalculate()
        {
            OnPropertyChanged(nameof(NewTotalText));
            OnPropertyChanged(nameof(TotalChanged));
        }

        public ObservableCollection<EditLineViewModel> Lines { get; } = new();
        public ObservableCollection<EditProductState> SearchResults { get; } = new();

        /// <summary>The packagings read by the latest product search, keyed by
        /// product id.</summary>
        private Dictionary<int, List<ProductPackaging>> _hitPackagings = new();

        private int _editsCount;
        public int EditsCount
        {
            get => _editsCount;
            private set { if (SetProperty(ref _editsCount, value)) OnPropertyChanged(nameof(VersionsButtonText)); }
        }

        public string VersionsButtonText => $"سجل التعديلات ({EditsCount})";

        /// <summary>Counts the document's edits; the creation snapshot does not
        /// count.</summary>
        public async Task LoadVersionsCountAsync()
        {
            // Uses the same count rule as ShowVersionsAsync: the creation snapshot is excluded.
            try
            {
                var versions = await _session.VersionsAsync();
                EditsCount = versions.Count(v => !v.IsCreation);
            }
            catch
            {
                // The button keeps its current count; the history is still
                // reachable on demand.
            }
        }

        /// <summary>Raised with the document's history when the cashier opens it;
        /// the owner presents it as its own window.</summary>
        public event Action<string, IReadOnlyList<DocumentVersionInfo>>? VersionsRequested;

        /// <summary>The last search wins: a late result for an older search must
        /// not replace the current one.</summary>
        private int _searchGeneration;
        private string _searchText = string.Empty;
        public string SearchText
        {
            get => _searchText;
            set
            {
                // Every change starts a search without awaiting it. Stale results are dropped by
                // the generation check, not by cancelling the search.
                if (SetProperty(ref _searchText, value ?? string.Empty))
                    _ = SearchAsync();
            }
        }

        private DateTime? _documentDay;
        private OwnerPick? _moveTo;
        public bool HasSearchResults => SearchResults.Count > 0;

        private async Task SearchAsync()
        {
            // Example: typing "ab" and then "abc" starts generations 1 and 2. If the "ab" result
            // arrives after that, 1 ≠ 2, so it is discarded.
            int generation = ++_searchGeneration;
            string term = _searchText.Trim();
            // An empty or whitespace-only term clears the results without querying.
            var hits = term.Length == 0
                ? new List<EditProductState>()
                : await _session.SearchProductsAsync(term);
            // The cashier typed on: this result is stale and must not replace
            // the current one.
            if (generation != _searchGeneration) return;

            var packagings = new Dictionary<int, List<ProductPackaging>>();
            // Packagings are loaded only for kinds that support them. The generation is checked
            // again after this second await.
            if (hits.Count > 0 && EditLinePackaging.Supports(_kind))
            {
                packagings = await EditLinePackaging.LoadAsync(
                    _kind, hits.Select(h => h.Id).ToList());
                if (generation != _searchGeneration) return;
            }

            // The packagings and the results are replaced together, so AddProduct only sees
            // packagings for the hits now listed.
            _hitPackagings = packagings;

            SearchResults.Clear();
            foreach (var hit in hits) SearchResults.Add(hit);
            OnPropertyChanged(nameof(HasSearchResults));
        }

        /// <summary>Adds a search hit as a new line, with its packaging choices and
        /// default packaging for this document kind.</summary>
        private void AddProduct(EditProductState? product)
        {
            // Only lined documents accept new products.
            if (product == null || !HasLines) return;

            // A product missing from the packaging map, or one with an empty list, counts as
            // having no packaging.
            bool hasPackaging = _hitPackagings.TryGetValue(product.Id, out var packs)
                                && packs.Count > 0;
            // The third argument asks for the largest packaging as the default, but only when the
            // product has packaging and the settings ask for it.
            var (choices, defaultUnits) = EditLinePackaging.Choose(
                _kind, product,
                packs,
                hasPackaging
                && EditLinePackaging.UseLargest(_kind, SettingsService.Load()),
                // Stock is untracked while negative sales are allowed: there is
                // nothing to filter on, so the virtual unit is allowed.
                !hasPackaging || DocumentDeleteService.AllowNegativeStockNow);

            Lines.Add(EditLineViewModel.New(_kind, Recalculate, product,
                choices, defaultUnits));
            // Bumping the generation drops any search still in flight. The text is cleared through
            // the field so the setter does not start another search.
            _searchGeneration++;
            _searchText = string.Empty;
            OnPropertyChanged(nameof(SearchText));
            SearchResults.Clear();
            OnPropertyChanged(nameof(HasSearchResults));
            Recalculate();
        }

        public ICommand SaveCommand { get; }
        public ICommand CloseCommand { get; }
        public ICommand RemoveLineCommand { get; }
        public ICommand AddProductCommand { get; }
        public ICommand ShowVersionsCommand { get; }
        public ICommand ResetDateCommand { get; private set; } = null!;
        public ICommand MoveOwnerCommand { get; private set; } = null!;
        public ICommand ResetOwnerCommand { get; private set; } = null!;
        public ICommand ChangePaymentCommand { get; private set; } = null!;
        public ICommand CancelPaymentChangeCommand { get; private set; } = null!;

        /// <summary>Opens the customer / supplier picker. Wired by the dialog.</summary>
        public Func<OwnerPickRequest, OwnerPick?>? OwnerPicker { get; set; }

        /// <summary>Opens the payment editor. Wired by the dialog host.</summary>
        public Func<PaymentPickRequest, PaymentPick?>? PaymentPicker { get; set; }

        public bool CanChangePayment => _doc.SupportsPaymentChange;

        /// <summary>
        /// An attached customer on its own also counts as a pending change.
        /// </summary>
        public bool HasPendingPayment => _pendingPayment != null || _attachCustomerId.HasValue;

        public string PaymentText => HasPendingPayment ? PendingPaymentText() : PaymentRule;

        /// <summary>True once the cashier saved a successful change; drives the
        /// prompt when closing with unsaved edits.</summary>
        public bool Saved { get; private set; }

        public event Action<bool>? CloseRequested;

        /// <summary>
        /// Recomputed on every read from the current fields.
        /// </summary>
        public bool HasUnsavedChanges => CurrentSignature() != _baseline;

        private void Close()
        {
            if (IsBusy) return;
            // Asks only when nothing was saved and the form differs from the baseline. Declining
            // keeps the window open.
            if (!Saved && HasUnsavedChanges
                && !DialogHelper.ConfirmDestructive(
                    "في النافذة تعديلاتٌ لم تُحفظ.\nهل تغلقها بلا حفظ؟",
                    "إغلاق بلا حفظ", "إغلاق بلا حفظ"))
                return;
            // Tells the owner whether a save happened.
            CloseRequested?.Invoke(Saved);
        }

        private string _notesText = string.Empty;
        /// <summary>
        /// Notes do not change the total, so this setter does not recalculate.
        /// </summary>
        public string NotesText { get => _notesText; set => SetProperty(ref _notesText, value ?? string.Empty); }

        public string NewTotalText
        {
            get
            {
                if (HasLines)
                {
                    // Example: lines of 100 and 50 with discount "200" clamp the discount to 150,
                    // giving "0.00". A discount of "-5" clamps to 0, giving "150.00". Unparseable
                    // discount text counts as 0.
                    var total = Lines.Sum(l => l.Total);
                    var disc = SupportsDiscount
                        ? Math.Max(0m, Math.Min(Parse(_discountText), total)) : 0m;
                    return Money(total - disc);
                }

                // Example: split parts "40" and "10.5" show "50.50". Text that does not parse
                // counts as 0.
                return Money(CurrentEntryTotal());
            }
        }

        /// <summary>Drives the affix: the new amount is only relevant when it
        /// differs from the old one.</summary>
        public bool TotalChanged => NewTotalText != OldTotalText;

        internal DocumentEditRequest BuildRequest()
        {
            var request = new DocumentEditRequest();

            if (HasLines)
            {
                // Saved lines are identified by LineId and send a null ProductId; only new lines
                // carry the product id.
                request.Lines = Lines.Select(l => new EditLine
                {
                    LineId = l.LineId,
                    ProductId = l.IsNew ? l.ProductId : null,
                    PackagingId = l.PackagingId,
                    PackagingName = l.PackagingName,
                    PackagingUnits = l.PackagingUnits,
                    Quantity = l.Quantity,
                    Price = l.Price,
                    Reason = l.Reason,
                }).ToList();

                // Blank text sends 0, but unparseable text sends -1, so a bad entry differs from a
                // real zero.
                if (SupportsDiscount) request.Discount = Parse(_discountText, -1m);

                request.Payment = _pendingPayment;
                request.AttachCustomerId = _attachCustomerId;
            }
            else
            {
                // The split form sends both parts; the single form sends one
                // amount.
                if (SplitNow)
                {
                    request.CashPart = Parse(_cashPartText);
                    request.ServicePart = Parse(_servicePartText);
                }
                else
                {
                    request.Amount = Parse(_amountText);
                }

                // The notes travel exactly as the cashier left them; a cleared
                // box clears the stored note too.
                request.NotesSet = true;
                // NotesSet is always true for entries, so even an empty box is sent as the new
                // note.
                request.Notes = _notesText;

                // Null when no payment change is pending, so the saved payment stays.
                request.Payment = EntryPaymentForRequest();
            }

            // Only a change travels.
            request.NewDate = RequestedDay;

            // Only a change travels: null keeps the document on its supplier /
            // customer.
            request.MoveToPartyId = RequestedOwner;

            return request;
        }

        private async Task SaveAsync()
        {
            if (IsBusy) return;
            IsBusy = true;
            try
            {
                // Built once and reused: after the preview, only the drawer choice is added before
                // the save.
                var request = BuildRequest();
                // The preview validates and plans the edit without saving it. Its token is handed
                // back to the save.
                var preview = await _session.PreviewAsync(request);
                if (!preview.Success)
                {
                    // "Nothing changed" is information, not a refusal.
                    if (string.Equals(preview.Message,
                            "لم يتغيّر شيء — لا حاجة للحفظ.", StringComparison.Ordinal))
                        DialogHelper.ShowInfo(preview.Message, "معلومات");
                    else
                        DialogHelper.ShowWarning(preview.Message, "لا يُحفظ التعديل");
                    return;
                }

                // Uses the preview's confirmation text and drawer details. Cancelling returns
                // here, and finally still clears IsBusy.
                var (confirmed, drawerChoice) = await DrawerChoiceFlow.ConfirmAsync(
                    preview.ConfirmText!, preview.ConfirmTitle!, "حفظ التعديل",
                    preview.Drawer, preview.DrawerDocType);
                if (!confirmed) return;

                request.Drawer = drawerChoice;

                // The token ties this save to the preview the cashier just confirmed.
                var (success, message) = await _session.SaveAsync(request, preview.Token!);
                if (!success)
                {
                    DialogHelper.ShowWarning(message, "لم يُحفظ التعديل");
                    return;
                }

                // Set before the close event, so the close path treats the window as saved.
                Saved = true;
                DialogHelper.ShowSuccess(message, "نجح");
                CloseRequested?.Invoke(true);
            }
            catch (Exception ex)
            {
                // Any exception shows an error and keeps the window open with its edits.
                DialogHelper.ShowError("خطأ في حفظ التعديل: " + ex.Message, "خطأ");
            }
            finally
            {
                // Always runs, which re-enables every command that checks IsBusy.
                IsBusy = false;
            }
        }

        /// <summary>
        /// Example: a line with LineId 7, ProductId 3, quantity "2", price "10" and no reason gives
        /// "7:3:2:10:". Fields are compared as typed text, not as numbers.
        /// </summary>
        private string CurrentSignature()
            => string.Join("|", Lines.Select(l => $"{l.LineId}:{l.ProductId}:{l.QuantityText}:{l.PriceText}:{l.Reason}"))
               + $"#{_discountText}#{_amountText}#{_cashPartText}#{_servicePartText}#{_notesText}"
               + PaymentSignature() + FactsSignature();

        private static string BuildSubtitle(DeletedDocumentSnapshot s)
        {
            // Day and clock always come first. The party, labelled supplier or customer, and the
            // branch with its transfer type follow only when present.
            var parts = new List<string>
            {
                DocumentDeleteRules.Day(s.Date) + " " + DocumentDeleteRules.Clock(s.Date)
            };
            if (!string.IsNullOrWhiteSpace(s.PartyName))
                parts.Add((s.PartyType == "Supplier" ? "المورد: " : "الزبون: ") + s.PartyName);
            if (!string.IsNullOrWhiteSpace(s.BranchName))
                parts.Add("الفرع: " + s.BranchName + " — " + s.TransferType);
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Blank text always gives 0. Unparseable text gives the invalid value, which defaults to
        /// 0.
        /// </summary>
        private static decimal Parse(string? text, decimal invalid = 0m)
            => string.IsNullOrWhiteSpace(text)
                ? 0m
                : (MoneyInput.TryParse(text, out var value) ? value : invalid);

        /// <summary>
        /// Example: 12.5 gives "12.5", 3 gives "3", and 0.12345 gives "0.123". Money turns 1234.5
        /// into "1,234.50".
        /// </summary>
        private static string Number(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
        private static string Money(decimal value) => value.ToString("N2", CultureInfo.InvariantCulture);

        // ---------------------------------------------------------------
        // Date & operation party ("تاريخ العملية" / "جهة العملية").
        // The window only collects the request; the save side does the
        // moving and enforces the refusals.
        // ---------------------------------------------------------------

        private void InitFacts()
        {
            // The time of day is dropped, so every day comparison below works on the date alone.
            _documentDay = _doc.Snapshot.Date.Date;
            // Writes through DocumentDay so the day, the note and the change flag all refresh.
            ResetDateCommand = new RelayCommand(_ => DocumentDay = _doc.Snapshot.Date.Date, _ => !IsBusy);
            // Needs a party, and the kind must not be a stock transfer or damaged goods.
            MoveOwnerCommand = new RelayCommand(_ => MoveOwner(), _ => !IsBusy && CanMoveOwner);
            ResetOwnerCommand = new RelayCommand(_ => SetMoveTo(null), _ => !IsBusy);
        }

        /// <summary>The voucher's day as shown in the picker; an empty value falls
        /// back to the document's own day.</summary>
        public DateTime? DocumentDay
        {
            get => _documentDay;
            set
            {
                // Null falls back to the document's own day. The time part is dropped, so picking
                // another hour of the current day changes nothing.
                var day = (value ?? _doc.Snapshot.Date).Date;

                // An unchanged day is simply ignored.
                if (_documentDay == day) return;

                _documentDay = day;
                OnPropertyChanged(nameof(DocumentDay));
                OnPropertyChanged(nameof(DateChanged));
                OnPropertyChanged(nameof(DateNote));
            }
        }

        /// <summary>The picker's upper bound: never the future.</summary>
        public DateTime Today => DateTime.Today;

        /// <summary>True when the box no longer holds the document's own day, so
        /// the save request carries the move.</summary>
        public bool DateChanged => _documentDay.HasValue && _documentDay.Value != _doc.Snapshot.Date.Date;

        /// <summary>Shown next to the box only while the day actually moves.</summary>
        public string DateNote => DateChanged
            ? "كان " + DocumentDeleteRules.Day(_doc.Snapshot.Date) + " — يُطبَّق عند «حفظ التعديل»"
            : string.Empty;

        /// <summary>The new day the save is asked to move to, or null when it
        /// stays.</summary>
        private DateTime? RequestedDay
            => DateChanged ? _documentDay : null;

        // ---- The operation's partner ("الاسم الحالي" / "جهة العملية").

        private bool CustomerSide
            => DocumentDeleteRules.IsCustomerSide(_kind);

        /// <summary>True for a document that has a party, except stock transfers
        /// and damaged goods.</summary>
        public bool CanMoveOwner
            => _doc.Snapshot.PartyId.HasValue
               && _kind != "StockTransfer"
               && _kind != "DamagedGoods";

        public string OwnerLabel => CustomerSide ? "الزبون:" : "المورد:";

        /// <summary>The picked name once a move was chosen (nothing has moved yet —
        /// the save decides), the operation's own until then.</summary>
        public string OwnerName => _moveTo?.Name ?? _doc.Snapshot.PartyName ?? string.Empty;

        public string MoveOwnerText => CustomerSide ? "نقل إلى زبون آخر" : "نقل إلى مورد آخر";

        public string MoveOwnerTip => CustomerSide
            ? "سُجّل المستند على زبونٍ خطأ؟ انقله إلى الزبون الصحيح — يخرج من حساب هذا ويدخل حساب ذاك، ويُكتب في سجل التعديلات"
            : "سُجّل المستند على موردٍ خطأ؟ انقله إلى المورد الصحيح — يخرج من حساب هذا ويدخل حساب ذاك، ويُكتب في سجل التعديلات";

        /// <summary>True once a different partner is picked.</summary>
        public bool OwnerChanged => _moveTo != null;

        /// <summary>
        /// Both names are trimmed, so stray spaces do not show inside the quotes.
        /// </summary>
        public string OwnerNote => OwnerChanged
            ? $"يُنقل إلى «{_moveTo!.Name.Trim()}» — كان «{(_doc.Snapshot.PartyName ?? string.Empty).Trim()}» — يُطبَّق عند «حفظ التعديل»"
            : string.Empty;

        /// <summary>
        /// Null when no move was picked, so the request keeps the current party.
        /// </summary>
        private int? RequestedOwner => _moveTo?.Id;

        /// <summary>Opens the customer / supplier picker; picking the document's
        /// own party clears the move.</summary>
        private void MoveOwner()
        {
            // Also does nothing when the host has not wired OwnerPicker.
            if (IsBusy || !CanMoveOwner || OwnerPicker == null) return;

            var s = _doc.Snapshot;
            var pick = OwnerPicker(new OwnerPickRequest(
                CustomerSide,
                s.PartyId,
                s.PartyName,
                DocumentDeleteRules.Title(s.Kind, s.Ledger.FirstOrDefault()?.Type),
                s.Number));
            // Cancelling the picker keeps any earlier pick.
            if (pick == null) return;

            // Picking the document's own party clears the move, so the signature returns to the
            // baseline.
            SetMoveTo(pick.Id == s.PartyId ? null : pick);
        }

        private void SetMoveTo(OwnerPick? pick)
        {
            _moveTo = pick;
            OnPropertyChanged(nameof(OwnerName));
            OnPropertyChanged(nameof(OwnerChanged));
            OnPropertyChanged(nameof(OwnerNote));
        }

        /// <summary>Part of the change signature: the two facts are real edits, and
        /// restoring them to the saved values must leave the document unchanged.</summary>
        private string FactsSignature()
            => (DateChanged ? "#D" + _documentDay!.Value.ToString("yyyyMMdd", CultureInfo.InvariantCulture) : string.Empty)
               + (OwnerChanged ? "#O" + _moveTo!.Id.ToString(CultureInfo.InvariantCulture) : string.Empty);

        // ----------------------------------------------------------
        // Payment method changes.
        // ----------------------------------------------------------

        /// <summary>Pending payment change. Null = keep the recorded
        /// payment as-is.</summary>
        private PaymentChange? _pendingPayment;

        /// <summary>A customer attached by the payment editor to a document that
        /// had none.</summary>
        private int? _attachCustomerId;
        /// <summary>
        /// Shown in the pending payment text next to the attached customer id.
        /// </summary>
        private string? _attachCustomerName;

        private void InitPaymentCommands()
        {
            ChangePaymentCommand = new RelayCommand(_ => ChangePayment(), _ => !IsBusy);
            // The pending change is cleared first, because SplitNow reads it while
            // RestoreSavedEntryFields raises ShowSingleAmount.
            CancelPaymentChangeCommand = new RelayCommand(_ =>
            {
                SetPendingPayment(null, null, null);
                if (IsEntry) RestoreSavedEntryFields();
            }, null);
        }

        private void ChangePayment()
        {
            if (IsBusy || !CanChangePayment) return;

            // A block message from the document refuses the change before the picker opens.
            if (_doc.PaymentChangeBlock != null)
            {
                DialogHelper.ShowWarning(_doc.PaymentChangeBlock, "طريقة الدفع لا تتغيّر");
                return;
            }

            if (IsEntry)
            {
                ChangeEntryPayment();
                return;
            }

            // The total is after the clamped discount. A zero or negative total keeps the picker
            // closed.
            var total = CurrentTotal();
            if (total <= 0m)
            {
                DialogHelper.ShowWarning(
                    "إجمالي المستند يجب أن يكون أكبر من صفر قبل اختيار طريقة الدفع.\nصحّح الكميات والأسعار أوّلاً.",
                    "تغيير طريقة الدفع");
                return;
            }

            var s = _doc.Snapshot;
            // Shows the pending pick if there is one, otherwise the saved payment with its method
            // normalised.
            var current = _pendingPayment ?? new PaymentChange
            {
                Method = DocumentEditPlanner.NormalizeMethod(s.PaymentMethod),
                Cash = s.Cash,
                Credit = s.Credit,
                Service = s.Service,
                ServiceId = s.ServiceId,
                ServiceName = s.ServiceName,
            };

            // The current attached customer is passed so the editor can show it.
            var pick = PaymentPicker?.Invoke(new PaymentPickRequest(
                s.Kind, total, current, s.PartyId, s.PartyName, s.PartyPhone,
                _attachCustomerId, null, null));
            if (pick == null) return;

            // A pick equal to the saved payment clears the pending change instead of storing a
            // no-op.
            var payment = DocumentEditPlanner.SamePayment(s, pick.Payment) ? null : pick.Payment;

            // A customer is attached only to a document that has no party yet.
            bool attach = !s.PartyId.HasValue && pick.CustomerId > 0;
            // Attaching needs a document without a party and a positive customer id. Any other
            // pick clears an earlier attachment.
            SetPendingPayment(payment, attach ? pick.CustomerId : null, attach ? pick.CustomerName : null);
        }

        private void ChangeEntryPayment()
        {
            var s = _doc.Snapshot;
            var total = CurrentEntryTotal();
            // An old debt may change its type at a zero amount; other entries need a positive
            // amount first.
            if (!IsOldDebt && total <= 0m)
            {
                DialogHelper.ShowWarning(
                    "اكتب مبلغ السداد أوّلاً (أكبر من صفر) ثم اختر طريقة الدفع.",
                    "تغيير طريقة الدفع");
                return;
            }

            var saved = SavedEntryPayment();
            // While a change is pending the picker opens on it, with split parts taken from the
            // boxes.
            var current = _pendingPayment != null ? EntryPaymentForRequest() : saved;

            var pick = PaymentPicker?.Invoke(new PaymentPickRequest(
                s.Kind, total, current, s.PartyId, s.PartyName, s.PartyPhone,
                null, s.Ledger.FirstOrDefault()?.Type, s.Number));
            if (pick == null) return;

            var next = pick.Payment;
            // Same method means equal methods, plus the same service id unless the method is cash
            // or goods. A split pick also needs equal parts. Example: saved split 40 + 10 picked
            // as 40 + 10 counts as unchanged.
            bool sameMethod = next.Method == saved.Method
                              && (next.Method == "نقدي" || next.Method == "بضاعة"
                                  || next.ServiceId == saved.ServiceId);
            bool unchanged = sameMethod
                             && (next.Method != "متعدد"
                                 || (next.Cash == saved.Cash && next.Service == saved.Service));

            SetPendingPayment(unchanged ? null : next, null, null);
            // An unchanged pick clears the pending change and reshapes the boxes back to the saved
            // form.
            ShapeEntryFields(unchanged ? null : next, total);
        }

        private void SetPendingPayment(PaymentChange? payment, int? customerId, string? customerName)
        {
            // All three are replaced together; passing nulls clears any attached customer as well.
            _pendingPayment = payment;
            _attachCustomerId = customerId;
            _attachCustomerName = customerName;
            OnPropertyChanged(nameof(HasPendingPayment));
            OnPropertyChanged(nameof(PaymentText));
        }

        /// <summary>
        /// Same rule as NewTotalText for lined documents, but as a number for the payment checks.
        /// </summary>
        private decimal CurrentTotal()
        {
            var total = Lines.Sum(l => l.Total);
            var disc = SupportsDiscount
                ? Math.Max(0m, Math.Min(Parse(_discountText), total)) : 0m;
            return total - disc;
        }

        private string PendingPaymentText()
        {
            if (IsEntry && _pendingPayment != null) return PendingEntryPaymentText();

            var s = _doc.Snapshot;
            string text;
            // Only a customer attachment is pending, so the method is worded as unchanged.
            if (_pendingPayment == null)
            {
                text = "طريقة الدفع: " + DocumentEditPlanner.NormalizeMethod(s.PaymentMethod) + " كما هي";
            }
            else
            {
                var p = _pendingPayment;
                var method = DocumentEditPlanner.NormalizeMethod(p.Method);
                // The split wording lists the cash and service parts and says the rest is on
                // credit. The service name appears only when there is a service amount.
                var target = method == "متعدد"
                    ? "متعدد (نقدي " + Money(p.Cash) + " · خدمات " + Money(p.Service)
                      + (p.Service > 0m && !string.IsNullOrWhiteSpace(p.ServiceName) ? " «" + p.ServiceName + "»" : "")
                      + " · والباقي آجل)"
                    : DocumentEditPlanner.MethodWords(method, p.ServiceName);
                text = "طريقة الدفع: من "
                       + DocumentEditPlanner.MethodWords(DocumentEditPlanner.NormalizeMethod(s.PaymentMethod), s.ServiceName)
                       + " إلى " + target;
            }

            if (_attachCustomerId.HasValue)
                text += " — الزبون: " + _attachCustomerName;

            return text + " — تُطبَّق عند «حفظ التعديل»";
        }

        /// <summary>
        /// Empty when nothing is pending, so an untouched payment matches the baseline. string.Join
        /// writes a missing part as an empty string.
        /// </summary>
        private string PaymentSignature()
        {
            if (_pendingPayment == null && !_attachCustomerId.HasValue) return string.Empty;
            return string.Join(":",
                "P",
                _pendingPayment?.Method,
                _pendingPayment?.Cash.ToString(CultureInfo.InvariantCulture),
                _pendingPayment?.Service.ToString(CultureInfo.InvariantCulture),
                _pendingPayment?.ServiceId,
                _attachCustomerId);
        }
    }
}
