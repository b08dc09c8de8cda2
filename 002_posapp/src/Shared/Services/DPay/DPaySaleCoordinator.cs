/*
 * Records a wallet payment locally before and during invoice creation. RecordCharge writes a
 * "Charged" vault entry keyed by the trimmed transaction id as soon as a charge succeeds.
 * CommitAsync later builds a "Confirmed" entry for the same reference, merging what the vault
 * already holds, writes it, and then tries to create the sale up to three times. On success the
 * vault entry is deleted. On failure the entry is updated with the attempt count, the error and
 * the next retry time, and it is flagged for review when the rejection is permanent or the amounts
 * disagree. Both paths reserve the reference through DPayEmergencyVault, and CommitAsync always
 * ends its reservation in its finally block.
 */
using pos_app.Models;
using Microsoft.Extensions.DependencyInjection;

namespace pos_app.Shared.Services.DPay;

/// <summary>
/// منسّق قبض ادفع لي وحفظ الفاتورة (مساران منفصلان):
///
/// ① الخصم: <see cref="RecordCharge"/> يسجّل الخصم الناجح في خزنة الطوارئ قبل الحفظ،
/// ويحجز رقم العملية حتى يُحفظ أو يُحرَّر عبر <see cref="ReleaseCharge"/>.
///
/// ② الحفظ: <see cref="CommitAsync"/> ثلاث محاولات، ثم خزنة الطوارئ للملاحقة المستمرّة،
/// أو «تحتاج مراجعة» عند رفضٍ دائم أو تعارض في المبالغ.
/// </summary>
public static class DPaySaleCoordinator
{
    /// <summary>
    /// تأخيرات الحفظ (للاختبارات فقط — <c>null</c> في الإنتاج = <c>{0, 2000, 5000}</c>).
    /// </summary>
    internal static int[]? DelaysOverrideMs;

    // ══════════════════════ خصم ══════════════════════

    /// <summary>سياق الخصم الذي تبنى عليه الخزنة (إجمالي/خصم/زبون).</summary>
    public sealed class ChargeContext
    {
        /// <summary>
        /// Only these four values reach the vault entry. A null context leaves items empty,
        /// discount zero and customer null, and the total falls back to the charged amount.
        /// </summary>
        public IReadOnlyList<SaleItem> Items { get; init; } = Array.Empty<SaleItem>();
        public decimal DiscountAmount { get; init; }
        public decimal TotalAmount { get; init; }
        public int? CustomerId { get; init; }
    }

    /// <summary>بيانات خصمٍ ناجح للتسجيل.</summary>
    public sealed class Charge
    {
        /// <summary>
        /// Describes one successful charge. TxId must be non-blank or RecordCharge rejects it.
        /// Amount is what the wallet charged, while CashAmount and CreditAmount are the other
        /// tenders of the same sale.
        /// </summary>
        public long? SessionId { get; init; }
        public string TxId { get; init; } = "";
        public string? Identifier { get; init; }
        public decimal Amount { get; init; }
        public decimal? GatewayAmount { get; init; }
        public string Gateway { get; init; } = "";
        public int? ServiceId { get; init; }
        public decimal CashAmount { get; init; }
        public decimal CreditAmount { get; init; }
    }

    // ══════════════════════ حفظ ══════════════════════

    public class SaveRequest
    {
        /// <summary>
        /// Must be non-blank. CommitAsync trims it and uses it both as the vault key and as the
        /// reference passed to CreateSaleAsync, so it must equal the TxId given to RecordCharge for
        /// the earlier entry to be loaded and merged.
        /// </summary>
        public string PaymentReference { get; set; } = "";
        public long? DPaySessionId { get; set; }
        public string? CustomerPhone { get; set; }
        public string? Gateway { get; set; }

        public IEnumerable<SaleItem> Items { get; set; } = Array.Empty<SaleItem>();
        public int? CustomerId { get; set; }
        public int? ServiceId { get; set; }
        public string? Notes { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal CashAmount { get; set; }
        public decimal CreditAmount { get; set; }
        public decimal ServiceAmount { get; set; }
        public decimal TotalAmount { get; set; }
        /// <summary>معيار المطابقة — مبلغ ادفع لي المخصوم لا طلب الزبون.</summary>
        public decimal ChargedAmount { get; set; }
        public decimal? GatewayAmount { get; set; }
        public DateTime? PaidAtLocal { get; set; }
        /// <summary><c>null</c> (الافتراضي) = المستخدم المسجَّل في الخزنة، وإلا المستخدم الحالي.</summary>
        public int? UserId { get; set; }
        public string PaymentMethod { get; set; } = "ادفع لي";
        public OilChangeInvoicePayload? OilChange { get; set; }
    }

    /// <summary>
    /// FatalEnqueueFailed means the invoice was not saved and the vault write that should have
    /// recorded it also failed.
    /// </summary>
    public enum SaveStatus
    {
        Saved,                   // ✅ حُفظت الفاتورة
        QueuedForRecovery,       // ⚠️ لم تُحفظ لكنها مسجَّلة في خزنة الطوارئ — تُلاحق حتى النجاح
        NeedsAttention,          // ⚠️ لم تُحفظ — تتطلّب تدخّلاً يدوياً (رفضٌ منطقي أو تعارض مبالغ)
        FatalEnqueueFailed,
    }

    public class Result
    {
        /// <summary>
        /// Only a Saved result carries SavedSale and SoldCards; every other status is built by Fail
        /// and carries FailureMessage instead.
        /// </summary>
        public SaveStatus Status { get; set; }
        public Sale? SavedSale { get; set; }
        /// <summary>ملخص البطاقات التي بيعت ضمن الفاتورة (من نتيجة CreateSale).</summary>
        public List<SoldCardInfo> SoldCards { get; set; } = new();
        public string? FailureMessage { get; set; }
        public string PaymentReference { get; set; } = "";
        public decimal Amount { get; set; }
    }

    /// <summary>يسجّل الخصم الناجح في الخزنة <b>قبل</b> الحفظ ويحجز رقم العملية.</summary>
    public static bool RecordCharge(ChargeContext ctx, Charge charge, out string? error)
    {
        // error is cleared first, so a true return always leaves it null. A null charge or a blank
        // TxId fails before any reservation or vault write.
        error = null;
        if (charge == null || string.IsNullOrWhiteSpace(charge.TxId))
        {
            error = "لا رقم عملية";
            return false;
        }

        // Nothing in this method ends this reservation, even when the vault write below fails;
        // ReleaseCharge ends it without writing.
        DPayEmergencyVault.TryBeginProcessing(charge.TxId);
        var items = ctx?.Items?.ToList() ?? new List<SaleItem>();
        // When ctx is present its TotalAmount is used even if it is zero; only a null ctx falls
        // back to the charged amount.
        var total = ctx?.TotalAmount ?? charge.Amount;
        // Counts the tenders with a positive amount to pick the payment-method label. A wallet
        // amount of 50 plus cash of 20 gives 2 and the multi-method label, while the wallet alone
        // gives 1 and the services label.
        var splitCtx = (charge.Amount > 0 ? 1 : 0)
                     + (charge.CashAmount > 0 ? 1 : 0)
                     + (charge.CreditAmount > 0 ? 1 : 0);

        // The entry stores the wallet amount both as ChargedAmount and as ServiceAmount. It is
        // stamped with local time and the current user id, which is 0 when no user is signed in.
        var payload = new PendingSalePayload
        {
            PaymentReference = charge.TxId.Trim(),
            DPaySessionId = charge.SessionId,
            CustomerPhone = charge.Identifier,
            Gateway = charge.Gateway,
            Stage = "Charged",
            PaidAtLocal = DateTime.Now,
            UserId = App.CurrentUser?.Id ?? 0,
            ChargedAmount = charge.Amount,
            GatewayAmount = charge.GatewayAmount,
            PaymentMethod = splitCtx > 1 ? "متعدد" : "خدمات",
            CustomerId = ctx?.CustomerId,
            ServiceId = charge.ServiceId,
            DiscountAmount = ctx?.DiscountAmount ?? 0m,
            ServiceAmount = charge.Amount,
            CashAmount = charge.CashAmount,
            CreditAmount = charge.CreditAmount,
            TotalAmount = total,
            Items = ToPendingItems(items),
        };

        // The error from TryEnqueue goes back to the caller through the out parameter. Logging is
        // wrapped so that a logging failure cannot change the result.
        if (!DPayEmergencyVault.TryEnqueue(payload, out error))
        {
            try
            {
                StartupLog.Write(
                    $"[DPayCoord] ⚠️ خزنة الخصم لم تُكتب tx={charge.TxId}: {error}");
            }
            catch { }
            return false;
        }
        return true;
    }

    /// <summary>
    /// يسجّل جلسةً لم يُتحقَّق إن خُصم مالها (انقطاع عند التأكيد ثم الإلغاء) في الخزنة
    /// بحالة <c>NeedsAttention</c> لتظهر للمدير في لوحة DPay.
    /// </summary>
    public static void RecordUnverifiedSession(long sessionId, decimal amount,
        string gateway, string? identifier)
    {
        // The reference is built from the session id, so repeated calls for one session target the
        // same reference. The entry is created with Held and NeedsAttention already set and the
        // reason filled in. A failed write is only logged, and the caller is not told.
        var payload = new PendingSalePayload
        {
            PaymentReference = $"unverified-session-{sessionId}",
            DPaySessionId = sessionId,
            CustomerPhone = identifier,
            Gateway = gateway,
            Stage = "Unverified",
            PaidAtLocal = DateTime.Now,
            UserId = App.CurrentUser?.Id ?? 0,
            ChargedAmount = amount,
            ServiceAmount = amount,
            TotalAmount = amount,
            NeedsAttention = true,
            Held = true,
            AttentionAtUtc = DateTime.UtcNow,
            AttentionReason = $"جلسة الدفع رقم {sessionId} لم يُتحقَّق إن خُصم مالها "
                + "(انقطاعٌ عند التأكيد ثم أُلغيت) — راجعها في لوحة DPay",
        };
        if (!DPayEmergencyVault.TryEnqueue(payload, out var error))
        {
            try
            {
                StartupLog.Write(
                    $"[DPayCoord] ⚠️ جلسةٌ لم يُتحقَّق منها ولم تُسجَّل session={sessionId}: {error}");
            }
            catch { }
        }
    }

    /// <summary>يحرّر حجز رقم العملية (لا يكتب في الخزنة).</summary>
    public static void ReleaseCharge(string? reference) =>
        DPayEmergencyVault.EndProcessing(reference);

    /// <summary>ينفّذ الحفظ ويربطه بخزنة الطوارئ إن تعذّر.</summary>
    public static async Task<Result> CommitAsync(SaveRequest req)
    {
        // A null request or a blank reference throws before any reservation is taken, so these
        // errors never leave a reference reserved.
        if (req == null) throw new ArgumentNullException(nameof(req));
        if (string.IsNullOrWhiteSpace(req.PaymentReference))
            throw new ArgumentException("PaymentReference is required", nameof(req));

        // Trimmed like the TxId in RecordCharge, so both paths use the same vault key.
        var reference = req.PaymentReference.Trim();
        var itemsList = req.Items?.ToList() ?? new List<SaleItem>();

        // The reservation covers the whole commit, including the retry waits, and the finally
        // block ends it even when an exception escapes.
        DPayEmergencyVault.TryBeginProcessing(reference);
        try
        {
            // ادمج ما في الخزنة إن وُجد (يحفظ DPaySessionId وCustomerPhone)
            var existingEntry = DPayEmergencyVault.Load(reference);
            var existing = existingEntry?.Payload;

            // Request values take priority and the vault entry fills the gaps;
            // BuildConfirmedPayload holds the fallbacks.
            var payload = BuildConfirmedPayload(req, itemsList, existing);

            // ══ طبقة أمان نهائية: تعارض المبالغ ══
            // لا نحاول الحفظ أبداً، نطلب الحل اليدوي فوراً
            var mismatch = DPayRecoveryRules.AmountMismatch(
                payload.ChargedAmount, payload.ServiceAmount, payload.GatewayAmount);
            // A mismatch returns before any save attempt. The entry is written held and needing
            // attention. If that write fails, the status becomes FatalEnqueueFailed and the write
            // error is appended to the mismatch text.
            if (mismatch != null)
            {
                payload.NeedsAttention = true;
                payload.Held = true;
                payload.AttentionReason = mismatch;
                payload.AttentionAtUtc = DateTime.UtcNow;
                var enqOK = DPayEmergencyVault.TryWrite(payload, out var enqErr);
                try
                {
                    StartupLog.Write($"[DPayCoord] ⚠️ مبلغٌ لا يطابق tx={reference}: {mismatch}");
                }
                catch { }
                return Fail(
                    enqOK ? SaveStatus.NeedsAttention : SaveStatus.FatalEnqueueFailed,
                    enqOK ? mismatch : mismatch + " — " + enqErr,
                    reference, payload.ChargedAmount);
            }

            // اكتب الخزنة قبل أي محاولة حفظ حتى يبقى أثر الخصم حتى لو انقطعت الكهرباء بين الخطوات.
            if (!DPayEmergencyVault.TryWrite(payload, out var vaultErr))
            {
                // A failed early write does not stop the save attempts. Its error stays in
                // vaultErr and is reported only if the final write also fails.
                try
                {
                    StartupLog.Write(
                        $"[DPayCoord] FATAL-ish: Vault write failed tx={reference}: {vaultErr}");
                }
                catch { }
            }

            // Each element is the wait before one attempt, so the default makes three attempts: at
            // once, after 2 s, then after 5 s more, about 7 s of waiting at worst. An empty
            // override makes no attempt, leaves lastError null and ends as QueuedForRecovery when
            // the final write succeeds.
            int[] delaysMs = DelaysOverrideMs ?? new[] { 0, 2000, 5000 };

            string? lastError = null;
            var permanent = false;
            var attempts = 0;
            for (var attempt = 0; attempt < delaysMs.Length; attempt++)
            {
                if (delaysMs[attempt] > 0)
                {
                    // After ConfigureAwait(false) the rest of the method may run on a thread-pool
                    // thread instead of the UI thread.
                    await Task.Delay(delaysMs[attempt]).ConfigureAwait(false);
                }

                attempts++;
                SaleResult? saved = null;
                try
                {
                    // A new DI scope per attempt gives each attempt its own scoped services.
                    // Whatever a failed attempt left in them is disposed with its scope and not
                    // reused.
                    using var scope = App.ServiceProvider.CreateScope();
                    var salesService = scope.ServiceProvider.GetRequiredService<ISalesService>();
                    var result = await salesService.CreateSaleAsync(
                            itemsList,
                            req.PaymentMethod,
                            req.CustomerId,
                            req.ServiceId,
                            req.Notes,
                            req.DiscountAmount,
                            req.CashAmount,
                            req.CreditAmount,
                            req.ServiceAmount,
                            req.OilChange,
                            reference).ConfigureAwait(false);
                    // A success flag without a Sale counts as a failure. An empty message is
                    // replaced by a generic text, so lastError is never blank after a returned
                    // failure.
                    if (result.Success && result.Sale != null)
                        saved = result;
                    else
                        lastError = string.IsNullOrWhiteSpace(result.Message)
                            ? "فَشَل حِفظ الفاتورة (سَبَب غَير مَعروف)"
                            : result.Message;
                }
                catch (Exception ex)
                {
                    // The inner exception's message is preferred when there is one, since wrapper
                    // exceptions often carry only a general message.
                    lastError = ex.InnerException?.Message ?? ex.Message;
                }

                if (saved != null)
                {
                    // Removing the entry on success means no vault entry remains for a saved
                    // reference.
                    DPayEmergencyVault.RemoveFor(reference);
                    try
                    {
                        StartupLog.Write(
                            $"[DPayCoord] ✅ Sale saved on attempt {attempt + 1}: tx={reference} → Id={saved.Sale.Id}");
                    }
                    catch { }
                    return new Result
                    {
                        Status = SaveStatus.Saved,
                        SavedSale = saved.Sale,
                        SoldCards = saved.SoldCards ?? new List<SoldCardInfo>(),
                        PaymentReference = reference,
                        Amount = payload.ChargedAmount,
                    };
                }

                try
                {
                    StartupLog.Write(
                        $"[DPayCoord] Attempt {attempt + 1} failed: tx={reference} → {lastError}");
                }
                catch { }

                // رفضٌ لا ينفع تكراره → نعبر إلى NeedsAttention
                if (DPayRecoveryRules.IsPermanentRejection(lastError))
                {
                    // Once a rejection is judged permanent, the remaining attempts and their waits
                    // are skipped.
                    permanent = true;
                    break;
                }
            }

            // عدد المحاولات في الخزنة يُجمع مع ما سبقها.
            payload.AttemptCount += attempts;
            // Records this run's outcome: the last error cut to 500 characters and the next retry
            // set FirstRetry from now. For example, an entry already at 3 attempts that fails all
            // 3 here is written with 6.
            payload.LastAttemptAtUtc = DateTime.UtcNow;
            payload.LastErrorMessage = DPayEmergencyVault.Truncate(lastError, 500);
            payload.NextAttemptAtUtc = DateTime.UtcNow + DPayRecoveryRules.FirstRetry;
            if (permanent)
            {
                // A permanent rejection sets NeedsAttention but leaves Held as built, unlike the
                // mismatch branch.
                payload.NeedsAttention = true;
                payload.AttentionReason = DPayRecoveryRules.Explain(lastError);
                payload.AttentionAtUtc = DateTime.UtcNow;
            }
            // If this final write fails, the message shows the earlier write error when there was
            // one, otherwise this one.
            if (!DPayEmergencyVault.TryWrite(payload, out var finalEnqError))
            {
                return Fail(SaveStatus.FatalEnqueueFailed,
                    lastError + "\n(ملف الطوارئ: " + (vaultErr ?? finalEnqError) + ")",
                    reference, payload.ChargedAmount);
            }

            // With the final write done, permanent picks NeedsAttention or QueuedForRecovery; the
            // last save error is reported in both.
            return Fail(
                permanent ? SaveStatus.NeedsAttention : SaveStatus.QueuedForRecovery,
                lastError,
                reference, payload.ChargedAmount);
        }
        finally
        {
            DPayEmergencyVault.EndProcessing(reference);
        }
    }

    /// <summary>
    /// Failure results have no sale and an empty SoldCards list; Amount is the charged amount from
    /// the payload.
    /// </summary>
    private static Result Fail(SaveStatus s, string? msg, string reference, decimal amount) =>
        new()
        {
            Status = s,
            FailureMessage = msg,
            PaymentReference = reference,
            Amount = amount,
        };

    private static PendingSalePayload BuildConfirmedPayload(
        SaveRequest req, List<SaleItem> items, PendingSalePayload? existing)
    {
        // A request ChargedAmount of zero or less falls back to the vault. A commit with 0 and a
        // vault entry holding 75 keeps 75; with no vault entry it becomes 0.
        var chargedAmount = req.ChargedAmount > 0m
            ? req.ChargedAmount
            : existing?.ChargedAmount ?? 0m;

        // Session id, phone, gateway, paid time, user and gateway amount take request values first
        // and vault values second. Attempt count, queue time and alert time come only from the
        // vault, so counts keep growing across commits; QueuedAtUtc is default when there is no
        // entry. Sale details come only from the request. A non-positive TotalAmount is rebuilt as
        // cash + credit + service, for example 10 + 0 + 40 = 50.
        return new PendingSalePayload
        {
            PaymentReference = req.PaymentReference.Trim(),
            DPaySessionId = req.DPaySessionId ?? existing?.DPaySessionId,
            CustomerPhone = req.CustomerPhone ?? existing?.CustomerPhone,
            Gateway = req.Gateway ?? existing?.Gateway,
            Stage = "Confirmed",
            QueuedAtUtc = existing?.QueuedAtUtc ?? default,
            AttemptCount = existing?.AttemptCount ?? 0,
            AdminAlertedAtUtc = existing?.AdminAlertedAtUtc,
            PaidAtLocal = req.PaidAtLocal ?? existing?.PaidAtLocal ?? DateTime.Now,
            UserId = req.UserId ?? existing?.UserId ?? App.CurrentUser?.Id ?? 0,
            ChargedAmount = chargedAmount,
            GatewayAmount = req.GatewayAmount ?? existing?.GatewayAmount,
            PaymentMethod = req.PaymentMethod,
            CustomerId = req.CustomerId,
            ServiceId = req.ServiceId,
            Notes = req.Notes,
            DiscountAmount = req.DiscountAmount,
            CashAmount = req.CashAmount,
            CreditAmount = req.CreditAmount,
            ServiceAmount = req.ServiceAmount,
            TotalAmount = req.TotalAmount > 0
                ? req.TotalAmount
                : req.CashAmount + req.CreditAmount + req.ServiceAmount,
            OilChange = req.OilChange,
            Items = ToPendingItems(items),
        };
    }

    /// <summary>
    /// A card item keeps its card id list, or the single CardId when the list is empty, or
    /// otherwise an empty list. Non-card items get null card fields. A missing packaging name gets
    /// the default single-piece label, and a missing barcode or name becomes an empty string.
    /// </summary>
    private static List<PendingSaleItem> ToPendingItems(IEnumerable<SaleItem> items) =>
        items.Select(i => new PendingSaleItem
        {
            ProductId = i.ProductId,
            ProductBarcode = i.ProductBarcode ?? "",
            ProductName = i.ProductName ?? "",
            Quantity = i.Quantity,
            Price = i.Price,
            PurchasePrice = i.PurchasePrice,
            PackagingId = i.PackagingId,
            PackagingName = i.PackagingName ?? "قطعة",
            PackagingUnits = i.PackagingUnits,
            CardIds = i.IsCard
                ? (i.CardIdsList.Count > 0
                    ? i.CardIdsList.ToList()
                    : i.CardId.HasValue ? new List<long> { i.CardId.Value } : new List<long>())
                : null,
            CardDenominationId = i.IsCard ? i.CardDenominationId : null,
            CardCompanyId = i.IsCard ? i.CardCompanyId : null,
        }).ToList();
}
