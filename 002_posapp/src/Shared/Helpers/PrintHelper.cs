/*
 * Turns sales, returns, purchases and payment transactions into print requests. Each public entry
 * point checks its input, builds a PrintJob with a document name, a printer name and a rule for
 * choosing the printer, then awaits PrintDoor.PrintAsync and passes the result to
 * PrintDoor.Announce. The job's Send callback is where the visuals are built and handed to the
 * PrintTarget, so nothing is drawn until a target has been chosen. Manual prints use the
 * NamedOrAsk rule. Auto-prints after saving use Named or NamedOrDefault and can be started without
 * being awaited. The Create*Visual methods return the same visuals for on-screen preview.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using pos_app.Models;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers
{
    /// <summary>
    /// One print request, described rather than carried out. It carries
    /// everything needed to place this request in the queue.
    /// </summary>
    public sealed class PrintJob
    {
        /// <summary>
        /// Title of the job; the same string is also passed to the target when the pages are sent.
        /// </summary>
        public string DocumentName = "";
        /// <summary>
        /// Printer name from settings; an empty string means none was configured, and Rule then
        /// decides what happens.
        /// </summary>
        public string Printer = "";
        /// <summary>
        /// Defaults to NamedOrAsk, the rule every manual print in this helper uses.
        /// </summary>
        public PrinterRule Rule = PrinterRule.NamedOrAsk;
        public int Copies;

        /// <summary>
        /// Defaults to a no-op, so invoking Send on a job that never set it does nothing instead of
        /// throwing on null.
        /// </summary>
        public System.Action<PrintTarget> Send = _ => { };

        public PrintJob()
        {
        }
    }

    /// <summary>
    /// What became of one request. The name of the printer that was used comes
    /// back with it, because when the request was left to the printer by default
    /// that is the only way anyone knows where the paper came out.
    /// </summary>
    public sealed record PrintResult(PrintOutcome Outcome, string Printer = "", string Reason = "")
    {
        /// <summary>
        /// True only for PrintOutcome.Printed; every other outcome counts as not printed.
        /// </summary>
        public bool Printed => Outcome == PrintOutcome.Printed;
        /// <summary>
        /// Init-only and separate from the positional parameters, so it stays 0 unless set with an
        /// initializer.
        /// </summary>
        public int Copies { get; init; }
    }

    /// <summary>
    /// Abstract source of printer queues: lists queue names, gives the default queue's name and
    /// opens a queue by name. Dispose does nothing unless a subclass overrides it.
    /// </summary>
    internal abstract class PrintSpool : IDisposable
    {
        public abstract IReadOnlyList<string> Names();
        public abstract string DefaultName();
        public abstract PrintSpoolQueue Open(string name);

        public virtual void Dispose()
        {
        }
    }

    /// <summary>
    /// One opened printer queue, exposing its status and attributes and producing a PrintTarget
    /// from print-ticket XML bytes.
    /// </summary>
    internal abstract class PrintSpoolQueue
    {
        public abstract string Name { get; }
        public abstract System.Printing.PrintQueueStatus Status { get; }
        public abstract int Attributes { get; }
        public abstract bool Patient { get; }
        public abstract PrintTarget Target(byte[] ticketXml);
        /// <summary>
        /// Null unless a subclass overrides it.
        /// </summary>
        public virtual int? MaxCopies => null;
    }

    public static class PrintHelper
    {
        /// <summary>
        /// When set, every auto-print call skips real printing and returns what this callback
        /// returns. It receives a key of kind, number and print type, for example
        /// "sale:1001:Thermal".
        /// </summary>
        internal static Func<string, bool> SelfTestPrint;

        /// <summary>
        /// Success message passed to Announce for manual prints; auto-prints pass null instead.
        /// </summary>
        private const string Printed = "تمت الطباعة بنجاح";

        public static Task<bool> PrintSaleInvoiceAsync(Sale sale)
        {
            // A null document is reported through an error dialog and yields false without
            // building a job.
            if (sale == null)
                return Nothing("لا توجد فاتورة للطباعة");
            return Manual(A4Printer(), "فاتورة - " + sale.InvoiceNumber,
                (t, name) => t.Pages(A4InvoiceBuilder.CreateInvoicePages(sale), name, false));
        }

        public static Task<bool> PrintThermalReceiptAsync(Sale sale)
        {
            if (sale == null)
                return Nothing("لا توجد فاتورة للطباعة");
            return Manual(ThermalPrinter(), "إيصال - " + sale.InvoiceNumber,
                (t, name) => t.Page(CreateThermalReceiptVisual(sale), name));
        }

        public static Task<bool> PrintReturnInvoiceAsync(Return returnRecord)
        {
            if (returnRecord == null)
                return Nothing("لا توجد فاتورة مرتجع للطباعة");
            return Manual(A4Printer(), "فاتورة مرتجع - " + returnRecord.ReturnNumber,
                (t, name) => t.Pages(A4InvoiceBuilder.CreateReturnInvoicePages(returnRecord), name, false));
        }

        public static Task<bool> PrintThermalReturnReceiptAsync(Return returnRecord)
        {
            if (returnRecord == null)
                return Nothing("لا توجد فاتورة مرتجع للطباعة");
            return Manual(ThermalPrinter(), "إيصال مرتجع - " + returnRecord.ReturnNumber,
                (t, name) => t.Page(CreateThermalReturnReceiptVisual(returnRecord), name));
        }

        public static Task<bool> PrintPurchaseInvoiceAsync(Purchase purchase)
        {
            if (purchase == null)
                return Nothing("لا توجد فاتورة مشتريات للطباعة");
            return Manual(A4Printer(), "فاتورة مشتريات - " + purchase.PurchaseNumber,
                (t, name) => t.Pages(A4PurchaseInvoiceBuilder.CreateInvoicePages(purchase), name, false));
        }

        public static Task<bool> PrintPurchaseReturnInvoiceAsync(PurchaseReturn purchaseReturn)
        {
            if (purchaseReturn == null)
                return Nothing("لا توجد فاتورة مرتجع مشتريات للطباعة");
            return Manual(A4Printer(), "فاتورة مرتجع مشتريات - " + purchaseReturn.ReturnNumber,
                (t, name) => t.Pages(A4PurchaseReturnInvoiceBuilder.CreateInvoicePages(purchaseReturn), name, false));
        }

        public static Task<bool> PrintCustomerPaymentReceiptAsync(CustomerTransaction transaction, Customer customer, decimal remainingDebt)
        {
            if (transaction == null || customer == null)
                return Nothing("بيانات الإيصال غير مكتملة");
            return Manual(ThermalPrinter(), "إيصال - " + transaction.TransactionNumber,
                (t, name) => t.Page(CreateCustomerPaymentReceiptVisual(transaction, customer, remainingDebt), name));
        }

        public static Task<bool> PrintSupplierPaymentReceiptAsync(SupplierTransaction transaction, Supplier supplier, decimal remainingDebt)
        {
            if (transaction == null || supplier == null)
                return Nothing("بيانات الإيصال غير مكتملة");
            return Manual(ThermalPrinter(), "إيصال - " + transaction.TransactionNumber,
                (t, name) => t.Page(CreateSupplierPaymentReceiptVisual(transaction, supplier, remainingDebt), name));
        }

        /// <summary>
        /// Settings are loaded again on every call, so a printer changed in settings applies to the
        /// next print. A null name becomes "".
        /// </summary>
        private static string A4Printer() => SettingsService.Load().Print.A4Printer ?? "";

        private static string ThermalPrinter() => SettingsService.Load().Print.ThermalPrinter ?? "";

        /// <summary>
        /// Shows the error, then returns an already completed false task, so awaiting callers get
        /// false without any print attempt.
        /// </summary>
        private static Task<bool> Nothing(string message)
        {
            DialogHelper.ShowError(message, "خطأ");
            return Task.FromResult(false);
        }

        /// <summary>
        /// Shared path for all manual prints. It wraps send so the target also receives the
        /// document name, and it returns Announce's verdict, not the raw PrintResult.
        /// </summary>
        private static async Task<bool> Manual(string printer, string documentName, Action<PrintTarget, string> send)
        {
            var result = await PrintDoor.PrintAsync(new PrintJob
            {
                DocumentName = documentName,
                Printer = printer,
                Rule = PrinterRule.NamedOrAsk,
                Send = target => send(target, documentName)
            });
            // Manual context with the success message and no document label. The auto-print paths
            // do the reverse.
            return PrintDoor.Announce(result, PrintContext.Manual, Printed, null);
        }

        public static UIElement CreateA4InvoiceVisual(Sale sale)
            => CreatePagesPreview(A4InvoiceBuilder.CreateInvoicePages(sale));

        public static Grid CreateThermalReceiptVisual(Sale sale)
            => ThermalReceiptBuilder.CreateReceipt(sale);

        public static UIElement CreateA4ReturnInvoiceVisual(Return returnRecord)
            => CreatePagesPreview(A4InvoiceBuilder.CreateReturnInvoicePages(returnRecord));

        public static Grid CreateThermalReturnReceiptVisual(Return returnRecord)
            => ThermalReceiptBuilder.CreateReturnReceipt(returnRecord);

        public static UIElement CreateA4PurchaseInvoiceVisual(Purchase purchase)
            => CreatePagesPreview(A4PurchaseInvoiceBuilder.CreateInvoicePages(purchase));

        public static UIElement CreateA4PurchaseReturnInvoiceVisual(PurchaseReturn purchaseReturn)
            => CreatePagesPreview(A4PurchaseReturnInvoiceBuilder.CreateInvoicePages(purchaseReturn));

        public static Grid CreateCustomerPaymentReceiptVisual(CustomerTransaction transaction, Customer customer, decimal remainingDebt)
        {
            // Wide paper uses PaymentReceiptBuilder; narrow thermal paper uses
            // ThermalReceiptsExtra. The supplier receipt below makes the same choice.
            if (!Printing.Theme.ThermalPaper.IsNarrow)
                return PaymentReceiptBuilder.CreateCustomerReceipt(transaction, customer, remainingDebt);
            return ThermalReceiptsExtra.CustomerPaymentReceipt(transaction, customer, remainingDebt);
        }

        public static Grid CreateSupplierPaymentReceiptVisual(SupplierTransaction transaction, Supplier supplier, decimal remainingDebt)
        {
            if (!Printing.Theme.ThermalPaper.IsNarrow)
                return PaymentReceiptBuilder.CreateSupplierReceipt(transaction, supplier, remainingDebt);
            return ThermalReceiptsExtra.SupplierPaymentReceipt(transaction, supplier, remainingDebt);
        }

        /// <summary>
        /// Combines A4 pages into one element for preview. A single page is returned as it is.
        /// </summary>
        private static UIElement CreatePagesPreview(List<Grid> pages)
        {
            // An empty list skips this branch and the loop, giving an empty StackPanel.
            if (pages.Count == 1)
                return pages[0];

            var panel = new StackPanel();
            for (int i = 0; i < pages.Count; i++)
            {
                panel.Children.Add(pages[i]);
                // Separators go only between pages, so 3 pages give 5 children: page, bar, page,
                // bar, page.
                if (i < pages.Count - 1)
                {
                    panel.Children.Add(new Border
                    {
                        Height = 20,
                        Background = new SolidColorBrush(Color.FromRgb(200, 200, 200)),
                        Margin = new Thickness(0, 5, 0, 5)
                    });
                }
            }
            return panel;
        }

        /// <summary>
        /// Fire-and-forget wrapper: true means printing was started, not that it succeeded. The
        /// async task is discarded, so the result and any error are left to the Announce call
        /// inside it.
        /// </summary>
        public static bool AutoPrintSaleInvoice(Sale sale, string printType)
        {
            // A sale with null or empty Items is never printed, even automatically.
            if (sale == null || sale.Items == null || !sale.Items.Any())
                return false;
            // The test hook is checked here and again inside the async method, so it takes effect
            // on either entry point.
            if (SelfTestPrint != null)
                return SelfTestPrint("sale:" + sale.InvoiceNumber + ":" + printType);
            _ = AutoPrintSaleInvoiceAsync(sale, printType);
            return true;
        }

        public static async Task<bool> AutoPrintSaleInvoiceAsync(Sale sale, string printType)
        {
            if (sale == null || sale.Items == null || !sale.Items.Any())
                return false;
            if (SelfTestPrint != null)
                return SelfTestPrint("sale:" + sale.InvoiceNumber + ":" + printType);

            var print = SettingsService.Load().Print;
            // Only the exact string "Thermal" chooses the receipt. Any other value, including null
            // or "thermal", prints A4 pages.
            var job = printType == "Thermal"
                ? AutoThermal(print, "إيصال - " + sale.InvoiceNumber,
                    () => ThermalReceiptBuilder.CreateReceipt(sale))
                : AutoA4(print, "فاتورة - " + sale.InvoiceNumber,
                    () => A4InvoiceBuilder.CreateInvoicePages(sale));
            var result = await PrintDoor.PrintAsync(job);
            // Uses the SavedSale context and a label naming the invoice, and passes no success
            // message.
            return PrintDoor.Announce(result, PrintContext.SavedSale, null, PrintDoor.SaleLabel(sale.InvoiceNumber));
        }

        public static bool AutoPrintReturnInvoice(Return returnRecord, string printType)
        {
            // Same guard and test hook as the sale path, with the "return:" key prefix.
            if (returnRecord == null || returnRecord.Items == null || !returnRecord.Items.Any())
                return false;
            if (SelfTestPrint != null)
                return SelfTestPrint("return:" + returnRecord.ReturnNumber + ":" + printType);
            _ = AutoPrintReturnInvoiceAsync(returnRecord, printType);
            return true;
        }

        public static async Task<bool> AutoPrintReturnInvoiceAsync(Return returnRecord, string printType)
        {
            if (returnRecord == null || returnRecord.Items == null || !returnRecord.Items.Any())
                return false;
            if (SelfTestPrint != null)
                return SelfTestPrint("return:" + returnRecord.ReturnNumber + ":" + printType);

            // Settings are read once, then passed to the job builders, so both branches use the
            // same snapshot.
            var print = SettingsService.Load().Print;
            var job = printType == "Thermal"
                ? AutoThermal(print, "إيصال مرتجع - " + returnRecord.ReturnNumber,
                    () => ThermalReceiptBuilder.CreateReturnReceipt(returnRecord))
                : AutoA4(print, "فاتورة مرتجع - " + returnRecord.ReturnNumber,
                    () => A4InvoiceBuilder.CreateReturnInvoicePages(returnRecord));
            var result = await PrintDoor.PrintAsync(job);
            return PrintDoor.Announce(result, PrintContext.SavedReturn, null, PrintDoor.ReturnLabel(returnRecord.ReturnNumber));
        }

        private static PrintJob AutoThermal(PrintSettings print, string documentName, Func<Grid> build)
        {
            // The visual factory is called only when Send runs, so the receipt is built after a
            // target exists.
            return new PrintJob
            {
                DocumentName = documentName,
                Printer = string.IsNullOrEmpty(print.ThermalPrinter)
                    ? print.DefaultPrinter ?? ""
                    : print.ThermalPrinter,
                Rule = PrinterRule.Named,
                Send = target => target.Receipt(build(), documentName, null)
            };
        }

        private static PrintJob AutoA4(PrintSettings print, string documentName, Func<List<Grid>> build)
        {
            return new PrintJob
            {
                DocumentName = documentName,
                Printer = print.A4Printer ?? "",
                Rule = PrinterRule.NamedOrDefault,
                Send = target => target.Pages(build(), documentName, true)
            };
        }
    }
}
