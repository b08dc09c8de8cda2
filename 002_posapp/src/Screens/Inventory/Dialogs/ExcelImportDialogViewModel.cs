/*
 * Runs the bulk product import dialog in two stages. First, a picked file is read and checked off
 * the UI thread against facts from the product service, and the resulting ImportPlan splits the
 * rows into ready and rejected. Second, the ready line numbers are sent back for saving. All shown
 * text, chips and command availability are computed from _plan, _read and IsDone, so any code that
 * changes those must end with RaisePlan to refresh the bindings. IsBusy blocks every command while
 * a file is read, saved or imported. File dialogs and the service provider can be swapped through
 * the internal constructor.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Base;
using pos_app.Shared.Events;
using pos_app.Shared.Helpers;
using pos_app.Shared.Helpers.ProductImport;
using pos_app.Shared.Services;

namespace pos_app.Screens.Inventory.Dialogs
{
    // إضافة منتجات بالجملة من ملف Excel: تنزيل النموذج، ثم رفع الملف وفحص كل سطر،
    // ثم إضافة السليمة وحفظ المرفوضة في ملفٍ لتصحيحها.
    public class ExcelImportDialogViewModel : BaseViewModel
    {
        private readonly Action _close;
        private readonly Func<string> _pickUpload;
        private readonly Func<string, string> _pickSave;
        /// <summary>
        /// Called on each service use rather than stored, so every scope comes from whatever
        /// provider the factory returns at that moment.
        /// </summary>
        private readonly Func<IServiceProvider> _services;

        /// <summary>
        /// The raw read behind _plan: the import call sends it again, and FileLine takes its sheet
        /// name.
        /// </summary>
        private ImportFileRead? _read;

        // نتيجة فحص الملف — الجاهز مُفرد من المرفوض
        private ImportPlan? _plan;

        // مرآة الإعداد، تُلتقط مرةً واحدة عند فتح النافذة.
        private readonly bool _packagingEnabled;

        private bool _isBusy;
        private bool _isDone;
        private string _busyText = string.Empty;

        private string _messageText = string.Empty;
        private ImportMessageKind _messageKind;

        private bool _showRejectedList;
        private IReadOnlyList<ImportPreviewRow> _preview = Array.Empty<ImportPreviewRow>();

        /// <summary>
        /// Uses the real file dialogs and App.ServiceProvider; the internal overload accepts a
        /// replacement for each.
        /// </summary>
        public ExcelImportDialogViewModel(Action close)
            : this(close, null, null, null) { }

        internal ExcelImportDialogViewModel(
            Action close,
            Func<string>? pickUpload,
            Func<string, string>? pickSave,
            Func<IServiceProvider>? services)
        {
            _close = close;
            _pickUpload = pickUpload ?? ExcelImportFilePickers.PickUpload;
            _pickSave = pickSave ?? ExcelImportFilePickers.PickSave;
            _services = services ?? (() => App.ServiceProvider);

            // If settings cannot be loaded, packaging counts as on, which keeps PackagingOffNote
            // empty.
            try { _packagingEnabled = SettingsService.Load().Inventory.EnablePackaging; }
            catch { _packagingEnabled = true; }

            // Built once here; the legend shows only until the first result arrives, through
            // ShowLegend.
            Columns = ProductImportColumns.All
                .Select(c => new ImportColumnLegend(c.Header, c.Required, c.Hint))
                .ToList();

            // Close is ignored rather than disabled while busy, so the dialog does not close
            // through this command while a read, save or import is running.
            CloseCommand = new RelayCommand(_ => { if (!IsBusy) _close(); });
            // Each CanExecute below reads IsBusy or plan state; they are re-checked because both
            // the IsBusy setter and RaisePlan call InvalidateRequerySuggested.
            DownloadTemplateCommand = new RelayCommand(async _ => await DownloadTemplateAsync(), _ => !IsBusy);
            UploadCommand = new RelayCommand(async _ => await UploadAsync(), _ => !IsBusy);
            AddCommand = new RelayCommand(async _ => await AddAsync(), _ => !IsBusy && CanAdd);
            SaveRejectedCommand = new RelayCommand(async _ => await SaveRejectedAsync(), _ => !IsBusy && HasRejected);
            OpenSavedCommand = new RelayCommand(_ => OpenSaved(), _ => SavedPath != null);
            ShowRejectedCommand = new RelayCommand(_ => ShowRejectedList = true);
            ShowReadyCommand = new RelayCommand(_ => ShowRejectedList = false);
        }

        // ──────────────────────────── الأوامر ────────────────────────────

        public string Title => "إضافة منتجات من ملف Excel";

        public IReadOnlyList<ImportColumnLegend> Columns { get; }

        public ICommand CloseCommand { get; }

        public ICommand DownloadTemplateCommand { get; }

        public ICommand UploadCommand { get; }

        public ICommand AddCommand { get; }

        public ICommand SaveRejectedCommand { get; }

        public ICommand OpenSavedCommand { get; }

        public ICommand ShowRejectedCommand { get; }

        public ICommand ShowReadyCommand { get; }

        // ─────────────────────────────── الحالة ───────────────────────────────

        public bool IsBusy
        {
            get => _isBusy;
            private set
            {
                // Fires only on a real change, so commands re-evaluate CanExecute when work starts
                // and again when it ends.
                if (SetProperty(ref _isBusy, value))
                    CommandManager.InvalidateRequerySuggested();
            }
        }

        public string BusyText
        {
            get => _busyText;
            private set => SetProperty(ref _busyText, value);
        }

        // صارت الإضافة واقعةً: تُغلق الأزرار التي تدعو إليها وتنتقل الشاشة من المعاينة إلى النتيجة
        public bool IsDone
        {
            get => _isDone;
            private set
            {
                // Chips, tab labels and CanAdd all read IsDone, so flipping it refreshes the whole
                // set of plan-derived properties.
                if (SetProperty(ref _isDone, value)) RaisePlan();
            }
        }

        public bool HasResult => _plan is not null;

        public bool ShowLegend => !HasResult;

        public bool HasFileError => _plan?.FileError is not null;

        /// <summary>
        /// True only for a checked file with no file-level error; a failed read shows its message
        /// without the lists.
        /// </summary>
        public bool HasLists => HasResult && !HasFileError;

        /// <summary>
        /// Also false once the import has succeeded, so the same ready rows cannot be added twice
        /// from one check.
        /// </summary>
        public bool CanAdd => (_plan?.CanAdd ?? false) && !IsDone;

        public bool HasRejected => (_plan?.Rejected.Count ?? 0) > 0;

        // بعد أول رفعٍ تُصبح الواقعة فيه «رفعُ ملفٍ آخر»
        public string UploadButtonText => HasResult ? "رفع ملف آخر" : "رفع Excel";

        public string FileLine
        {
            get
            {
                if (_plan is null) return string.Empty;
                // With no file error, the line shows the name, the sheet from _read and the row
                // count worded by ProductImportRules.Many; with an error it shows only the name.
                return HasFileError
                    ? $"الملف: {_plan.FileName}"
                    : $"الملف: {_plan.FileName} · الورقة «{_read?.SheetName}» · {ProductImportRules.Many(_plan.RowCount, "سطرٌ واحد", "سطران", "أسطر", "سطراً")}";
            }
        }

        // ────────────────────── حالة الملف (الشارات) ──────────────────────

        public int ReadyCount => _plan?.Ready.Count ?? 0;

        public int RejectedCount => _plan?.Rejected.Count ?? 0;

        // بعد الإضافة تتغيّر اللغة: لم يعد أحدٌ ينتظر شيئاً، بل صار للفعل نتيجة
        public string ReadyChip => IsDone ? $"✔ أُضيف {ReadyCount:N0}" : $"✔ {ReadyCount:N0} جاهز للإضافة";

        public string RejectedChip => IsDone ? $"✖ {RejectedCount:N0} مرفوض لم يُضف" : $"✖ {RejectedCount:N0} مرفوض لن يُضاف";

        /// <summary>
        /// The null-forgiving _plan! is reached only when WithoutBarcode is above zero, which needs
        /// a plan.
        /// </summary>
        public string AutoBarcodeChip => (_plan?.WithoutBarcode ?? 0) > 0 ? $"{_plan!.WithoutBarcode:N0} بباركود تلقائي" : string.Empty;

        public string PackagingChip => (_plan?.WithPackaging ?? 0) > 0 ? $"{_plan!.WithPackaging:N0} لها كرتونة" : string.Empty;

        // «ستُنشأ» قبل الإضافة، ولا تظهر بعدها
        public string NewCategoriesChip => !IsDone && (_plan?.NewCategories.Count ?? 0) > 0
            ? "تصنيفات جديدة ستُنشأ: " + ShortList(_plan!.NewCategories)
            : string.Empty;

        // معلومةٌ لا تحذير: الإضافة تنجح، والكرتونة تُحفظ مع الصنف، ولا تظهر إلا حين تُشغَّل
        public string PackagingOffNote =>
            !_packagingEnabled && (_plan?.WithPackaging ?? 0) > 0
            ? "التعبئة مطفأة في إعدادات المخزون: " + (IsDone ? "حُفظت" : "ستُحفظ") + " الكرتونة مع الصنف، ولا تظهر في الشاشات حتى تفعّلها."
            : string.Empty;

        // الزرّ يعدّ المنتجات لا الأسطر، والمرفوضة منها تخرج
        public string AddButtonText
        {
            get
            {
                if (_plan is null) return "أضف";
                // A clean plan gets the plain count wording. Otherwise only ready rows are
                // counted: 8 ready out of 10 gives «أضف السليمة فقط (8)».
                return _plan.AllClean
                    ? "أضف " + ProductImportRules.Many(ReadyCount, "المنتج", "المنتجين", "منتجات", "منتجاً")
                    : $"أضف السليمة فقط ({ReadyCount:N0})";
            }
        }

        public string MessageText
        {
            get => _messageText;
            private set => SetProperty(ref _messageText, value);
        }

        public ImportMessageKind MessageKind
        {
            get => _messageKind;
            private set => SetProperty(ref _messageKind, value);
        }

        // الجدول الواحد يتبدّل قائمتيه: المرفوضة أولاً لأنها مشكلةٌ تُعالَج، والجاهزة للمراجعة قبل الإضافة
        public bool ShowRejectedList
        {
            get => _showRejectedList;
            set
            {
                // ShowReadyList is derived, so its notification is raised here; both radio buttons
                // bind two-way through this one field.
                if (SetProperty(ref _showRejectedList, value))
                    OnPropertyChanged(nameof(ShowReadyList));
            }
        }

        public bool ShowReadyList
        {
            get => !ShowRejectedList;
            // Turning the ready tab on turns the rejected tab off, which keeps the two exactly
            // complementary.
            set => ShowRejectedList = !value;
        }

        public string RejectedTabText => $"المرفوضة ({RejectedCount:N0})";

        public string ReadyTabText => IsDone ? $"أُضيفت ({ReadyCount:N0})" : $"ستُضاف ({ReadyCount:N0})";

        public IReadOnlyList<ImportRejectedRow> Rejected =>
            _plan?.Rejected ?? Array.Empty<ImportRejectedRow>();

        public IReadOnlyList<ImportPreviewRow> Preview
        {
            get => _preview;
            private set => SetProperty(ref _preview, value);
        }

        // ─────────────────── فحص الملف (المرحلة الأولى) ───────────────────

        private async Task UploadAsync()
        {
            if (IsBusy) return;
            var path = _pickUpload();
            // A null or blank path means the picker was cancelled, so nothing is checked.
            if (string.IsNullOrWhiteSpace(path)) return;
            await CheckFileAsync(path);
        }

        internal async Task CheckFileAsync(string path)
        {
            var fileName = Path.GetFileName(path);

            IsBusy = true;
            BusyText = "جارٍ قراءة الملف وفحص كل سطر…";

            try
            {
                // Parsing runs on the thread pool so the dialog stays responsive during large
                // sheets.
                var read = await Task.Run(() => ProductExcelFile.Read(path));

                // الخادم يعطي ما نطابق عليه؛ كل القرارات تبقى في ProductImportPlan
                var facts = read.FileError is null
                    ? await WithProducts(s => s.GetImportFactsAsync())
                    : new ImportFacts();

                // A new check always reopens adding, even after an earlier file was imported.
                IsDone = false;
                ApplyPlan(read, ImportPlan.Build(fileName, read, facts));
            }
            catch (Exception ex)
            {
                IsDone = false;
                // Any failure, in reading the file or in fetching facts, becomes a file-error
                // plan, so the dialog follows the same display path as an unreadable file.
                var failed = new ImportFileRead { FileError = "تعذّر فحص الملف على المخزون: " + FriendlyError.Clean(ex.Message) };
                ApplyPlan(failed, ImportPlan.Build(fileName, failed, new ImportFacts()));
            }
            finally
            {
                // Cleared in every outcome, which re-enables the commands.
                IsBusy = false;
            }
        }

        // نتيجةٌ جديدة تُبطل ما قبلها، ومعها رابط الملف المحفوظ سابقاً
        private void ApplyPlan(ImportFileRead read, ImportPlan plan)
        {
            // Both are set before anything below reads them; the final info message embeds
            // AddButtonText, which reads _plan.
            _read = read;
            _plan = plan;

            // A previously saved file belongs to the old plan, so its Open link is removed.
            SavedPath = null;
            SavedText = string.Empty;
            Preview = BuildPreview(plan);

            // المرفوض هو ما يحتاج عملاً فيتصدّر القائمة
            ShowRejectedList = plan.Rejected.Count > 0;

            // The message is chosen in order: file error, then no ready rows as an error, then
            // some rejected rows as a warning, then a clean file as info. For example, 10 rows
            // with 3 rejected gives the warning worded for 3 rows.
            if (plan.FileError is not null)
                Say(ImportMessageKind.Error, plan.FileError);
            else if (plan.Ready.Count == 0)
                Say(ImportMessageKind.Error, "كل السطور فيها مشكلات — لم يُضف شيء. احفظ المرفوضة في ملفٍ وصحّحها ثم ارفعه.");
            else if (plan.Rejected.Count > 0)
                Say(ImportMessageKind.Warning,
                    "في الملف " + ProductImportRules.Many(plan.Rejected.Count, "سطرٌ فيه مشكلة", "سطران فيهما مشكلة", "أسطر فيها مشكلة", "سطراً فيه مشكلة") +
                    ": لا يُضاف ما فيه مشكلة، وسببه مكتوبٌ بجانبه. احفظ المرفوضة في ملفٍ وصحّحها ثم ارفعه وحده، أو أضف السليمة الآن.");
            else
                Say(ImportMessageKind.Info, "الملف سليم — لم يُضف شيء بعد. اضغط «" + AddButtonText + "» لإضافتها إلى المخزون.");

            // Notifies every computed property at once, since all of them now read the new plan.
            RaisePlan();
        }

        private IReadOnlyList<ImportPreviewRow> BuildPreview(ImportPlan plan)
        {
            // Keys are made with the same NameKey that is applied to each row's category below, so
            // the new-category mark matches whatever NameKey does to names.
            var fresh = new HashSet<string>(plan.NewCategories.Select(ProductImportRules.NameKey), StringComparer.Ordinal);
            // Only ready rows are previewed. Packaging of 1 or less shows a dash (12 shows «12», 1
            // shows «—»), and a category the plan will create gets the «(جديد)» suffix.
            return plan.Ready
                .Select(r =>
                {
                    var barcode = r.Barcode.Length > 0 ? r.Barcode : "تلقائي";
                    return new ImportPreviewRow(
                        r.Line,
                        barcode,
                        r.Barcode.Length == 0,
                        r.Name,
                        Money(r.PurchasePrice),
                        Money(r.SalePrice),
                        r.Packaging > 1 ? r.Packaging.ToString(CultureInfo.InvariantCulture) : "—",
                        QuantityDisplay.Text(r.Quantity),
                        r.Category.Length == 0 ? "—"
                            : fresh.Contains(ProductImportRules.NameKey(r.Category)) ? r.Category + " (جديد)" : r.Category);
                })
                .ToList();
        }

        // ─────────────────────── إضافة الجاهز ───────────────────────

        private async Task AddAsync()
        {
            // The guards repeat the command conditions, so a direct call with no plan or after a
            // successful import does nothing.
            if (IsBusy || _plan is null || _read is null || !CanAdd) return;
            // Captured so that the service call, the success text and any replacement plan all use
            // the same read and plan pair.
            var read = _read;
            var plan = _plan;

            IsBusy = true;
            BusyText = "جارٍ إضافة " + ProductImportRules.Many(plan.Ready.Count, "المنتج", "المنتجين", "منتجات", "منتجاً") + " إلى المخزون…";

            try
            {
                // تُرسل أرقام الأسطر الجاهزة، والحفظ يعيد فحصها على حالة المخزون الحالية
                var lines = plan.ReadyLines;
                // The service receives the whole read, the file name and the ready line numbers,
                // not the preview rows.
                var result = await WithProducts(s => s.ImportProductsAsync(read, plan.FileName, lines));

                if (result.Success)
                {
                    // Switches chips and tab labels to the past tense and disables Add.
                    IsDone = true;
                    Say(ImportMessageKind.Success, SuccessText(result, plan));
                    // Raised only after a successful import, so listeners hear once per import.
                    InventoryEvents.RaiseProductsChanged();
                }
                else if (result.ChangedPlan is not null)
                {
                    // انقلبت نتيجة الفحص بين الفحص والحفظ: نعرض الخطة الحقيقية لا خطةً قديمةً
                    ApplyPlan(read, result.ChangedPlan);
                    // Comes after ApplyPlan so the service's message replaces the one ApplyPlan
                    // chose for the new plan.
                    Say(ImportMessageKind.Warning, result.Message);
                }
                else
                {
                    // The plan stays as it was, so Add remains available for another attempt.
                    Say(ImportMessageKind.Error, result.Message);
                }
            }
            catch (Exception ex)
            {
                Say(ImportMessageKind.Error, "لم يُضف شيء: " + FriendlyError.Clean(ex.Message));
            }
            finally
            {
                IsBusy = false;
                // Runs in every branch, so CanAdd and the labels reflect the final IsDone and plan
                // even after an exception.
                RaisePlan();
            }
        }

        /// <summary>
        /// Joins the service message and optional counts with «·», taking the counts from the
        /// result. For example, 3 generated barcodes, no packaging and two new categories give
        /// three parts. The rejected note uses the plan, since rejected rows were never sent.
        /// </summary>
        private static string SuccessText(ProductImportResult result, ImportPlan plan)
        {
            var parts = new List<string> { result.Message };
            if (result.GeneratedBarcodes > 0) parts.Add($"{result.GeneratedBarcodes:N0} بباركودٍ تلقائي");
            if (result.WithPackaging > 0) parts.Add($"{result.WithPackaging:N0} لها كرتونة");
            if (result.CreatedCategories.Count > 0) parts.Add("تصنيفات جديدة: " + ShortList(result.CreatedCategories));

            var text = string.Join(" · ", parts);
            if (plan.Rejected.Count > 0)
                text += $"\nولم يُضف {plan.Rejected.Count:N0} مرفوض — احفظه في ملفٍ وصحّحه ثم ارفعه وحده.";
            return text;
        }

        // نطاقٌ جديد لكل نداء، خارج خيط الواجهة
        private async Task<T> WithProducts<T>(Func<IProductService, Task<T>> call)
        {
            // The provider is fetched on the calling thread; only scope creation and the service
            // call run on the thread pool.
            var services = _services();
            return await Task.Run(async () =>
            {
                // The scope, and the IProductService resolved from it, is disposed after the
                // awaited call finishes, so each call gets a fresh scoped service.
                using var scope = services.CreateScope();
                return await call(scope.ServiceProvider.GetRequiredService<IProductService>());
            });
        }

        private void Say(ImportMessageKind kind, string text)
        {
            MessageKind = kind;
            MessageText = text;
        }

        private void RaisePlan()
        {
            // Every property that reads _plan, _read or IsDone must be listed here, or its binding
            // keeps the old value; Preview and SavedPath raise their own changes.
            foreach (var p in new[]
            {
                nameof(HasResult), nameof(ShowLegend), nameof(HasFileError), nameof(HasLists),
                nameof(CanAdd), nameof(HasRejected), nameof(UploadButtonText), nameof(FileLine),
                nameof(ReadyCount), nameof(RejectedCount), nameof(ReadyChip), nameof(RejectedChip),
                nameof(AutoBarcodeChip), nameof(PackagingChip), nameof(NewCategoriesChip),
                nameof(PackagingOffNote), nameof(AddButtonText), nameof(RejectedTabText),
                nameof(ReadyTabText), nameof(Rejected)
            })
                OnPropertyChanged(p);
            CommandManager.InvalidateRequerySuggested();
        }

        /// <summary>
        /// Invariant culture, up to three decimals and no trailing zeros: 12.5000 gives 12.5, 3
        /// gives 3, and 1.23456 gives 1.235.
        /// </summary>
        private static string Money(decimal value)
            => value.ToString("0.###", CultureInfo.InvariantCulture);

        /// <summary>
        /// Shows at most five names; seven names give the first five followed by «و2 غيرها».
        /// </summary>
        private static string ShortList(IReadOnlyList<string> names)
            => names.Count <= 5
                ? string.Join("، ", names)
                : string.Join("، ", names.Take(5)) + $" و{names.Count - 5:N0} غيرها";

        // ─────────── النموذج والمرفوضة ───────────

        private string? _savedPath;
        private string _savedText = string.Empty;

        // نتيجة الحفظ: نُظهر «فتح الملف» بدل مطالبة المستخدم بتذكّر المكان
        public string? SavedPath
        {
            get => _savedPath;
            // HasSavedFile follows SavedPath, so it is notified here as well.
            private set { if (SetProperty(ref _savedPath, value)) OnPropertyChanged(nameof(HasSavedFile)); }
        }

        public bool HasSavedFile => SavedPath is not null;

        public string SavedText
        {
            get => _savedText;
            private set => SetProperty(ref _savedText, value);
        }

        private async Task DownloadTemplateAsync()
        {
            if (IsBusy) return;
            // The suggested name is only a default; a cancelled dialog returns null and nothing is
            // written.
            var path = _pickSave("نموذج المنتجات.xlsx");
            if (string.IsNullOrWhiteSpace(path)) return;

            // The builder is passed unevaluated, so category names are fetched inside
            // WriteFileAsync while IsBusy is set.
            await WriteFileAsync(path,
                async () => ProductExcelFile.TemplateBytes(await CategoryNamesAsync()),
                "حُفظ النموذج: " + Path.GetFileName(path) + " — افتحه واكتب منتجاتك تحت العناوين، ثم احفظه وارفعه.");
        }

        private async Task SaveRejectedAsync()
        {
            if (IsBusy || _plan is null || _plan.Rejected.Count == 0) return;
            // Captured before the save dialog opens, so the file holds the rejected rows of the
            // plan shown at the click.
            var rejected = _plan.Rejected;

            var path = _pickSave("المنتجات المرفوضة.xlsx");
            if (string.IsNullOrWhiteSpace(path)) return;

            await WriteFileAsync(path,
                async () => ProductExcelFile.RejectedBytes(await CategoryNamesAsync(), rejected),
                $"حُفظت المرفوضة ({rejected.Count:N0}) في: {Path.GetFileName(path)} — صحّح كل سطرٍ بحسب «سبب الرفض» ثم ارفع الملف.");
        }

        // false إن تعذّر الحفظ (تُعرض الرسالة)
        internal async Task<bool> WriteFileAsync(string path, Func<Task<byte[]>> build, string doneText)
        {
            // Sets IsBusy itself, which disables the other commands while the bytes are built and
            // written.
            IsBusy = true;
            BusyText = "جارٍ تجهيز الملف…";
            try
            {
                // Task.Run with an async delegate awaits the builder, including its category
                // fetch, off the UI thread.
                var bytes = await Task.Run(build);
                await Task.Run(() => ProductExcelFile.Save(path, bytes));
                SavedPath = path;
                SavedText = doneText;
                return true;
            }
            catch (IOException)
            {
                // IOException is reported as the file being open elsewhere; every failure clears
                // SavedPath so no Open link points at a file that was not written.
                SavedPath = null;
                SavedText = "تعذّر الحفظ: الملف مفتوحٌ في Excel — أغلقه أو اختر اسماً آخر.";
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                SavedPath = null;
                SavedText = "تعذّر الحفظ في هذا المكان — اختر «المستندات» أو «سطح المكتب».";
                return false;
            }
            catch (Exception ex)
            {
                SavedPath = null;
                SavedText = "تعذّر الحفظ: " + FriendlyError.Clean(ex.Message);
                return false;
            }
            finally
            {
                IsBusy = false;
            }
        }

        // قائمة التصنيفات الحالية تُعبَّأ في النموذج
        private async Task<IReadOnlyList<string>> CategoryNamesAsync()
        {
            // Any failure yields an empty list, so the file builders get no names instead of an
            // exception.
            try
            {
                var services = _services();
                return await Task.Run(async () =>
                {
                    // A separate scope for this lookup, disposed once the names are copied into a
                    // list.
                    using var scope = services.CreateScope();
                    var categories = await scope.ServiceProvider.GetRequiredService<ICategoryService>().GetAllCategoriesAsync();
                    return categories.Select(c => c.Name).ToList();
                });
            }
            catch
            {
                return Array.Empty<string>();
            }
        }

        private void OpenSaved()
        {
            // A file that has been moved or deleted makes the command do nothing.
            if (SavedPath is null || !File.Exists(SavedPath)) return;
            try
            {
                // Shell execute opens the file with the program associated with its extension.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(SavedPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // The failure goes to the save status line, not the main message.
                SavedText = "تعذّر فتح الملف: " + FriendlyError.Clean(ex.Message);
            }
        }
    }

    // اختيار الملف مفصولٌ عن النموذج ليُستبدل في الاختبارات
    internal static class ExcelImportFilePickers
    {
        /// <summary>
        /// Static, so the last folder is shared by both pickers and by every dialog instance for
        /// the life of the process.
        /// </summary>
        private static string? _lastFolder;

        public static string? PickUpload()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "اختر ملف Excel الذي ملأته",
                Filter = "ملفات Excel|*.xlsx;*.xlsm;*.xls;*.csv|كل الملفات|*.*",
                CheckFileExists = true,
                InitialDirectory = Folder()
            };
            // Returns null on cancel, which callers treat like a blank path.
            if (dialog.ShowDialog() != true) return null;
            _lastFolder = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        /// <summary>
        /// The dialog handles overwrite prompting, and .xlsx is appended when the user leaves it
        /// off.
        /// </summary>
        public static string? PickSave(string defaultName)
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "أين يُحفظ الملف؟",
                Filter = "ملف Excel|*.xlsx",
                FileName = defaultName,
                DefaultExt = ".xlsx",
                AddExtension = true,
                OverwritePrompt = true,
                InitialDirectory = Folder()
            };
            if (dialog.ShowDialog() != true) return null;
            _lastFolder = Path.GetDirectoryName(dialog.FileName);
            return dialog.FileName;
        }

        private static string Folder()
        {
            // Read once so the existence check and the returned value agree; a folder that no
            // longer exists falls back to Documents.
            var last = _lastFolder;
            return last is not null && Directory.Exists(last)
                ? last
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        }
    }
}
