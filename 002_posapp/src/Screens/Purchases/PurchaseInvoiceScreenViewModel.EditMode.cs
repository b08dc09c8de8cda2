/*
 * Builds the purchase invoice screen's view-model behaviour for row warnings, focused-field price
 * hints, product refresh and edit mode. Duplicate warnings are set by FlagRows and removed by
 * ClearDuplicateAlert, which share _rowAlertMessage so only the message that FlagRows wrote is
 * cleared. LoadForEditAsync fills the rows under _dbLock, records the original payment and a
 * signature baseline, and turns on IsEditMode. EditHasChanges compares later signatures with that
 * baseline. PendingPayment holds a proposed payment method that ChangePaymentMethod sets or
 * clears, and RefreshEditHint keeps the banner texts in step with it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services;

namespace pos_app.Screens.Purchases
{
    /// <summary>
    /// ViewModel لشاشة فاتورة الشراء
    /// </summary>
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        /// <summary>
        /// يعلّم الصفوف المكررة برسالة واضحة، ويحدد أولها وينتقل إليه.
        /// </summary>
        private void FlagRows(IReadOnlyList<PurchaseInvoiceItemViewModel> rows, string message)
        {
            // Clearing first removes any earlier flags and resets _rowAlertMessage, so it must run
            // before the new message is stored below; otherwise the new message would be wiped.
            ClearDuplicateAlert();
            // An empty list leaves everything cleared, so calling this with no rows acts as a
            // plain reset.
            if (rows.Count == 0) return;

            foreach (var row in rows)
                row.IsDuplicateAlert = true;

            _rowAlertMessage = message;
            // The first flagged row becomes the selection, and the view is asked to scroll to it;
            // the event is raised only when someone subscribes.
            this.SelectedItem = rows[0];
            ScrollToItemRequested?.Invoke(this, rows[0]);

            // الرسالة العلوية للعرض فقط — لا تُعاد حساباً.
            ErrorMessage = message;
        }

        /// <summary>
        /// ينزع تحذير التكرار عن كل الصفوف ويمسح رسالته.
        ///
        /// يمسح ErrorMessage فقط إذا كانت لا تزال رسالة التكرار نفسها —
        /// بحيث لا تختفي رسالة خطأ أخرى (مثل فشل إضافة صنف) عن طريق الخطأ.
        /// </summary>
        public void ClearDuplicateAlert()
        {
            // Tracks whether any row was actually flagged, so ErrorMessage is left alone when
            // there was nothing to clear.
            bool cleared = false;
            foreach (var item in Items)
            {
                if (item.IsDuplicateAlert)
                {
                    item.IsDuplicateAlert = false;
                    cleared = true;
                }
            }

            // Also matches the fixed duplicate phrase, so duplicate messages whose text differs
            // from the stored one are cleared too.
            if (cleared && !string.IsNullOrEmpty(ErrorMessage) &&
                (ErrorMessage == _rowAlertMessage || ErrorMessage.Contains("موجود في فاتورة الشراء الحالية")))
            {
                ErrorMessage = string.Empty;
            }

            // Reset whether or not anything was cleared, so a later clear cannot match a stale
            // message.
            _rowAlertMessage = null;
        }

        /// <summary>
        /// يحدث معلومات الحقل المحدد (Focus)
        /// </summary>
        public void UpdateFocusedFieldInfo(string? fieldName)
        {
            // Recorded before the early returns, so the focused field is known even while no row
            // is selected.
            _currentFocusedField = fieldName;

            if (SelectedItem == null)
            {
                IsFocusedFieldVisible = false;
                return;
            }

            // إذا كان المنتج جديد
            if (SelectedItem.IsNewProduct)
            {
                FocusedFieldInfo = "منتج جديد - ليس له بيانات في المخزون بعد";
                IsFocusedFieldVisible = true;
                return;
            }

            var unitsCount = SelectedItem.PackagingUnits;
            var packagingName = SelectedItem.PackagingName;
            // More than one unit per packaging means a larger pack such as a box of 12. Only then
            // does the box sale price hint differ from the piece hint.
            var hasBigPackaging = unitsCount > 1;

            // تحديد الحقل ويعرض المعلومات المناسبة
            switch (fieldName)
            {
                case "SalePrice":
                case "BoxSalePrice":
                    if (PreviousSalePrice.HasValue)
                    {
                        if (fieldName == "BoxSalePrice" && hasBigPackaging)
                        {
                            // Prefers the stored previous box price. When that is null, it derives
                            // one from the previous piece price through the row's
                            // CardBoxSalePrice.
                            FocusedFieldInfo =
                                $"سعر بيع سابق لل{PackQuantity.BoxName(packagingName)} هو {(_previousBoxSale ?? SelectedItem.CardBoxSalePrice(PreviousSalePrice!.Value)):N2} دينار";
                        }
                        else
                        {
                            // Piece prices use N2, while purchase hints below use N3.
                            FocusedFieldInfo = $"سعر بيع سابق للقطعة هو {PreviousSalePrice.Value:N2} دينار";
                        }
                        
                        IsFocusedFieldVisible = true;
                    }
                    else
                    {
                        IsFocusedFieldVisible = false;
                    }
                    break;

                case "UnitPrice":
                    if (PreviousPurchasePrice.HasValue)
                    {
                        // The previous purchase price is per piece, so it is scaled to the
                        // packaging. For example, 0.250 per piece with 12 units shows 3.000 for
                        // the pack.
                        var totalPreviousForUnit = PreviousPurchasePrice.Value * unitsCount;
                        FocusedFieldInfo = $"سعر شراء سابق لل{packagingName} هو {totalPreviousForUnit:N3} دينار";
                        IsFocusedFieldVisible = true;
                    }
                    else
                    {
                        IsFocusedFieldVisible = false;
                    }
                    break;

                case "Quantity":
                case "Total":
                    if (PreviousPurchasePrice.HasValue)
                    {
                        // Quantity and Total show the same purchase-price hint as UnitPrice.
                        var totalPreviousForUnit = PreviousPurchasePrice.Value * unitsCount;
                        FocusedFieldInfo = $"سعر شراء سابق لل{packagingName} هو {totalPreviousForUnit:N3} دينار";
                        IsFocusedFieldVisible = true;
                    }
                    else
                    {
                        IsFocusedFieldVisible = false;
                    }
                    break;

                default:
                    IsFocusedFieldVisible = false;
                    break;
            }
        }

        /// <summary>
        /// يجلب تغليفات المشتريات للصنف خارج جلسة فاتورة الشراء —
        /// عبر نطاق خدمات مستقل إن توفّر مزوّد الخدمات.
        /// </summary>
        private async Task<List<ProductPackaging>> PackagingsForOutsideEditAsync(int productId)
        {
            // The service provider can be null, for example when the view model is built without
            // the application host.
            var provider = App.ServiceProvider;
            // بلا مزوّد خدمات: نستخدم خدمة الشاشة نفسها تحت القفل.
            if (provider == null)
                return await LockedAsync(() => _productService!.GetProductPackagingsAsync(
                    productId, PackagingAudience.Purchases));

            // A separate scope gives a fresh IProductService outside the invoice session, and the
            // scope is disposed after the query completes.
            using var scope = provider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<IProductService>()
                .GetProductPackagingsAsync(productId, PackagingAudience.Purchases);
        }

        /// <summary>
        /// Event handler عند تحديث بيانات المنتج
        /// </summary>
        private void OnProductDataUpdated(object sender, pos_app.Shared.Events.ProductDataUpdatedEventArgs e)
        {
            var updatedProduct = e.UpdatedProduct;

            // استخدام Dispatcher للتأكد من العمل على الـ UI thread
            System.Windows.Application.Current?.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // البحث عن الأصناف التي تستخدم هذا الباركود
                var itemsToUpdate = Items.ToList();
                
                foreach (var item in itemsToUpdate)
                {
                    // التحقق من وجود الباركود في الصنف
                    if (item.Barcode == updatedProduct.Barcode || 
                        (item.ProductId.HasValue && item.ProductId.Value == updatedProduct.Id))
                    {
                        // تحديث البيانات
                        item.ProductName = updatedProduct.Name;
                        // Stock quantity is converted to decimal to fit the row's property type.
                        item.StockQuantity = (decimal)updatedProduct.Quantity;
                        
                        // جلب وتحديث التغليفات
                        if (_productService != null && IsPackagingEnabled)
                        {
                            try
                            {
                                // الوحدة الأساسية تأخذ سعر البيع الحالي، وغير الأساسية
                                // مضاعف سعر البيع بعدد وحداتها.
                                var packagings = await PackagingsForOutsideEditAsync(updatedProduct.Id);
                                foreach (var p in packagings)
                                {
                                    if (p.UnitsCount == 1)
                                    {
                                        // The base unit takes the current piece price. For
                                        // example, with a piece price of 1.50, a box of 12 becomes
                                        // 18.00 when the price is not fixed. Fixed-price products
                                        // keep each packaging's stored price.
                                        p.SalePrice = updatedProduct.SalePrice;
                                    }
                                    else if (!updatedProduct.IsFixedPrice)
                                    {
                                        // على الثابت الأسعار مربوطة لكل صنف لا بالمعامل
                                        p.SalePrice = Math.Round(updatedProduct.SalePrice * p.UnitsCount, 2);
                                    }
                                }

                                // An empty packaging list falls through to the same plain update
                                // used when the service is missing.
                                if (packagings.Count > 0)
                                {
                                    // رفع الافتراضي ليكون أول عنصر في القائمة
                                    var defaultPackaging = packagings.FirstOrDefault(p => p.IsDefaultPurchases);
                                    if (defaultPackaging != null)
                                    {
                                        // The purchase default is moved to the front, while the
                                        // other packagings keep the order the service returned.
                                        packagings.Remove(defaultPackaging);
                                        packagings.Insert(0, defaultPackaging);
                                    }
                                    else
                                    {
                                        // ترتيب من الأكبر/الأصغر فقط لما لا يوجد افتراضي
                                        packagings = _useLargestPackaging
                                            ? packagings.OrderByDescending(p => p.UnitsCount).ToList()
                                            : packagings.OrderBy(p => p.UnitsCount).ToList();
                                    }

                                    // New products get no sale price, so their rows are not given
                                    // a catalogue price.
                                    item.SafeUpdateProductData(
                                        isFixedPrice: updatedProduct.IsFixedPrice,
                                        freshPackagings: packagings,
                                        cardPieceSalePrice: item.IsNewProduct ? null : updatedProduct.SalePrice);
                                }
                                else
                                {
                                    // لا توجد تغليفات، فقط تحديث البيانات الأخرى
                                    item.IsFixedPrice = updatedProduct.IsFixedPrice;

                                    // منفصل الآن: لا يحسب سعر البيع تلقائياً
                                    if (!item.IsSalePriceEdited && !item.IsNewProduct)
                                    {
                                        // Only rows whose sale price the user has not edited are
                                        // overwritten, so manual prices survive a product refresh.
                                        item.SetCardSalePrice(updatedProduct.SalePrice);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The failure is shown to the user, so the row's stale data is not silent.
                                ErrorMessage = "تعذّر تحديث تغليفات الصنف: " + ex.Message;
                            }
                        }
                        else
                        {
                            // لا توجد تغليفات أو لا يوجد خدمة، فقط تحديث البيانات الأخرى
                            item.IsFixedPrice = updatedProduct.IsFixedPrice;
                            // منفصل الآن: لا يحسب سعر البيع تلقائياً
                            if (!item.IsSalePriceEdited && !item.IsNewProduct)
                            {
                                item.SetCardSalePrice(updatedProduct.SalePrice);
                            }
                        }
                    }
                }

                // تحديث SelectedItem إذا كان يستخدم نفس الباركود
                if (SelectedItem != null && 
                    (SelectedItem.Barcode == updatedProduct.Barcode || 
                     (SelectedItem.ProductId.HasValue && SelectedItem.ProductId.Value == updatedProduct.Id)))
                {
                    // تحديث PreviousPurchasePrice و PreviousSalePrice
                    PreviousPurchasePrice = updatedProduct.PurchasePrice;
                    PreviousSalePrice = updatedProduct.SalePrice;
                    // Clearing the stored box price makes the box hint fall back to the value
                    // derived from the new piece price.
                    _previousBoxSale = null;
                    IsSelectedItemNewProduct = false;
                }
            }));
        }

        #region Edit mode

        /// <summary>وضع التعديل: الحفظ يستبدل فاتورة قائمة بدل إنشاء فاتورة جديدة.</summary>
        public bool IsEditMode
        {
            get => _isEditMode;
            private set
            {
                // Dependent properties are raised only when the value actually changes.
                if (SetProperty(ref _isEditMode, value))
                {
                    OnPropertyChanged(nameof(IsNotEditMode));
                    OnPropertyChanged(nameof(SaveButtonText));
                    OnPropertyChanged(nameof(ShowLastPurchaseSupplier));
                }
            }
        }
        public bool IsNotEditMode => !IsEditMode;

        /// <summary>اختبار: تهيئة حالة التعديل مباشرةً.</summary>
        public void SetEditModeForTest(bool on) => IsEditMode = on;

        /// <summary>اختبار: تعيين طريقة دفع معلّقة مباشرةً.</summary>
        internal void SetPendingPaymentForTest(pos_app.Shared.Services.PurchaseEdit.PaymentChange? payment)
            => PendingPayment = payment;

        /// <summary>اختبار: حفظ التعديل على الصفوف غير الفارغة الصالحة.</summary>
        internal Task SaveEditForTestAsync() =>
            SaveEditAsync(Items.Where(i => !i.IsEmpty && i.IsValid).ToList());

        /// <summary>
        /// Sets the original payment without loading an invoice and rebuilds the hint from it.
        /// </summary>
        internal void SetOriginalPaymentForTest(pos_app.Shared.Services.PurchaseEdit.PaymentChange payment)
        {
            _originalPayment = payment;
            RefreshEditHint();
        }

        public int? EditingPurchaseId { get; private set; }

        /// <summary>بصمة جميع حقول صفوف الفاتورة + الملاحظات — للمقارنة مع الأصل.</summary>
        private string CurrentEditSignature()
        {
            // Invariant culture keeps decimal formatting independent of the user's locale, so the
            // same values always give the same signature. A row looks like "15|10|12|3.5|-".
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var sb = new System.Text.StringBuilder();
            foreach (var it in Items)
            {
                // Empty rows are skipped, so adding or removing a blank row does not count as a
                // change.
                if (it.IsEmpty) continue;
                sb.Append(it.ProductId.GetValueOrDefault())
                  .Append('|').Append(it.Quantity.ToString(inv))
                  .Append('|').Append(it.PackagingUnits)
                  .Append('|').Append(it.UnitPrice.ToString(inv))
                  // لا يُقرأ PieceSalePrice غير المعدَّل (=0 ويكذب).
                  .Append('|').Append(it.IsSalePriceEdited
                      ? it.PieceSalePrice.ToString(inv) : "-")
                  .Append('\n');
            }
            // Notes are trimmed, so whitespace-only differences do not count as changes.
            sb.Append("N:").Append((Notes ?? string.Empty).Trim());
            return sb.ToString();
        }

        /// <summary>هل تغيّر شيء منذ تحميل الفاتورة للتعديل؟ (محتوى الصفوف + الملاحظات،
        /// أو طريقة دفع جديدة معلّقة).</summary>
        public bool EditHasChanges =>
            IsEditMode && (CurrentEditSignature() != _editBaseline || PendingPayment is not null);

        /// <summary>
        /// طريقة الدفع المقترحة من المستخدم لفاتورة معدَّلة. تبقى معلقة حتى تأكيد الحفظ،
        /// فتظهر الطريقة الجديدة في الفاتورة من دون تحويل الحوار إلى تنفيذ قبل المعاينة.
        /// </summary>
        public pos_app.Shared.Services.PurchaseEdit.PaymentChange? PendingPayment
        {
            get => _pendingPayment;
            private set
            {
                // Reference comparison: a new object with equal values still counts as a change
                // here. ChangePaymentMethod passes null when the choice matches the original.
                if (ReferenceEquals(_pendingPayment, value)) return;
                _pendingPayment = value;
                OnPropertyChanged(nameof(PendingPayment));
                OnPropertyChanged(nameof(HasPendingPaymentChange));
                RefreshEditHint();
            }
        }

        public bool HasPendingPaymentChange => PendingPayment is not null;

        /// <summary>
        /// The command is created on first access and reused afterwards.
        /// </summary>
        public System.Windows.Input.ICommand ChangePaymentMethodCommand =>
            _changePaymentMethodCommand ??= new RelayCommand(_ => ChangePaymentMethod());

        public System.Windows.Input.ICommand CancelPaymentChangeCommand =>
            _cancelPaymentChangeCommand ??= new RelayCommand(_ => PendingPayment = null);

        private void ChangePaymentMethod()
        {
            // Payment can only be changed on a loaded invoice with a supplier. Outside edit mode
            // the button does nothing.
            if (!IsEditMode || Supplier is null) return;
            // Raised before TotalAmount is read for the dialog.
            ForceUpdateBindings?.Invoke();

            // The dialog opens on the pending choice if there is one, or else on the original.
            // This relies on _originalPayment set by LoadForEditAsync.
            var current = PendingPayment ?? _originalPayment;
            var dialog = new pos_app.Shared.Dialogs.TransactionDialog(
                pos_app.Shared.Enums.TransactionType.Purchase, Supplier)
            {
                RecordOnly = true,
                TotalAmountLabel = { Text = $"المبلغ الإجمالي: {TotalAmount:N3} د.ل" },
                Owner = System.Windows.Application.Current?.MainWindow
            };
            dialog.SetTotalAmount(TotalAmount);
            dialog.PreselectPayment(current.Method, current.Cash, current.Credit, current.Service, current.ServiceId);

            // Cancelling the dialog leaves any pending choice unchanged.
            if (dialog.ShowDialog() != true) return;

            // The method name is normalised the same way as the original's in LoadForEditAsync, so
            // SamePayment compares like with like.
            var selected = new pos_app.Shared.Services.PurchaseEdit.PaymentChange
            {
                Method = pos_app.Shared.Services.PurchaseEdit.PurchaseEditPlanner.NormalizeMethod(dialog.SelectedPaymentMethod),
                Cash = dialog.CashAmount,
                Credit = dialog.CreditAmount,
                Service = dialog.ServiceAmount,
                ServiceId = dialog.SelectedService?.Id,
                ServiceName = dialog.SelectedService?.Name
            };
            // Choosing the original method again clears the pending change instead of storing a
            // duplicate.
            PendingPayment = SamePayment(selected, _originalPayment) ? null : selected;
        }

        private static bool SamePayment(
            pos_app.Shared.Services.PurchaseEdit.PaymentChange a,
            pos_app.Shared.Services.PurchaseEdit.PaymentChange b)
        {
            // Different methods never match. For the mixed method, cash, service amount and
            // service id are compared; for the services method, only the service id. Any other
            // method matches on its name alone.
            if (a.Method != b.Method) return false;
            return a.Method switch
            {
                "متعدد" => a.Cash == b.Cash && a.Service == b.Service && a.ServiceId == b.ServiceId,
                "خدمات" => a.ServiceId == b.ServiceId,
                _ => true
            };
        }

        private void RefreshEditHint()
        {
            // The summary texts are raised even outside edit mode, since they depend on
            // PendingPayment.
            OnPropertyChanged(nameof(PaymentSummaryText));
            OnPropertyChanged(nameof(PaymentWasText));
            if (!IsEditMode)
            {
                EditModeHint = string.Empty;
                return;
            }
            if (PendingPayment is null)
            {
                // With nothing pending, the hint explains the original method's rule. For the
                // mixed and services methods it adds the original's own description.
                var rule = DescribePaymentRule(_originalPayment!.Method);
                if (_originalPayment.Method is "متعدد" or "خدمات")
                    rule += " — " + _originalPayment.Describe();
                EditModeHint = rule;
                return;
            }

            // With a pending change, the hint shows the new method and the old one, and the change
            // is applied only when the edit is saved.
            EditModeHint =
                $"⚠ طريقة الدفع الجديدة: {PendingPayment.Describe()} (كانت: {_originalPayment!.Method}) — تُطبَّق عند حفظ التعديل بعد التأكيد";
        }

        /// <summary>
        /// The save button label follows IsEditMode; the setter above raises this property.
        /// </summary>
        public string SaveButtonText => IsEditMode ? "حفظ التعديل" : "حفظ الفاتورة";

        public string EditTitle { get => _editTitle; private set => SetProperty(ref _editTitle, value); }

        /// <summary>شرح قاعدة الدفع في وضع التعديل — يتغيّر بتغيّر طريقة الدفع (وحدة 59).</summary>
        public string EditModeHint { get => _editModeHint; private set => SetProperty(ref _editModeHint, value); }

        /// <summary>ملخّص الطريقة في لافتة الدفع — المقترحة إن وُجدت، وإلا الأصلية.</summary>
        public string PaymentSummaryText =>
            (PendingPayment ?? _originalPayment)!.Describe();

        /// <summary>نص صغير يدلّ على الطريقة قبل التغيير.</summary>
        public string PaymentWasText =>
            PendingPayment is null ? string.Empty : $"(كانت: {_originalPayment!.Method})";

        // ── سجل إصدارات الفاتورة (وحدة 63) ─────────────────────────
        public bool ShowVersionsDialog { get => _showVersionsDialog; set => SetProperty(ref _showVersionsDialog, value); }

        /// <summary>عدد التعديلات (الإصدارات غير الأصلية).</summary>
        public int EditCount => Versions.Count(v => !v.IsCreation);
        /// <summary>
        /// The count shown here excludes the creation entry. For example, three versions including
        /// the creation show 2.
        /// </summary>
        public string VersionsButtonText => $"سجل التعديلات ({EditCount})";
        public string VersionsDialogTitle => "سجل التعديلات — فاتورة " + InvoiceNumber;
        /// <summary>
        /// The subtitle uses singular and dual wording for one and two edits and a number
        /// otherwise. It takes the first non-creation entry in Versions as the latest edit.
        /// </summary>
        public string VersionsDialogSubtitle => EditCount == 0
            ? "لم تُعدَّل هذه الفاتورة بعد — النسخة الأصلية فقط"
            : (EditCount == 1 ? "تعديلٌ واحد" : EditCount == 2 ? "تعديلان" : $"{EditCount} تعديلات")
              + (Versions.FirstOrDefault(v => !v.IsCreation) is { } last ? $" · آخر تعديل {last.AtText} بواسطة {last.User}" : string.Empty);

        /// <summary>
        /// Raised together because all four texts derive from Versions.
        /// </summary>
        private void RaiseVersionsChanged()
        {
            OnPropertyChanged(nameof(EditCount));
            OnPropertyChanged(nameof(VersionsButtonText));
            OnPropertyChanged(nameof(VersionsDialogTitle));
            OnPropertyChanged(nameof(VersionsDialogSubtitle));
        }

        public System.Windows.Input.ICommand OpenVersionsCommand => _openVersionsCommand ??= new RelayCommand(_ =>
        {
            // New invoices have no versions, so the command does nothing outside edit mode.
            if (IsEditMode) ShowVersionsDialog = true; // في الفواتير الجديدة لا إصدارات بعد
        });
        public System.Windows.Input.ICommand CloseVersionsCommand => _closeVersionsCommand ??= new RelayCommand(_ => ShowVersionsDialog = false);

        /// <summary>
        /// تحميل فاتورة قائمة للتعديل: يعبّئ الصفوف من الأصناف المحفوظة، والمورد، والملاحظات،
        /// وطريقة الدفع الأصلية، ويحوّل الحفظ إلى وضع التعديل.
        /// </summary>
        public async Task LoadForEditAsync(Purchase purchase)
        {
            // A null purchase returns before the lock is taken. Missing services set an error and
            // also return without locking.
            if (purchase == null) return;
            if (_purchaseService == null || _productService == null)
            {
                ErrorMessage = "خدمة المشتريات غير متوفرة";
                return;
            }

            // القفل يسلسل الوصول لقاعدة البيانات، و_isRestoringDraft يطفئ أحداث الصفوف
            // كما في استعادة المسودّات.
            await _dbLock.WaitAsync();
            _isRestoringDraft = true;
            IsBulkLoading = true;
            try
            {
                ClearDuplicateAlert();
                ExitAiMode();
                ClearLastSupplierCache();
                // Handlers are detached before Items.Clear, so the removed rows can no longer call
                // back into this view model.
                foreach (var old in Items.ToList())
                {
                    old.TotalChanged -= OnItemTotalChanged;
                    old.DeleteRequested -= OnItemDeleteRequested;
                    old.ProductFound -= OnItemProductFound;
                }
                Items.Clear();

                EditingPurchaseId = purchase.Id;
                // UpdatedAt is kept with the id being edited.
                _editingUpdatedAt = purchase.UpdatedAt;
                EditTitle = "تعديل فاتورة الشراء " + purchase.PurchaseNumber;

                // طريقة الدفع الأصلية قبل أيّ استدعاء غيّر حقول الفاتورة.
                _originalPayment = new pos_app.Shared.Services.PurchaseEdit.PaymentChange
                {
                    Method = pos_app.Shared.Services.PurchaseEdit.PurchaseEditPlanner.NormalizeMethod(purchase.PaymentMethod),
                    Cash = purchase.CashAmount,
                    Credit = purchase.CreditAmount,
                    Service = purchase.ServiceAmount,
                    ServiceId = purchase.ServiceId,
                    ServiceName = purchase.Service?.Name
                };
                // The backing field is set directly to skip the setter's RefreshEditHint. The hint
                // is rebuilt after IsEditMode is set, and the one dependent property is raised by
                // hand.
                _pendingPayment = null;
                OnPropertyChanged(nameof(HasPendingPaymentChange));

                // IsEditMode must be true before RefreshEditHint, or the hint would be cleared
                // instead of describing the original payment.
                IsEditMode = true;
                RefreshEditHint();
                if (purchase.Supplier != null) Supplier = purchase.Supplier;
                InvoiceNumber = purchase.PurchaseNumber;
                InvoiceDate = purchase.PurchaseDate;
                Notes = purchase.Notes ?? string.Empty;

                // Ordering by item id rebuilds the rows in the order they were saved.
                foreach (var it in purchase.Items.OrderBy(i => i.Id))
                {
                    var row = await BuildRowFromPurchaseItemAsync(it);
                    Items.Add(row);
                }
                UpdateRowNumbers();
                CalculateTotal();
                SelectedItem = null;

                // الأصل = الحالة بعد التحميل
                _editBaseline = CurrentEditSignature();

                // سجل الإصدارات
                await LoadVersionsCoreAsync(purchase.Id);
            }
            catch (Exception ex)
            {
                // A failure leaves whatever was loaded so far and shows the exception message.
                ErrorMessage = "تعذّر فتح الفاتورة للتعديل: " + ex.Message;
            }
            finally
            {
                // Runs even on failure: the flags are reset, the lock is released, and DraftLoaded
                // is still raised so the view can refresh.
                IsBulkLoading = false;
                _isRestoringDraft = false;
                _dbLock.Release();
                // نُشعر العرض بانتهاء التحميل
                DraftLoaded?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>شرح قاعدٍ لطريقة الدفع — مشترك بين لافتة الفاتورة و«ملخّص التغييرات» (وحدة 59).</summary>
        private static string DescribePaymentRule(string? paymentMethod) => paymentMethod switch
        {
            "آجل" => "طريقة الدفع: آجل — فرق الإجمالي يُضاف إلى دين المورد أو يُخصم منه",
            "متعدد" => "طريقة الدفع: متعدد — المدفوع نقداً وخدماتٍ ثابت، والفرق على الجزء الآجل",
            "خدمات" => "طريقة الدفع: خدمات — لا أثر على دين المورد",
            _ => "طريقة الدفع: نقدي — لا أثر على دين المورد",
        };

        #endregion
    }
}
