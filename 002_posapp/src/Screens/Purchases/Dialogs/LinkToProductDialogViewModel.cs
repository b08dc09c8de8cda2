/*
 * Backs a dialog that links an invoice line to an existing product, to a new barcode, or to a new
 * product name. Typing into SearchText starts a debounced name search. Enter (SubmitAsync) first
 * resolves the text as a barcode, then treats digit-only or scanned text as a new barcode, and
 * otherwise falls back to the name results. Every service call waits on the semaphore the caller
 * supplies, and a generation counter throws away results that arrive after newer input or after
 * the dialog has finished. Every exit goes through Finish, which runs once, stores Result and
 * raises Completed; a rejected choice instead shows Message and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using pos_app.Models;
using pos_app.Shared.Base;
using pos_app.Shared.Behaviors;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases.Dialogs
{
    /// <summary>نتيجة حوار ربط السطر بالمنتج.</summary>
    public sealed record LinkPick(LinkPickKind Kind, Product? Product, string Text, bool ByBarcode);

    public sealed class LinkToProductDialogViewModel : BaseViewModel
    {
        /// <summary>مهلة هدوء الكتابة قبل بحثٍ الاسمَ — تيارٌ الطابعة مستثنى من الانتظار، إذ يصل كاملاً وسريعاً.</summary>
        public const int DebounceMs = 140;

        private readonly IProductService _products;
        /// <summary>
        /// Because the caller supplies this semaphore, barcode lookups and name searches here take
        /// turns with any other code that waits on the same instance. It is always released in a
        /// finally block.
        /// </summary>
        private readonly SemaphoreSlim _gate;
        // ترفض أو يقبل — كل منهما يُعيد رسالت المنع، أو none إن صلح:
        private readonly Func<Product, string?> _rejectProduct;
        private readonly Func<string, string?> _rejectNewBarcode;

        /// <summary>
        /// Holds only the latest debounce delay; each new edit cancels the previous one.
        /// </summary>
        private CancellationTokenSource? _typingCts;
        /// <summary>
        /// Every new search, every Enter and Finish bump this. An async search compares its
        /// captured value after each await and drops its results if the value changed. Example:
        /// "ab" captures 1, typing "abc" makes it 2, so a late answer for "ab" is ignored.
        /// </summary>
        private int _generation;
        /// <summary>
        /// Blocks a second Enter while SubmitAsync is still waiting on the barcode lookup.
        /// </summary>
        private bool _busy;
        private bool _done;
        /// <summary>
        /// The query that produced the current Results, or null after clearing. SubmitAsync runs
        /// the search again when the field text differs from it.
        /// </summary>
        private string? _resultsQuery;

        /// <summary>قائمة المنتجات الظالعة عن الاسم الواصل. الساكنة منها فقط؛ النتائج غير المطابقة لا تعرضها.</summary>
        public ObservableCollection<Product> Results { get; } = new();

        /// <summary>اسم الصنف على السطر (إن أدركه المحلّل) — إطارٌ مطبوع لا تعديل. زر <b>إنشاء الملاحظة</b>
        /// يأخذه أول النص في حقل الاسم.</summary>
        public string LineCaption { get; init; } = string.Empty;

        /// <summary>اسم الصنف على فاتورة المورد — يهدي إلى مطابقة الاسم ولا تكتبه على المنتج إلا بطلب.</summary>
        public string SupplierItemName { get; init; } = string.Empty;

        /// <summary>هل ثبّته المحلّل من الفاتورة؟ — تنسبه المواصفة إلى المنتجات فقط، والتخزين عند الإنشاء يتبع هذا.</summary>
        public bool HasSupplierItemName => !string.IsNullOrWhiteSpace(SupplierItemName);

        /// <summary>تفاصيل السطر (الكمية ونوع الوحدة والسعر) — للإحالة إلى الفاتورة لا لكتابتها هنا:
        /// هي حقول السطر نفسه. سطرها <c>LineMetaInline</c> في الحوار — تاج مستقل، لا سطر سيلان.</summary>
        public string LineDetails { get; init; } = string.Empty;

        private string _searchText = string.Empty;
        /// <summary>نصّ الحقل — المسح والكتابة واحدٌ: <see cref="SmartBarcodeInputBehavior"/> تُطلق <c>SetCurrentValue</c>.</summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                // When SetProperty reports no change, nothing is rescheduled. Any real edit drops
                // the old selection, the no-match hint and the rejection message before the new
                // search is scheduled.
                if (!SetProperty(ref _searchText, value ?? string.Empty)) return;
                SelectedResult = null;
                NoNameMatch = false;
                Message = string.Empty;
                ScheduleNameSearch(_searchText);
            }
        }

        private Product? _selectedResult;
        /// <summary>المنتج المحدّد مباشرة (ظاهراً أو بـDown / Up+Down) — يربطُه زر <b>ربط بالمختار</b> بلا مسح إضافي.</summary>
        public Product? SelectedResult { get => _selectedResult; set => SetProperty(ref _selectedResult, value); }

        private bool _hasResults;
        /// <summary>هل الاسم وجد منتجات مطابقة — يُخفي زر <b>الاختيار من القائمة</b> إن لم توجد (ولا فائدة منه).</summary>
        public bool HasResults { get => _hasResults; private set { if (SetProperty(ref _hasResults, value)) OnPropertyChanged(nameof(ShowIdleHint)); } }

        private bool _noNameMatch;
        /// <summary>بحث اسمٍ لم يجد شيئاً — تبصرة تحت الحقل مع الوجه المجازف المعلَن لإنشاء المنتج باسمٍ مكرّر.</summary>
        public bool NoNameMatch { get => _noNameMatch; private set { if (SetProperty(ref _noNameMatch, value)) OnPropertyChanged(nameof(ShowIdleHint)); } }

        private string _message = string.Empty;
        /// <summary>سببٌ يُمنع به الإجراء (باركود محجوز/مستعار لسلعة تباشر حركة، سلعةٌ غير مسموحة) — رسالة لا صمت.</summary>
        public string Message { get => _message; private set { if (SetProperty(ref _message, value ?? string.Empty)) { OnPropertyChanged(nameof(HasMessage)); OnPropertyChanged(nameof(ShowIdleHint)); } } }

        public bool HasMessage => _message.Length > 0;

        /// <summary>تبصرة السكون — ليست حالةً بل نهايتها: حقلٌ فارغ ولا نتيجة ولا تنبيه. متبصرةٌ على رقمٍ حجمه خمسة أحرف
        /// لا تعرف أهو باركودٌ فيُنشأ أو بحث اسم، وتصل نهايتها مع أول ثوانٍ المضيع.</summary>
        public bool ShowIdleHint => !_hasResults && !_noNameMatch && _message.Length == 0;

        public event Action<LinkPick>? Completed;

        /// <summary>طلبٌ لتحديد كل النصّ في الحقل — الزيارة استرجاع لا كتابة: تبدأ محدّدة فيكتب بالماسح فوقها
        /// (<c>DialogSelfTest.T_BatchLink_Visit_ErasesTypedName</c>). المنفّذ بعدد حقول الإدخال والتنبيه؛ عند انتفائهما سكون.</summary>
        public event Action? SelectAllRequested;

        /// <summary>النتيجة بعد الرضا — فارغٌ عند الإغلاق بلا نتيجة. تُقرأ بعد <see cref="Completed"/>.</summary>
        public LinkPick? Result { get; private set; }

        /// <summary>هل اكتفى الحوار ونطق بنتيجته؟ تحميه بوابة الرسالتين إذ تتناوبهما المدرجتان حدثَ الدور.</summary>
        public bool IsDone => _done;

        public ICommand SubmitCommand { get; }

        /// <summary>ربط بالمختار — زرٌّ يربط بصف <see cref="Results"/> الذي يُمسَك به (<c>CommandParameter</c>).
        /// لا يُشترط تحديدٌ سلفي: يكفي أن الصف ظاهر، فالخانة تُحدَّد قبل قبول الحوار بحدث تحميل السطر.</summary>
        public ICommand PickCommand { get; }

        /// <summary>انقل تحديد النتيجة بمقدار <paramref name="delta"/> من قائمة الظاهر — ملاحة Up+Down في الشريط.</summary>
        public void MoveSelection(int delta)
        {
            if (Results.Count == 0) return;
            // With nothing selected the start index is -1, so Down (+1) selects row 0 and Up (-1)
            // is clamped to row 0 as well. On the last row, Down stays on the last row.
            var at = SelectedResult == null ? -1 : Results.IndexOf(SelectedResult);
            SelectedResult = Results[Math.Clamp(at + delta, 0, Results.Count - 1)];
        }

        public ICommand NewProductCommand { get; }

        public ICommand CancelCommand { get; }

        public LinkToProductDialogViewModel(IProductService products, SemaphoreSlim gate,
                                            Func<Product, string?>? rejectProduct = null,
                                            Func<string, string?>? rejectNewBarcode = null)
        {
            _products = products ?? throw new ArgumentNullException(nameof(products));
            _gate = gate ?? throw new ArgumentNullException(nameof(gate));
            // A missing callback becomes one that always returns null, so nothing is rejected.
            _rejectProduct = rejectProduct ?? (_ => null);
            _rejectNewBarcode = rejectNewBarcode ?? (_ => null);

            SubmitCommand = new RelayCommand(async () => await SubmitAsync());
            PickCommand = new RelayCommand(async p => await PickAsync(p as Product));
            NewProductCommand = new RelayCommand(ChooseNewProduct);
            // Cancel finishes with a null pick, so Result stays null.
            CancelCommand = new RelayCommand(() => Finish(null));
        }

        // ===================== بحث الاسم مع المهلة =====================

        /// <summary>أي شيء يُكتب قبل وصول النتائج للتكثيف إبداعٌ جديد — يُلغِي المهلة الجارية ويبطل الانتظار المعلّق.</summary>
        private async void ScheduleNameSearch(string text)
        {
            // Cancelling the previous delay sends that call to its catch, before it can search.
            _typingCts?.Cancel();
            var generation = ++_generation;
            var q = (text ?? string.Empty).Trim();
            // A trimmed query shorter than two characters clears the results at once, without
            // waiting.
            if (q.Length < 2) { ClearResults(); return; }

            var typing = new CancellationTokenSource();
            _typingCts = typing;
            try { await Task.Delay(DebounceMs, typing.Token); }
            catch (OperationCanceledException) { return; }
            // Skips the search if newer input or Finish bumped the generation during the delay.
            if (generation != _generation || _done) return;

            await SearchNamesNowAsync(q, generation);
        }

        private async Task SearchNamesNowAsync(string q, int generation)
        {
            // قاعدةٌ شاملة، لا على ماسح الباركود فحسب: الماسح يصلك رقماً مجرّداً، فكل النصوص
            // الرقمية — باركودٌ طافحٌ أياً كان — تتخطّى بحث الأسماء؛ تحليل الرقم سؤال الباركود لا الاسم.
            if (SmartBarcodeInputBehavior.WasLastInputFromScanner || q.All(char.IsDigit))
            {
                ClearResults();
                return;
            }

            List<Product> found;
            // The wait sits outside the try, so Release only runs after a wait that succeeded.
            await _gate.WaitAsync();
            try
            {
                found = await _products.SearchProductsAsync(q);
                // The stock fill runs under the same gate as the search. An exception from either
                // gives an empty list, which then shows as no name match.
                await PurchaseBoxStock.FillAsync(_products, found);
            }
            catch (Exception) { found = new List<Product>(); }
            finally { _gate.Release(); }
            // Checked again after the awaits, since input or Finish may have moved on in the
            // meantime.
            if (generation != _generation || _done) return;

            // الساكن فقط — هدف الربط سلعة تحصى؛ العمل والإهمال لا علاقة الملاحظة بهما [المواصفة §9]؛
            // الخدمة ترجع الأحدث إيداعاً أولاً — الأوصل للبائع لا الرتبة الأبجدية.
            Results.Clear();
            // Keeps only active products, at most the first 50 in the order the service returned
            // them.
            foreach (var product in found.Where(p => p.IsActive).Take(50))
                Results.Add(product);

            _resultsQuery = q;
            SelectedResult = null;
            // After a finished search, HasResults and NoNameMatch are always opposite.
            // ClearResults sets both to false so the idle hint can show.
            HasResults = Results.Count > 0;
            NoNameMatch = Results.Count == 0;
        }

        private void ClearResults()
        {
            Results.Clear();
            _resultsQuery = null;
            SelectedResult = null;
            HasResults = false;
            NoNameMatch = false;
        }

        // ===================== الإحالة ومساراتها =====================

        /// <summary>Enter — بارزٌ من القائمة يكفي، وإلا أحال الحقل إلى مساره.</summary>
        public async Task SubmitAsync()
        {
            // _busy stops overlapping submits; _done stops any submit once the dialog has
            // finished.
            if (_busy || _done) return;
            // متجذرٌ على الحقل لا على الاسم: الملاحظة تُشاهد ونحن نكتب فيُنشأ مهما يكن نصّها.
            var text = (_searchText ?? string.Empty).Trim();

            // A highlighted row wins over the field text, but only while the results list is not
            // empty.
            if (SelectedResult != null && HasResults)
            {
                await PickAsync(SelectedResult);
                return;
            }

            // An empty field with no selection does nothing.
            if (text.Length == 0) return;

            // The scanner flag is captured before the awaits, so later decisions use its value as
            // of this Enter.
            var scanned = SmartBarcodeInputBehavior.WasLastInputFromScanner;
            _busy = true;
            try
            {
                // Bumping the generation and cancelling the debounce keep a pending typed search
                // from overwriting results while the lookup runs.
                var generation = ++_generation;
                _typingCts?.Cancel();

                Product? owner = null;
                await _gate.WaitAsync();
                try
                {
                    // Aliases are resolved too. A lookup error is swallowed, which leaves owner
                    // null so the text goes on to the digit and name checks.
                    owner = (await _products.ResolveBarcodeAsync(text))?.Product;
                }
                catch (Exception) { /* تعود رائحةٌ من الإحالة بحث لا يعصى */ }
                finally { _gate.Release(); }
                // Cancel may have finished the dialog during the lookup.
                if (_done) return;

                // An inactive owner is never linked; it falls through to the checks below.
                if (owner != null && owner.IsActive)
                {
                    FinishWithProduct(owner, byBarcode: true);
                    return;
                }

                // الماسح أعطى رقماً وفلت على الثواني — يبعد إلى إنشائه لا إلى بحثٍ أسميٍّ بلا نتيجة [المواصفة §4].
                if (scanned || text.All(char.IsDigit))
                {
                    // Example: an unknown "6221001234567" becomes a NewBarcode pick, unless the
                    // barcode callback rejects it.
                    FinishWithNewBarcode(text);
                    return;
                }

                // اسم: تطابقٌ مألوفٌ يُبصر، وقائمةٌ بلا نتيجة تبقَ فارغةً معلَناً الوجه المجازف.
                if (Results.Count == 0 || _resultsQuery != text)
                    await SearchNamesNowAsync(text, generation);
                // The name search above only runs when there are no results or they came from a
                // different query. A finish during that search ends the submit here.
                if (_done) return;

                // The first Enter on a name only highlights the top row; a second Enter links it
                // through the SelectedResult branch. Example: "rice" then Enter selects
                // Results[0]; Enter again picks it.
                if (Results.Count > 0)
                {
                    SelectedResult = Results[0];
                    return;
                }
                // With no match, shows the hint, plays the error sound and asks the view to select
                // all the text so the next input replaces it.
                NoNameMatch = true;
                SoundManager.PlayError();
                SelectAllRequested?.Invoke();
            }
            finally { _busy = false; }
        }

        public Task PickAsync(Product? product)
        {
            // A null product or a finished dialog makes this a no-op. A picked row still passes
            // the rejection callback and is never marked as by barcode.
            if (product == null || _done) return Task.CompletedTask;
            FinishWithProduct(product, byBarcode: false);
            return Task.CompletedTask;
        }

        /// <summary>
        /// «إنشاء منتج جديد»: نصٌّ فقط يصير اسماً متغيّراً؛ لا سلعةَ ولا باركودَ في الجدول حتى الحفظ.
        /// ونصٌّ يؤلّفه الماسح أو رقمٌ صرفٌ فإنه بحث باركودٍ لا اسم، فيُنشأ بذلك الباركود رأساً [المواصفة §9] — لا منتجٌ بالرقم.
        /// </summary>
        private void ChooseNewProduct()
        {
            if (_done) return;
            var text = (_searchText ?? string.Empty).Trim();
            // Uses the same digit-or-scanner rule as Enter: "6221" becomes a new barcode and
            // "Olive oil" a new name. An empty field gives a NewName pick with empty text.
            if (text.Length > 0 && (text.All(char.IsDigit) || SmartBarcodeInputBehavior.WasLastInputFromScanner))
            {
                FinishWithNewBarcode(text);
                return;
            }
            Finish(new LinkPick(LinkPickKind.NewName, null, text, ByBarcode: false));
        }

        private void FinishWithProduct(Product product, bool byBarcode)
        {
            // في البيع تُستبعَد السلع التي لا تباع [المواصفة §3 جـ] — القرار في طبقة النطاق مصدراً واحداً لا في خزانة العرض.
            var blocked = _rejectProduct(product);
            if (blocked != null) { Reject(blocked); return; }
            // Text is the trimmed field text at the moment of linking, whether the product came
            // from a barcode or from a row.
            Finish(new LinkPick(LinkPickKind.Product, product, (_searchText ?? string.Empty).Trim(), byBarcode));
        }

        private void FinishWithNewBarcode(string code)
        {
            var blocked = _rejectNewBarcode(code);
            if (blocked != null) { Reject(blocked); return; }
            Finish(new LinkPick(LinkPickKind.NewBarcode, null, code, ByBarcode: true));
        }

        private void Reject(string why)
        {
            // النتيجة المرفوضة لا تُحفظ: الحالة التي كانت في الشاشة لا تُمسّها الإحالة، فلا تذهب بنصٍّ عبثيٍّ كان.
            ClearResults();
            Message = why;
            SoundManager.PlayError();
            SelectAllRequested?.Invoke();
        }

        /// <summary>Esc ضغطةٌ في الحوار لا على الشاشة — لا يبلغ البندُ بعده، فيجب ألا يُطلق العملية.</summary>
        private void Finish(LinkPick? pick)
        {
            if (_done) return;
            _done = true;
            // Setting the flag and bumping the generation make any search or lookup still in
            // flight discard its outcome. The empty catch keeps an exception from Cancel from
            // stopping the finish.
            _generation++;
            try { _typingCts?.Cancel(); } catch { /* صمت: المصدر حال الإطلاق */ }
            // Result is set before Completed is raised, so handlers can read either one. On cancel
            // the event carries null.
            Result = pick;
            Completed?.Invoke(pick!);
        }
    }
}
