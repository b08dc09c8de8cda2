/*
 * Saves a new or edited purchase invoice. SaveInvoice runs a chain of checks over the non-empty
 * lines, and each check can stop the save with a warning, a declined confirmation or a selected
 * row before the payment dialog appears. ResolveSalePriceChangesAsync reloads current card and box
 * prices to decide whether edited sale prices really differ, and FindRecentTwinAsync looks for a
 * recent purchase with the same items. SaveCreateCoreAsync writes cloned lines on a background
 * thread and copies the results back to the rows. Every database call holds _dbLock only around
 * itself and never across a dialog, while IsSaving blocks re-entry during a save.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using pos_app.Screens.Purchases.ViewModels;
using pos_app.Shared.Base;
using pos_app.Shared.Dialogs;
using pos_app.Models;
using pos_app.Shared.Services;
using pos_app.Shared.Enums;
using pos_app.Shared.Helpers;
using pos_app.Screens.Purchases.Dialogs;
using pos_app.Screens.Suppliers;

namespace pos_app.Screens.Purchases
{
    public partial class PurchaseInvoiceScreenViewModel : BaseViewModel
    {
        /// <summary>قبل الحفظ: يقارن سعر البيع المعدَّل في البنود بالسعر المسجّل حاضراً في القاعدة،
        /// ويعيد إلى المسجّل ما لم يختلف عنه، ثم يسأل مرةً واحدة: الحفظ بالأسعار الجديدة، أو الحفظ
        /// بدون تغيير الأسعار، أو التراجع الذي يحدّد أول سطرٍ مختلف. false ⇒ لا يُحفظ.</summary>
        internal async Task<bool> ResolveSalePriceChangesAsync(IList<PurchaseInvoiceItemViewModel> lines)
        {
            // Only edited lines that resolve to a product card are checked, so other lines never
            // reach the price dialog.
            var edited = lines.Where(l => l.IsSalePriceEdited
                && SalePriceChangeRule.CardProductId(l) != null).ToList();
            // With nothing edited or no product service, the check is skipped and the caller goes
            // on saving.
            if (edited.Count == 0 || _productService == null) return true;
            // الحاضر من القاعدة وقتَ الحفظ — لا ما كان في لقطة التحرير:
            var cards = new Dictionary<int, decimal>();
            // Keyed by product id and units count; holds the current sale price of each multi-unit
            // sales packaging, rounded to two decimals.
            var boxes = new Dictionary<(int, int), decimal>();
            // The lock covers only these reads and is released before any dialog is shown.
            await _dbLock.WaitAsync();
            try
            {
                // Distinct fetches each product once, even when several lines share it.
                foreach (var pid in edited.Select(l => SalePriceChangeRule.CardProductId(l)!.Value)
                                          .Distinct())
                {
                    var p = await _productService.GetProductByIdAsync(pid);
                    // A product with no entry in cards is also skipped by the restore loop below,
                    // and Find receives no card price for it.
                    if (p == null || !p.IsActive) continue; // لا مرجع — لا مقارنة
                    cards[pid] = p.SalePrice;
                    // Packagings are queried only when an edited line of this product has a typed
                    // pack sale price.
                    if (edited.Any(l => l.PackSaleTyped.HasValue
                        && SalePriceChangeRule.CardProductId(l) == pid))
                    {
                        var pks = await _productService.GetProductPackagingsAsync(
                            pid, PackagingAudience.Sales);
                        // Box prices are read after NormalizePrices has run on them. TryAdd keeps
                        // the first price when two packagings share a units count. Math.Round uses
                        // banker's rounding, so 12.345 becomes 12.34.
                        CartLineRule.NormalizePrices(pks, p);
                        foreach (var pk in pks.Where(k => k.UnitsCount > 1))
                            boxes.TryAdd((pid, pk.UnitsCount), Math.Round(pk.SalePrice, 2));
                    }
                }
            }
            finally { _dbLock.Release(); }
            // A line whose value matches the stored price under SameAsCard is reset to the card
            // price, so Find no longer counts it as a change.
            foreach (var l in edited)
            {
                if (cards.TryGetValue(SalePriceChangeRule.CardProductId(l)!.Value, out var card) &&
                    SalePriceChangeRule.SameAsCard(l, card, boxes)) l.SetCardSalePrice(card);
            }
            // Find scans all lines passed in, not only the edited ones, against the freshly read
            // prices.
            var changes = SalePriceChangeRule.Find(lines, cards, boxes);
            if (changes.Count == 0) return true;
            // When DecideOverride is set, its answer is used and the dialog is not shown.
            var decision = SalePriceChangeRule.DecideOverride?.Invoke(changes)
                           ?? SalePriceChangeDialog.Ask(changes);
            switch (decision)
            {
                case SalePriceChangeRule.Decision.SaveWithNewPrices:
                    return true;
                case SalePriceChangeRule.Decision.SaveWithoutPriceChanges:
                    // Each changed line goes back to its BackTo price, and totals are recomputed
                    // before saving goes on.
                    foreach (var c in changes) c.Line.SetCardSalePrice(c.BackTo);
                    CalculateTotal();
                    return true;
                default:
                    // Any other decision, including a closed dialog, selects the first changed
                    // line and cancels the save.
                    SelectedItem = changes[0].Line;
                    return false;
            }
        }

        /// <summary>مدخلٌ للاختبارات إلى ResolveSalePriceChangesAsync.</summary>
        public System.Threading.Tasks.Task<bool> ResolveSalePriceChangesForTestAsync(
            IList<PurchaseInvoiceItemViewModel> lines)
            => ResolveSalePriceChangesAsync(lines);

        /// <summary>فاتورة شراءٍ حديثة بالأصناف والكميات نفسها — لتحذير التكرار
        /// (DuplicateDocumentRule). غياب الخدمة أو خطأ القراءة ⇒ لا توأم ⇒ يُحفظ كالعادة.</summary>
        private async Task<Models.Purchase?> FindRecentTwinAsync(
            IEnumerable<PurchaseInvoiceItemViewModel> items)
        {
            if (_purchaseService == null) return null;
            // A null ProductId compares false with 0, so unlinked lines are dropped and the
            // null-forgiving Value never meets null.
            var lines = items.Where(i => i.ProductId > 0)
                             .Select(i => (i.ProductId!.Value, i.PurchasedUnits)).ToList();
            // With no linked lines there is nothing to match, so no warning is given.
            if (lines.Count == 0) return null;
            // نفس قفل الحفظ: لا استعلامان متزامنان على الاتصال المشترك.
            await _dbLock.WaitAsync();
            // The current time is passed as the reference point for what counts as recent.
            try { return await _purchaseService.FindRecentSameItemsAsync(lines, DateTime.Now); }
            // أيّ خطأ في القراءة ⇒ لا تكرار ⇒ يُحفظ.
            catch { return null; }
            finally { _dbLock.Release(); }
        }

        private async void SaveInvoice()
        {
            // A second click while a save is running returns at once; the finally block below
            // clears the flag on every exit path.
            if (IsSaving == true) return;

            try
            {
                IsSaving = true;

                // Pushes values still being typed in controls into the view model before any check
                // reads them.
                ForceUpdateBindings?.Invoke();

                // التحقق من وجود أصناف في الفاتورة
                if (!Items.Any())
                {
                    // An invoice with no rows at all and one with only blank rows get different
                    // warnings.
                    Shared.Helpers.DialogHelper.ShowWarning("لا يمكن حفظ فاتورة فارغة", "تحذير");
                    return;
                }

                var nonEmptyItems = Items.Where(i => !i.IsEmpty).ToList();

                // التحقق من عدم وجود أصناف فارغة
                if (!nonEmptyItems.Any())
                {
                    Shared.Helpers.DialogHelper.ShowWarning("لا يمكن حفظ فاتورة فارغة\nالرجاء إضافة منتجات للفاتورة.", "تحذير");
                    return;
                }

                // مسح تنبيه التكرار من محاولةٍ سابقة.
                ClearDuplicateAlert();

                // أسطرٌ تحتاج مراجعةً قبل الحفظ — التراجع يلغي الحفظ.
                foreach (var i in nonEmptyItems) i.SaveProblem = null;
                // Stale SaveProblem marks from an earlier attempt are cleared first; if
                // reconciliation is declined, nothing is saved.
                var pending = LinesToReconcileBeforeSave(nonEmptyItems);
                if (pending.Count > 0 && !await ReconcileBeforeSaveAsync(pending)) return;
                if (IsAiMode)
                {
                    // في وضع الذكاء: أسطر الورقة بلا صنفٍ مربوط لا تُحفظ — تأكيدٌ صريح قبل إسقاطها.
                    var unlinkedPaper = Items.Where(i => i.NeedsLink).ToList();
                    // Unlinked rows are taken from all Items, not only non-empty ones; declining
                    // the confirmation flags them and stops the save.
                    if (unlinkedPaper.Count > 0
                        && !Shared.Helpers.DialogHelper.ConfirmDestructive(
                            Shared.Helpers.LineLinkRule.UnlinkedPaperMessage(unlinkedPaper.Select(i =>
                                (i.RowNumber, i.SupplierItemName ?? i.ProductName ?? string.Empty))),
                            "سطورٌ من الورقة بلا صنف", "احفظ بدونها"))
                    {
                        FlagRows(unlinkedPaper, "أسطر الورقة المُضاءة بلا صنف — اربطها بزرّ «+» " +
                                                "في سطرها أو احذفها");
                        return;
                    }
                }

                // سطرٌ غير مكتمل يوقف الحفظ ويُوجَّه المستخدم لموضع الخطأ.
                var incompleteItems = nonEmptyItems.Where(i => !i.IsValid).ToList();
                if (incompleteItems.Any())
                {
                    var errorMessages = incompleteItems
                        .Select((item, index) =>
                        {
                            // An unnamed line is labelled by its position in Items plus one, so
                            // the third row reads «السطر 3».
                            var name = !string.IsNullOrWhiteSpace(item.ProductName) ? item.ProductName : $"السطر {Items.IndexOf(item) + 1}";
                            return $"• {name}: {item.InvalidReason}";
                        });

                    var message = $"لا يمكن حفظ الفاتورة بسبب الأخطاء التالية:\n\n{string.Join("\n", errorMessages)}\n\nالرجاء تصحيح البيانات قبل الحفظ.";

                    Shared.Services.SoundManager.PlayError();
                    Shared.Helpers.DialogHelper.ShowWarning(
                        message,
                        "بيانات غير مكتملة");
                    // The flag text names only the first incomplete line, while the warning above
                    // lists all of them.
                    FlagRows(incompleteItems, $"السطر {incompleteItems[0].RowNumber} " +
                        $"«{incompleteItems[0].ProductName}»: {incompleteItems[0].InvalidReason}");
                    return;
                }

                // التحقق من وجود مورد
                if (Supplier == null)
                {
                    Shared.Helpers.DialogHelper.ShowError("خطأ: المورد غير محدد", "خطأ");
                    return;
                }

                // سعر بيع أقل من سعر الشراء يوقف الحفظ.
                var finalLine = FindLosingNewLines(nonEmptyItems);
                // A sale price below cost blocks the save with no override, unlike the
                // purchase-price outliers below, which can be confirmed.
                if (finalLine.Any())
                {
                    var errorMessages = string.Join("\n",
                        finalLine.Select((item, index) => LosingLineText(item, index)));

                    DialogHelper.SafeShow(
                        $"لا يمكن حفظ الفاتورة\n\nالمنتجات التالية لها سعر بيع أقل من سعر الشراء:\n\n{errorMessages}\n\nالرجاء تصحيح الأسعار قبل الحفظ.",
                        "خطأ في الأسعار",
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Error);
                    return;
                }

                // سعر شراء بعيدٌ عن المسجّل (PurchasePriceSanityRule): تأكيدٌ صريح قبل الحفظ،
                // والتراجع يحدّد أول سطرٍ منها.
                var far = await FindPriceOutliersAsync(nonEmptyItems.Where(i => i.IsValid));
                // Only valid lines are checked; declining selects the first outlier row so the
                // user lands on it.
                if (far.Count > 0 && !Shared.Helpers.DialogHelper.ConfirmDestructive(
                        Shared.Helpers.PurchasePriceSanityRule.Message(
                            far.Select(x => x.Flag).ToList(), false),
                        "سعر شراء بعيد عن المسجّل", "الأسعار صحيحة — احفظ"))
                {
                    SelectedItem = far[0].Item;
                    return;
                }

                // تغيير سعر البيع قبل الحفظ (SalePriceChangeRule): التراجع يلغي الحفظ.
                if (!await ResolveSalePriceChangesAsync(nonEmptyItems.Where(i => i.IsValid).ToList()))
                    return;

                // Edit mode hands off to SaveEditAsync after the price checks, so it skips the
                // duplicate check, the date checks and the payment dialog.
                if (IsEditMode)
                {
                    // وضع التعديل: تحديث الفاتورة
                    await SaveEditAsync(nonEmptyItems.Where(i => i.IsValid).ToList());
                    return;
                }

                // تحذير التكرار (DuplicateDocumentRule): فاتورةٌ بالأصناف نفسها قبل دقائق،
                // قبل حوار الدفع. البحث بقفلٍ قصير لا يُمسَك عبر حوار الدفع.
                var twin = await FindRecentTwinAsync(
                    nonEmptyItems.Where(i => i.IsValid));
                // The warning falls back to an empty supplier name when the twin has none loaded.
                if (twin != null &&
                    !Shared.Helpers.DialogHelper.ConfirmDestructive(
                        Shared.Helpers.DuplicateDocumentRule.Message(twin.PurchaseNumber,
                            twin.Supplier?.Name ?? string.Empty, twin.TotalAmount,
                            twin.CreatedAt, DateTime.Now, false), "فاتورة مكرّرة؟",
                        "ليست تكراراً — احفظ"))
                    return;

                // لحظة القرار — تُستعمل لكل فحوص التاريخ أدناه.
                var dateDecidedAt = DateTime.Now;

                // تاريخ في المستقبل يُمنع (PurchaseDateRule).
                if (PurchaseDateRule.IsFuture(InvoiceDate, dateDecidedAt))
                {
                    Shared.Helpers.DialogHelper.ShowWarning(
                        PurchaseDateRule.FutureMessage, "تاريخ المستند");
                    return;
                }

                // تاريخ سابق (مسموح) — تأكيدٌ صريح.
                if (PurchaseDateRule.IsBackDated(InvoiceDate, dateDecidedAt))
                {
                    // The current user's last shift close feeds into the back-date confirmation
                    // text.
                    var lastClose = await ShiftCloseLookup.CurrentUserLastCloseAsync();
                    if (!Shared.Helpers.DialogHelper.ConfirmDestructive(
                            PurchaseDateRule.ConfirmMessage(InvoiceDate, dateDecidedAt, lastClose),
                            PurchaseDateRule.ConfirmTitle, PurchaseDateRule.ConfirmText(InvoiceDate)))
                        return;
                }

                // حساب المجموع
                var saveTotal = nonEmptyItems.Where(i => i.IsValid).Sum(i => i.Total);

                // عرض حوار تفاصيل الدفع
                var paymentDialog = new TransactionDialog(TransactionType.Purchase, Supplier);
                // The label shows the total with three decimals, for example 1234.5 as 1,234.500
                // under a culture with comma grouping.
                paymentDialog.TotalAmountLabel.Text = $"المبلغ الإجمالي: {saveTotal:N3} د.ل";

                // تعيين المبلغ الإجمالي مباشرة بعد إنشاء الحوار
                paymentDialog.SetTotalAmount(saveTotal);

                paymentDialog.Owner = System.Windows.Application.Current.MainWindow;
                // The dialog is modal; a false or null result ends the method with nothing saved
                // and no message.
                var dialogResult = paymentDialog.ShowDialog();

                if (dialogResult == true)
                {
                    // التحقق من توفر الخدمة
                    if (_purchaseService == null)
                    {
                        Shared.Helpers.DialogHelper.ShowError("خطأ: خدمة المشتريات غير متوفرة", "خطأ");
                        return;
                    }

                    var paymentMethod = paymentDialog.SelectedPaymentMethod;
                    // The same validity filter as above, so these lines match the total passed to
                    // the dialog.
                    var validItems = nonEmptyItems.Where(i => i.IsValid).ToList();

                    // تاريخ سابق: تأكيد الشراء المتأخر واختيار الدرج (DrawerChoiceFlow).
                    System.Nullable<DateTime> lateDate = PurchaseDateRule.ForService(InvoiceDate, dateDecidedAt);
                    Shared.Services.Drawer.DrawerChoice? drawer = null;
                    if (lateDate != null)
                    {
                        var ok2 = await DrawerChoiceFlow.ConfirmLatePurchaseAsync(false, lateDate.Value,
                            paymentMethod, validItems.Sum(i => i.Total),
                            paymentDialog.CashAmount, PurchaseDateRule.ConfirmTitle,
                            PurchaseDateRule.ConfirmText(InvoiceDate));
                        // Declining the late-purchase confirmation cancels the save after payment
                        // was entered; nothing is written.
                        if (!ok2.Confirmed) return;
                        drawer = ok2.Drawer;
                    }

                    var saveResult = await SaveCreateCoreAsync(
                        validItems, paymentMethod, paymentDialog.SelectedService?.Id,
                        paymentDialog.CashAmount, paymentDialog.CreditAmount,
                        paymentDialog.ServiceAmount, lateDate, drawer);
                    // Item1 is success, Item2 the message shown either way, and Item3 the stored
                    // purchase, if any.
                    if (saveResult.Item1)
                    {
                        ClearDraft();
                        // في وضع الذكاء: تعلّم رموز المورد وتعليم المسودة مستعملة، ثم الخروج
                        // من الوضع مهما حدث — خطأ هنا لا يُفشل الحفظ.
                        if (IsAiMode)
                        {
                            try
                            {
                                await LearnSupplierCodesAsync();
                                // When no purchase came back, 0 is passed as its id.
                                if (_aiDraftService != null && ActiveDraftId != null)
                                    await _aiDraftService.MarkDraftUsedAsync(
                                        ActiveDraftId.Value, saveResult.Item3?.Id ?? 0);
                            }
                            catch (Exception)
                            {
                            }
                            finally { ExitAiMode(); }
                        }
                        Shared.Services.SoundManager.PlaySuccess();
                        Shared.Helpers.DialogHelper.ShowSuccess(saveResult.Item2, "نجح");
                        // Leaves the screen only after a successful save; on failure the user
                        // stays to correct the lines.
                        GoBackWithoutConfirmation();
                    }
                    else
                    {
                        Shared.Services.SoundManager.PlayError();
                        Shared.Helpers.DialogHelper.ShowError(saveResult.Item2, "خطأ");
                        // تمييز الأسطر التي ردّها الحفظ بمشكلة.
                        HighlightSaveProblems(validItems);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the whole flow lands here; the lines on screen are left as they
                // were, so the user can retry.
                Shared.Services.SoundManager.PlayError();
                Shared.Helpers.DialogHelper.ShowError(
                    "حدث خطأ أثناء حفظ الفاتورة:\n" + ex.Message + "\n\nالبيانات لم تُفقد، يمكنك المحاولة مرة أخرى.",
                    "خطأ");
            }
            finally
            {
                // Runs on every exit, including the early returns, so the save button works again
                // afterwards.
                IsSaving = false;
            }
        }

        /// <summary>حفظ فاتورة الشراء الجديدة عبر الخدمة على خيط الخلفية،
        /// ثم نقل نتيجة الحفظ إلى الأسطر.</summary>
        private async Task<(bool Success, string Message, Models.Purchase? Purchase)> SaveCreateCoreAsync(
            List<PurchaseInvoiceItemViewModel> validItems, string paymentMethod,
            int? serviceId, decimal cashAmount, decimal creditAmount, decimal serviceAmount,
            DateTime? purchaseDate, Shared.Services.Drawer.DrawerChoice? drawer = null)
        {
            // Checked again here because this method can be reached without SaveInvoice's own
            // checks.
            if (_purchaseService == null || Supplier == null)
                return (false, "خطأ: خدمة المشتريات أو المورد غير متوفر", null);

            // The total is taken from the live lines before cloning; CloneForSave is expected to
            // keep Total unchanged.
            var saveTotal = validItems.Sum(i => i.Total);
            // الحفظ يجري على خيط الخلفية بنُسخٍ من الأسطر، ونتيجته تُنقل إليها بعده.
            var snapshot = validItems.Select(i => i.CloneForSave()).ToList();
            // Fields are copied into locals so the background task never reads view-model
            // properties while it runs.
            var service = _purchaseService;
            var number = InvoiceNumber;
            var supplierId = Supplier.Id;
            var notes = Notes;
            await _dbLock.WaitAsync();
            (bool, string, Models.Purchase?) result;
            try
            {
                // Task.Run with an async lambda unwraps to the inner task, so result is the
                // service's tuple. The lock stays held until the write finishes.
                result = await Task.Run(() =>
                    service.CreatePurchaseAsync(
                        snapshot, number, supplierId, saveTotal, paymentMethod, serviceId, notes,
                        cashAmount, creditAmount, serviceAmount, purchaseDate, drawer));
            }
            finally { _dbLock.Release(); }
            // Pairs each row with its clone by index; this relies on the snapshot keeping
            // validItems' order and count, as Select does.
            for (var i = 0; i < validItems.Count; i++) validItems[i].TakeSaveResultFrom(snapshot[i]);
            return result;
        }
    }
}
