/*
 * Opens the shared transaction dialog in record-only mode, preset with the document's party, total
 * and current payment, and turns what the accountant picks into a PaymentPick. Pick chains Build,
 * the test hook, ShowDialog and Read, and Build and Read can also be called on their own. Method
 * names pass through DocumentEditPlanner.NormalizeMethod both when preselecting and when reading,
 * so both sides use the same form.
 */
using System.Windows;
using pos_app.Models;
using pos_app.Shared.Enums;
using pos_app.Shared.Helpers;
using pos_app.Shared.Services.DocumentEdit;
using pos_app.Shared.Services.PurchaseEdit;

namespace pos_app.Shared.Dialogs.DocumentEdit;

/// <summary>
/// يفتح حوار المعاملة في وضع التسجيل فقط ليختار المحاسب طريقة دفع جديدة
/// لمستند يُعدَّل.
/// </summary>
public static class PaymentChangePicker
{
    /// <summary>
    /// يتيح للاختبارات فحص الحوار قبل عرضه.
    /// </summary>
    internal static Action<TransactionDialog>? BeforeShowForTest { get; set; }

    /// <summary>
    /// يعرض واجهة تغيير الطريقة ويعيد النتيجة، أو فارغ عند الإلغاء.
    /// </summary>
    public static PaymentPick? Pick(PaymentPickRequest request, Window owner)
    {
        var dialog = Build(request);
        dialog.Owner = owner;
        BeforeShowForTest?.Invoke(dialog);
        return dialog.ShowDialog() == true ? Read(dialog) : null;
    }

    /// <summary>
    /// يبني الحوار في وضع التسجيل فقط، مع الطرف والإجمالي والطريقة الحالية
    /// مختارةً مسبقًا.
    /// </summary>
    internal static TransactionDialog Build(PaymentPickRequest request)
    {
        // Only Purchase and PurchaseReturn get a supplier party; every other kind is handled as a
        // customer document, and any string other than Sale, SaleReturn or Purchase maps to
        // TransactionType.PurchaseReturn.
        bool party = request.Kind is "Purchase" or "PurchaseReturn";
        var type = request.Kind switch
        {
            "Sale" => TransactionType.Sale,
            "SaleReturn" => TransactionType.Return,
            "Purchase" => TransactionType.Purchase,
            _ => TransactionType.PurchaseReturn,
        };

        // A missing PartyId becomes supplier Id 0 and a missing name an empty string.
        var dialog = party
            ? new TransactionDialog(type, new Supplier { Id = request.PartyId ?? 0, Name = request.PartyName ?? string.Empty })
            : new TransactionDialog(type);

        dialog.RecordOnly = true;
        // A customer already on the document is fixed; without one, AttachCustomerId is only
        // suggested and can still be changed.
        if (!party)
        {
            // زبون المستند ثابت إن وُجد، وإلا يُقترح الزبون المرفق.
            if (request.PartyId.HasValue)
                dialog.FixedCustomer = new Customer
                {
                    Id = request.PartyId.Value,
                    Name = request.PartyName ?? string.Empty,
                    Phone = request.PartyPhone
                };
            else
                dialog.PreselectCustomerId = request.AttachCustomerId;
        }

        dialog.Title = "تغيير طريقة الدفع";
        dialog.ConfirmButton.Content = "اختيار";
        // Supplier totals use three decimals with invariant culture, e.g. 1234.5 becomes
        // "1,234.500"; customer totals go through NumberHelper.
        dialog.TotalAmountLabel.Text = party
            ? $"المبلغ الإجمالي: {request.Total.ToString("N3", System.Globalization.CultureInfo.InvariantCulture)} د.ل"
            : NumberHelper.FormatInvoiceTotal(request.Total);
        // The numeric total is passed separately from the label, which only sets display text.
        dialog.SetTotalAmount(request.Total);

        // الطريقة الحالية تُختار مسبقًا.
        dialog.PreselectPayment(
            DocumentEditPlanner.NormalizeMethod(request.Start.Method),
            request.Start.Cash, request.Start.Credit, request.Start.Service, request.Start.ServiceId);
        return dialog;
    }

    /// <summary>
    /// يقرأ الطريقة والمبالغ والزبون المختار؛ الخدمة تُقرأ فقط إن كان لها مبلغ.
    /// </summary>
    internal static PaymentPick Read(TransactionDialog dialog)
    {
        // With ServiceAmount 0 both the service id and name stay null, even if a service is
        // selected in the dialog.
        bool service = dialog.ServiceAmount > 0m;
        // The customer id and name are null when no customer is selected.
        return new PaymentPick(
            new PaymentChange
            {
                Method = DocumentEditPlanner.NormalizeMethod(dialog.SelectedPaymentMethod),
                Cash = dialog.CashAmount,
                Credit = dialog.CreditAmount,
                Service = dialog.ServiceAmount,
                ServiceId = service ? dialog.SelectedService?.Id : null,
                ServiceName = service ? dialog.SelectedService?.Name : null
            },
            dialog.SelectedCustomer?.Id,
            dialog.SelectedCustomer?.Name);
    }
}
