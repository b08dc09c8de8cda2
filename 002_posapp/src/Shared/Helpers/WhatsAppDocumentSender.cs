/*
 * Each public Send method bundles three things and passes them to SendCoreAsync: a delegate that
 * writes a PDF to a given path, an attachment file name, and a caption. SendCoreAsync checks the
 * phone, has the delegate write to a unique temp file, sends it through WhatsAppService.Instance
 * and reports the result in a dialog. The temp file is deleted in a finally block whether
 * generation or sending fails. SendVisualPagesToManyAsync takes the same path but renders the PDF
 * once and sends it to each number in turn, counting successes and failures. Errors inside the
 * core reach callers as dialogs plus a false or a count, not as exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using pos_app.Models;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// مُساعِد عَام لِتَوليد PDF لِلفواتير والإيصالات وإرسالها مُباشَرة عَبر خدمة الواتساب (البَرَمجي).
    ///
    /// بَدَل فَتح واتساب ويب في المُتصفِّح (يَحتاج المُستخدِم إلى إرفاق الملف يَدَوياً)،
    /// نَستدعي <see cref="WhatsAppService.SendDocumentDirectAsync"/> الذي يُرسل PDF مُباشَرة
    /// إلى الرَّقم المُحدَّد بِدون أي تَدخُّل مِن المُستخدِم.
    /// </summary>
    public static class WhatsAppDocumentSender
    {
        // ─── فَواتير الحَرَكات ──────────────────────────────────────────
        public static Task<bool> SendSaleAsync(Sale sale, string phone, Window owner = null) =>
            SendCoreAsync(
                path => InvoicePdfGenerator.SaveSaleInvoice(sale, path),
                BuildFileName("فاتورة", sale.InvoiceNumber, sale.Id),
                BuildSaleCaption(sale),
                phone, owner);

        /// <summary>
        /// Built like the sale sender. The return number names the file, and a blank number falls
        /// back to the Id, so a return with an empty ReturnNumber and Id 12 becomes مرتجع-12.pdf.
        /// </summary>
        public static Task<bool> SendReturnAsync(Return ret, string phone, Window owner = null) =>
            SendCoreAsync(
                path => InvoicePdfGenerator.SaveReturnInvoice(ret, path),
                BuildFileName("مرتجع", ret.ReturnNumber, ret.Id),
                BuildReturnCaption(ret),
                phone, owner);

        /// <summary>
        /// The purchase caption prints the total with three decimals (N3), while the sale and
        /// return captions use two.
        /// </summary>
        public static Task<bool> SendPurchaseAsync(Purchase purchase, string phone, Window owner = null) =>
            SendCoreAsync(
                path => InvoicePdfGenerator.SavePurchaseInvoice(purchase, path),
                BuildFileName("شراء", purchase.PurchaseNumber, purchase.Id),
                BuildPurchaseCaption(purchase),
                phone, owner);

        /// <summary>
        /// The label already contains a hyphen. SafeName only cleans the number part, never the
        /// label.
        /// </summary>
        public static Task<bool> SendPurchaseReturnAsync(PurchaseReturn ret, string phone, Window owner = null) =>
            SendCoreAsync(
                path => InvoicePdfGenerator.SavePurchaseReturnInvoice(ret, path),
                BuildFileName("مرتجع-شراء", ret.ReturnNumber, ret.Id),
                BuildPurchaseReturnCaption(ret),
                phone, owner);

        // ─── إيصالات السَّداد / الدَّين القَديم ───────────────────────
        public static Task<bool> SendCustomerPaymentAsync(CustomerTransaction t, Customer c, decimal remainingDebt, string phone, Window owner = null) =>
            SendCoreAsync(
                path => InvoicePdfGenerator.SaveSingleVisualPdf(PaymentReceiptBuilder.CreateCustomerReceipt(t, c, remainingDebt), path),
                BuildFileName("إيصال-سداد", t.TransactionNumber, t.Id),
                BuildPaymentCaption(t, c.Name, remainingDebt, isCustomer: true),
                phone, owner);

        /// <summary>
        /// Uses the SupplierTransaction overload of BuildPaymentCaption with isCustomer false,
        /// which selects the supplier title and the paid-amount label. The receipt visual is built
        /// first and then saved as a single-page PDF.
        /// </summary>
        public static Task<bool> SendSupplierPaymentAsync(SupplierTransaction t, Supplier s, decimal remainingDebt, string phone, Window owner = null) =>
            SendCoreAsync(
                path => InvoicePdfGenerator.SaveSingleVisualPdf(PaymentReceiptBuilder.CreateSupplierReceipt(t, s, remainingDebt), path),
                BuildFileName("إيصال-مورد", t.TransactionNumber, t.Id),
                BuildPaymentCaption(t, s.Name, remainingDebt, isCustomer: false),
                phone, owner);

        /// <summary>كَشف حِساب الزَّبون — يُرسل PDF كَشف البَيانات.</summary>
        public static Task<bool> SendCustomerStatementAsync(
            Customer customer, IList<StatementEntry> entries, DateTime fromDate, DateTime toDate,
            string phone, Window owner = null)
        {
            // The caption is built before SendCoreAsync runs, so customer and entries must be
            // non-null; a null here throws before the core's catch is reached. The shown debt is
            // customer.Balance as it is at send time. Suffix has minute resolution, so two
            // statements for one customer in the same minute get the same attachment name.
            return SendCoreAsync(
                path => InvoicePdfGenerator.SaveCustomerStatement(customer, entries, fromDate, toDate, path),
                $"كشف-حساب-{SafeName(customer.Name)}-{Suffix()}.pdf",
                $"📒 *كَشف حِساب*\n\n" +
                $"• الزَّبون: {customer.Name}\n" +
                $"• الفَترة: {fromDate:yyyy-MM-dd} ⟶ {toDate:yyyy-MM-dd}\n" +
                $"• عَدد الحَركات: {entries.Count}\n" +
                $"• الدين الباقي: {customer.Balance:N2} د.ل\n\n" +
                "شُكراً لِتَعامُلِكُم — منظومة المنارة",
                phone, owner);
        }

        /// <summary>كَشف حِساب المُورِّد — يُرسل PDF كَشف البَيانات.</summary>
        public static Task<bool> SendSupplierStatementAsync(
            Supplier supplier, IList<StatementEntry> entries, DateTime fromDate, DateTime toDate,
            string phone, Window owner = null)
        {
            // Same construction as the customer statement, with the supplier's name and Balance.
            // The same non-null requirement applies to supplier and entries.
            return SendCoreAsync(
                path => InvoicePdfGenerator.SaveSupplierStatement(supplier, entries, fromDate, toDate, path),
                $"كشف-مورد-{SafeName(supplier.Name)}-{Suffix()}.pdf",
                $"📒 *كَشف حِساب مُورِّد*\n\n" +
                $"• المُورِّد: {supplier.Name}\n" +
                $"• الفَترة: {fromDate:yyyy-MM-dd} ⟶ {toDate:yyyy-MM-dd}\n" +
                $"• عَدد الحَركات: {entries.Count}\n" +
                $"• الدين الباقي: {supplier.Balance:N2} د.ل\n\n" +
                "منظومة المنارة",
                phone, owner);
        }

        // ─── مُستندات الطَّباعة العَامة (عَرض سِعر / إذن تَسليم) ──────
        public static Task<bool> SendQuotationAsync(QuotationData data, string phone, Window owner = null)
        {
            // Quotations pass 0 as the fallback id, so a quotation with a blank Number is named
            // عرض-سعر-0.pdf. Total and ValidUntil are copied straight from QuotationData.
            return SendCoreAsync(
                path => InvoicePdfGenerator.SaveQuotation(data, path),
                BuildFileName("عرض-سعر", data.Number, 0),
                $"📋 *عَرض سِعر*\n\n" +
                $"• الزَّبون: {data.CustomerName}\n" +
                $"• عَدد البُنود: {data.Items.Count}\n" +
                $"• الإجمالي: {data.TotalAmount:N2} د.ل\n" +
                $"• صَالح حتى: {data.ValidUntil:yyyy-MM-dd}\n\n" +
                "شُكراً — منظومة المنارة",
                phone, owner);
        }

        /// <summary>
        /// The delivery-note caption carries no amount, only the recipient, item count and date. As
        /// with quotations, a blank Number produces the id 0 in the file name.
        /// </summary>
        public static Task<bool> SendDeliveryNoteAsync(DeliveryNoteData data, string phone, Window owner = null)
        {
            return SendCoreAsync(
                path => InvoicePdfGenerator.SaveDeliveryNote(data, path),
                BuildFileName("إذن-تسليم", data.Number, 0),
                $"📦 *إذن تَسليم بَضاعة*\n\n" +
                $"• المُستلِم: {data.CustomerName}\n" +
                $"• عَدد البُنود: {data.Items.Count}\n" +
                $"• التاريخ: {data.Date:yyyy-MM-dd}\n\n" +
                "منظومة المنارة",
                phone, owner);
        }

        // ─── تَحويلات المَخزون بين الفُروع ──────────────────────────
        public static Task<bool> SendStockTransferAsync(StockTransfer transfer, string phone, Window owner = null)
        {
            // This caption alone tolerates a null Items list and shows 0 for it. The value is
            // printed with three decimals.
            return SendCoreAsync(
                path => InvoicePdfGenerator.SaveStockTransfer(transfer, path),
                BuildFileName("تحويل", transfer.TransferNumber, transfer.Id),
                $"📦 *سَند تَحويل مَخزون*\n\n" +
                $"• الفَرع المُقابل: {transfer.BranchName}\n" +
                $"• النَّوع: {transfer.TransferType}\n" +
                $"• عَدد البُنود: {transfer.Items?.Count ?? 0}\n" +
                $"• القِيمة: {transfer.TotalAmount:N3} د.ل\n\n" +
                "منظومة المنارة",
                phone, owner);
        }

        // ─── تَقارير ولَوحات مَرئية (تم، نَص/عَملات، تَدقيق) ───────
        public static Task<bool> SendVisualAsync(
            System.Windows.Controls.Grid visual, string fileName, string caption,
            string phone, Window owner = null)
            => SendCoreAsync(
                path => InvoicePdfGenerator.SaveSingleVisualPdf(visual, path),
                fileName, caption, phone, owner);

        /// <summary>إرسال تَقرير مُتعدِّد الصَّفحات PDF واحِد (كَمُعاينة الطِّباعة داخل البَرنامَج).</summary>
        public static Task<bool> SendVisualPagesAsync(
            IList<Grid> pages, string fileName, string caption,
            string phone, Window owner = null)
            => SendCoreAsync(
                path => InvoicePdfGenerator.SaveMultiPageVisualPdf(pages, path),
                fileName, caption, phone, owner);

        /// <summary>إرسال تَقرير مُعَيَّن إلى قائِمة أرقام هَواتِف (جَميع المَسؤولين دَفعة واحِدة من الإعدادات).</summary>
        public static async Task<(int sent, int failed)> SendVisualPagesToManyAsync(
            IList<Grid> pages, string fileName, string caption,
            IList<string> phones, Window owner = null)
        {
            // A null or empty list shows a warning and returns (0, 0) before any PDF is generated.
            if (phones == null || phones.Count == 0)
            {
                DialogHelper.ShowWarning("لا يوجد مُستلِمون", "تحذير");
                return (0, 0);
            }

            // Declared outside the try so the finally block can delete the file even when
            // generation throws partway.
            string pdfPath = null;
            // The counters live outside the try so the catch can return the partial tally. For
            // example, if the third of five sends throws after two succeeded, the result is (2,
            // 0), and the remaining recipients are counted in neither value.
            int sent = 0, failed = 0;
            try
            {
                // A new Guid on every call gives each send its own temp path, so overlapping sends
                // do not share a file.
                pdfPath = Path.Combine(Path.GetTempPath(), $"torromex_{Guid.NewGuid():N}.pdf");
                // Yielding lets the caller's await return first. Rendering then resumes on the
                // captured context, which is the thread that owns the Grid visuals when this is
                // called from the UI thread.
                await Task.Yield();
                InvoicePdfGenerator.SaveMultiPageVisualPdf(pages, pdfPath);

                // A generator that returns without writing the file counts as failing every
                // recipient, so the result is (0, phones.Count).
                if (!File.Exists(pdfPath))
                {
                    DialogHelper.ShowError("فَشِل تَوليد ملف PDF", "خطأ");
                    return (0, phones.Count);
                }

                foreach (var ph in phones)
                {
                    // A blank entry counts as a failure without a network call. Other numbers are
                    // trimmed before sending.
                    if (string.IsNullOrWhiteSpace(ph)) { failed++; continue; }
                    // Recipients are sent one at a time, and the service's error code is discarded
                    // here. ConfigureAwait(true) brings execution back to the caller's context, so
                    // the dialogs below run there.
                    var (ok, _) = await WhatsAppService.Instance
                        .SendDocumentDirectAsync(ph.Trim(), pdfPath, caption, fileName)
                        .ConfigureAwait(true);
                    if (ok) sent++; else failed++;
                }

                // A single summary dialog follows the loop. Any success shows an info message,
                // with the failure count appended only when it is non-zero (e.g. 3 sent and 1
                // failed appends the 1). Zero successes shows one error instead.
                if (sent > 0)
                    DialogHelper.ShowInfo($"✓ أُرسل التَّقرير إلى {sent} مَسؤول" +
                        (failed > 0 ? $" (تَعَذَّر {failed})" : ""), "معلومات");
                else
                    DialogHelper.ShowError("تَعَذَّر إرسال التَّقرير لِأَي مُستلِم — تَأكَّد مِن ربط جلسة الواتساب", "خطأ");

                return (sent, failed);
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في الإرسال:\n" + ex.Message, "خطأ");
                return (sent, failed);
            }
            finally
            {
                // Errors during deletion are swallowed, so cleanup cannot replace the returned
                // tally or throw out of finally.
                try { if (pdfPath != null && File.Exists(pdfPath)) File.Delete(pdfPath); }
                catch { /* تَنظيف مُؤقَّت بِدون تأثير */ }
            }
        }

        /// <summary>
        /// يَعرض نافِذة إدخال رَقم الهاتف — لِاستخدامه قَبل الإرسال إذا لم يَكُن الزَّبون مَحفوظاً.
        /// يَرجع رَقم الهاتف المُدخَل، أو null إذا ألغى المُستخدِم.
        /// </summary>
        public static string ResolvePhone(string suggestedPhone, Window owner = null)
        {
            // A non-blank suggestion is returned unchanged, with no trimming or validation and no
            // dialog.
            if (!string.IsNullOrWhiteSpace(suggestedPhone)) return suggestedPhone;

            var dlg = new PhoneInputDialog();
            if (owner != null) dlg.Owner = owner;
            // ShowDialog returns bool?, and only an explicit true accepts PhoneNumber. Cancelling
            // or closing the dialog yields null.
            return dlg.ShowDialog() == true ? dlg.PhoneNumber : null;
        }

        // ─── النَّواة المُشتركة ──────────────────────────────────────

        private static async Task<bool> SendCoreAsync(
            Action<string> generatePdf,
            string fileName,
            string caption,
            string phone,
            Window owner)
        {
            // A blank phone shows a warning and returns false before any temp file is created.
            if (string.IsNullOrWhiteSpace(phone))
            {
                DialogHelper.ShowWarning("رَقم الهاتف مَطلوب", "تحذير");
                return false;
            }

            // Declared outside the try for the same reason as in the multi-recipient method: the
            // finally block needs the path.
            string pdfPath = null;
            try
            {
                pdfPath = Path.Combine(Path.GetTempPath(), $"torromex_{Guid.NewGuid():N}.pdf");
                await Task.Yield();
                // The delegate writes the PDF to the path. Any exception it throws lands in the
                // catch below and becomes an error dialog with false.
                generatePdf(pdfPath);

                if (!File.Exists(pdfPath))
                {
                    DialogHelper.ShowError("فَشِل تَوليد ملف PDF", "خطأ");
                    return false;
                }

                // The phone is trimmed, as in the multi-recipient method.
                // The error code is used only when ok is false.
                var (ok, error) = await WhatsAppService.Instance.SendDocumentDirectAsync(
                    phone.Trim(), pdfPath, caption, fileName).ConfigureAwait(true);

                if (ok)
                {
                    DialogHelper.ShowInfo("✓ أُرسل بنجاح إلى " + phone, "معلومات");
                    return true;
                }
                else
                {
                    // TranslateError turns the service's code into the message shown here.
                    DialogHelper.ShowError(TranslateError(error), "خطأ");
                    return false;
                }
            }
            catch (Exception ex)
            {
                DialogHelper.ShowError("خطأ في الإرسال:\n" + ex.Message, "خطأ");
                return false;
            }
            finally
            {
                // Same swallowed cleanup as the multi-recipient method. It runs after every return
                // above, including the early missing-file one.
                try { if (pdfPath != null && File.Exists(pdfPath)) File.Delete(pdfPath); }
                catch { /* تَنظيف مُؤقَّت بِدون تأثير */ }
            }
        }

        // ─── بِناء نَصّ الـCaption ──────────────────────────────────

        private static string BuildSaleCaption(Sale sale)
        {
            // الـSale.PaymentMethod قِيمة عَربية ثابتة مِن صَفحة البَيع: "نقدي" | "آجل" | "خدمات" | "متعدد"
            // نُترجمها إلى نَص ودود لِلزَّبون بَدل عَرض القِيمة الخَام.
            var payMethod = sale.PaymentMethod switch
            {
                "نقدي"  => "نَقداً ✓",
                "آجل"   => "آجلاً (دَين)",
                "خدمات" => "خدمات: " + sale.Service?.Name,
                "متعدد" => "دَفع مُتعدِّد",
                _       => sale.PaymentMethod ?? "—"
            };
            // Prefers the linked Customer's name and falls back to the free-text CustomerName.
            // When both are blank, the customer line is left out of the caption.
            var custName = sale.Customer?.Name ?? sale.CustomerName;
            // Asterisks around the title render as bold in WhatsApp. Amounts here use two
            // decimals.
            return
                "🧾 *فاتورة بَيع*\n\n" +
                (string.IsNullOrWhiteSpace(custName) ? "" : "• الزَّبون: " + custName + "\n") +
                $"• رَقم الفاتورة: {sale.InvoiceNumber}\n" +
                $"• التاريخ: {sale.SaleDate:yyyy-MM-dd HH:mm}\n" +
                $"• الإجمالي: {sale.TotalAmount:N2} د.ل\n" +
                $"• الدَّفع: {payMethod}\n\n" +
                "شُكراً لِتَعامُلِكُم مَعَنا — منظومة المنارة";
        }

        private static string BuildReturnCaption(Return ret)
        {
            // Same name fallback as the sale caption: linked customer first, then CustomerName,
            // and no line if both are blank.
            var custName = ret.Customer?.Name ?? ret.CustomerName;
            return
                "↩️ *فاتورة مَرتجع*\n\n" +
                (string.IsNullOrWhiteSpace(custName) ? "" : "• الزَّبون: " + custName + "\n") +
                $"• رَقم المَرتجع: {ret.ReturnNumber}\n" +
                $"• التاريخ: {ret.ReturnDate:yyyy-MM-dd HH:mm}\n" +
                $"• المبلغ المُسترَدّ: {ret.TotalAmount:N2} د.ل\n\n" +
                "منظومة المنارة";
        }

        /// <summary>
        /// The supplier line appears only when the Supplier navigation is non-null. PaymentMethod
        /// is printed raw, without the mapping the sale caption applies.
        /// </summary>
        private static string BuildPurchaseCaption(Purchase p)
        {
            return
                "🛒 *فاتورة شِراء*\n\n" +
                (p.Supplier != null ? "• المُورِّد: " + p.Supplier.Name + "\n" : "") +
                $"• رَقم الفاتورة: {p.PurchaseNumber}\n" +
                $"• التاريخ: {p.PurchaseDate:yyyy-MM-dd HH:mm}\n" +
                $"• الإجمالي: {p.TotalAmount:N3} د.ل\n" +
                $"• الدَّفع: {p.PaymentMethod}\n\n" +
                "منظومة المنارة";
        }

        /// <summary>
        /// Same layout as the purchase caption but with no payment line. The amount uses three
        /// decimals.
        /// </summary>
        private static string BuildPurchaseReturnCaption(PurchaseReturn r)
        {
            return
                "↩️ *مَرتجع شِراء*\n\n" +
                (r.Supplier != null ? "• المُورِّد: " + r.Supplier.Name + "\n" : "") +
                $"• رَقم المَرتجع: {r.ReturnNumber}\n" +
                $"• التاريخ: {r.ReturnDate:yyyy-MM-dd HH:mm}\n" +
                $"• المبلغ: {r.TotalAmount:N3} د.ل\n\n" +
                "منظومة المنارة";
        }

        /// <summary>
        /// isCustomer chooses the title and party label independently of the transaction type. An
        /// old-debt entry overrides the title and amount label whatever isCustomer is.
        /// </summary>
        internal static string BuildPaymentCaption(CustomerTransaction t, string partyName, decimal remaining, bool isCustomer)
        {
            // The old-debt type is matched in both its Arabic and English spellings. For example,
            // TransactionType "Old Debt" produces the old-debt title and the recorded-debt label.
            var isOldDebt = t.TransactionType == "دين قديم" || t.TransactionType == "Old Debt";
            string title = isOldDebt
                ? "📝 *تَسجيل دَين قَديم*"
                : (isCustomer ? "✅ *إيصال سَداد*" : "✅ *إيصال دَفع*");
            string amountLabel = isOldDebt ? "قِيمة الدَّين المُسجَّل" : "المَبلغ المُسدَّد";
            string partyLabel = isCustomer ? "الزَّبون" : "المُورِّد";
            // PaymentRemaining.Of(remaining).Caption is concatenated with no separator of its own,
            // directly between the amount line and the footer.
            return $"{title}\n\n" +
                   $"• {partyLabel}: {partyName}\n" +
                   $"• رَقم الإيصال: {t.TransactionNumber}\n" +
                   $"• التاريخ: {t.TransactionDate:yyyy-MM-dd HH:mm}\n" +
                   $"• {amountLabel}: {t.Amount:N2} د.ل\n" +
                   PaymentRemaining.Of(remaining).Caption +
                   "منظومة المنارة";
        }

        /// <summary>
        /// Same logic as the CustomerTransaction overload. Only the non-debt supplier title and the
        /// paid-amount label differ.
        /// </summary>
        internal static string BuildPaymentCaption(SupplierTransaction t, string partyName, decimal remaining, bool isCustomer)
        {
            var isOldDebt = t.TransactionType == "دين قديم" || t.TransactionType == "Old Debt";
            string title = isOldDebt
                ? "📝 *تَسجيل دَين قَديم*"
                : (isCustomer ? "✅ *إيصال سَداد*" : "✅ *إيصال دَفع لِلمُورِّد*");
            string amountLabel = isOldDebt ? "قِيمة الدَّين المُسجَّل" : "المَبلغ المَدفوع";
            string partyLabel = isCustomer ? "الزَّبون" : "المُورِّد";
            return $"{title}\n\n" +
                   $"• {partyLabel}: {partyName}\n" +
                   $"• رَقم الإيصال: {t.TransactionNumber}\n" +
                   $"• التاريخ: {t.TransactionDate:yyyy-MM-dd HH:mm}\n" +
                   $"• {amountLabel}: {t.Amount:N2} د.ل\n" +
                   PaymentRemaining.Of(remaining).Caption +
                   "منظومة المنارة";
        }

        // ─── مُساعِدات ───────────────────────────────────────────────

        private static string BuildFileName(string label, string number, int id)
        {
            // The document number is preferred over the id. For example, label فاتورة with a null
            // number and id 57 gives فاتورة-57.pdf.
            var safe = string.IsNullOrWhiteSpace(number) ? id.ToString() : number;
            return label + "-" + SafeName(safe) + ".pdf";
        }

        private static string SafeName(string s)
        {
            // Null or empty input becomes "doc". A whitespace-only name is not caught here and
            // passes through unchanged.
            if (string.IsNullOrEmpty(s)) return "doc";
            // Every character invalid in a file name becomes a hyphen, e.g. "A/B:1" turns into
            // "A-B-1".
            foreach (var c in Path.GetInvalidFileNameChars())
                s = s.Replace(c, '-');
            // Longer results are cut to their first 60 characters.
            return s.Length > 60 ? s[..60] : s;
        }

        /// <summary>
        /// Local time to the minute, so names built within the same minute are identical.
        /// </summary>
        private static string Suffix() => DateTime.Now.ToString("yyyyMMdd-HHmm");

        /// <summary>
        /// Each known code is accepted in both its upper-case and lower-case spelling. A null code
        /// gets a generic message, and any other code is passed to the service's DescribeError.
        /// </summary>
        private static string TranslateError(string error) => error switch
        {
            "NOT_READY" or "whatsapp_not_ready"            => "خَدمة الواتساب غير جاهزة — تَأكَّد من ربط الجلسة من الإعدادات",
            "NOT_ON_WHATSAPP" or "phone_not_on_whatsapp"   => "هذا الرَّقم غير مُسجَّل في واتساب",
            "INVALID_PHONE" or "invalid_phone"             => "صيغة رَقم الهاتف غير صَحيحة",
            "phone_required"                               => "يَجب تَوفير رَقم هاتف صَالح",
            "file_not_found"                               => "ملف PDF غير مَوجود",
            "timeout"                                      => "انتَهَت المُهلة — حاوِل مَرَّة أُخرى",
            null                                           => "تَعذَّر الإرسال (سَبَب غير مَعروف)",
            _                                              => WhatsAppService.Instance.DescribeError(error, null)
        };
    }
}
