/*
 * Decides whether a new payment session may be opened by asking the gateway about the previously
 * saved one. ResolveAsync turns the reply into Paid with a transaction id, NotPaid, or Unknown. A
 * session that is not yet final is queried again after a short wait, a limited number of times,
 * before it is treated as NotPaid. Unknown is returned whenever no usable answer exists, including
 * exceptions and cancellation. UnknownBlocksMessage and CancelUnknownConfirmMessage hold the texts
 * for that case.
 */
namespace pos_app.Shared.Services.DPay;

/// <summary>
/// نتيجة الاستعلام عن جلسة دفعٍ سابقة قبل فتح جلسةٍ جديدة: لا تُفتح جلسة جديدة إلا بعد
/// أن نعرف أن الجلسة السابقة لم تُدفع، كي لا يُخصم الزبون مرّتين.
/// </summary>
public sealed class DPaySessionCheck
{
    /// <summary>القرار بعد الاستعلام: <see cref="DPaySessionState"/>.</summary>
    public DPaySessionState State { get; init; }
    /// <summary>رقم العملية إن كانت مدفوعةً (وإلا فارغ).</summary>
    public string? TxId { get; init; }
    /// <summary>مبلغ العملية الحقيقي إن كانت مدفوعةً (null إلا في حالة <c>Paid</c>).</summary>
    public decimal? Amount { get; init; }
    /// <summary>حالة البوابة (للعرض/التسجيل).</summary>
    public string? Status { get; init; }
    /// <summary>تفسير الحالة غير المعروفة أو الخطأ.</summary>
    public string? Error { get; init; }
}

/// <summary>
/// Keeps no state except PendingRecheckDelayMs, which all callers share.
/// </summary>
public static class DPaySessionResolver
{
    /// <summary>نص الإيقاف الإلزامي حين يتعذّر الوصول لمعرفة حالة الجلسة السابقة.</summary>
    public const string UnknownBlocksMessage =
        "تعذّر التحقق من حالة جلسة الدفع السابقة عند DPay (الإنترنت أو البوّابة).\n"
        + "لا نفتح جلسةً جديدة قبل أن نتأكّد أن الزبون لم يُخصم منه — كي لا يُخصم مرّتين.\n"
        + "انتظر لحظات ثم أعد المحاولة.";

    /// <summary>
    /// يستعلم البوّابة عن جلسةٍ سابقة قبل أي خصم جديد.
    /// </summary>
    /// <param name="client">عميل البوّابة.</param>
    /// <param name="settings">إعدادات الجهاز (عنوان الخادم + التوكن).</param>
    /// <param name="sessionId">معرّف الجلسة المحفوظ.</param>
    /// <param name="gateway">البوّابة التي فُتحت عليها الجلسة.</param>
    /// <param name="pendingRechecks">عدد مرّات إعادة السؤال بعد الانتظار إن كانت <c>قيد التنفيذ</c> (افتراضي 2).</param>
    public static async Task<DPaySessionCheck> ResolveAsync(
        DPayApiClient client,
        DPaySettings settings,
        long sessionId,
        DPayErrorMapper.GatewayKind gateway,
        CancellationToken ct = default,
        int pendingRechecks = 2)
    {
        // Counts waits already done. The loop queries at most one time more than pendingRechecks,
        // so the default 2 gives up to three queries and two waits (about 3 s). A value of 0 or
        // less means a single query.
        var rechecks = 0;
        while (true)
        {
            DPayResult<DPaySessionStatus> r;
            try
            {
                // Any exception here, including cancellation through ct, gives Unknown instead of
                // propagating.
                r = await client.GetSessionAsync(
                    settings.BaseUrl, settings.ActiveToken, sessionId, gateway, ct);
            }
            catch (Exception ex)
            {
                // لا نملك جواب البوابة فالجلسة تبقى مجهولة.
                return new DPaySessionCheck { State = DPaySessionState.Unknown, Error = ex.Message };
            }

            if (!r.Success || r.Data == null)
            {
                // «الجلسة غير موجودة» ليست فشلاً: البوّابة لم تسجّل خصماً البتة.
                if (r.ErrorCode == "SESSION_NOT_FOUND")
                    return new DPaySessionCheck { State = DPaySessionState.NotPaid, Status = "not_found", Error = r.ErrorMessage };
                // Any other failure, or success with no data, gives Unknown, never NotPaid.
                return new DPaySessionCheck { State = DPaySessionState.Unknown, Error = r.ErrorMessage };
            }
            // The status is trimmed and lower-cased, so " PAID " and "Paid" both match. A null
            // status can only end as a terminal NotPaid or as "pending" once the rechecks run out.
            var raw = r.Data.Status?.Trim().ToLowerInvariant();

            // Amount is null when the gateway reports zero or less, so a Paid result may still
            // have no amount.
            if (raw == "paid" && !string.IsNullOrWhiteSpace(r.Data.TxId))
                return new DPaySessionCheck
                {
                    State = DPaySessionState.Paid,
                    TxId = r.Data.TxId,
                    Amount = r.Data.Amount > 0 ? r.Data.Amount : null,
                    Status = raw,
                };

            // «paid» بلا رقم عملية — لا يثبت السداد لكنه ليس «لم تُدفع» أيضاً
            // → Unknown يمنع فتح جلسةٍ جديدة.
            if (raw == "paid")
                return new DPaySessionCheck
                {
                    State = DPaySessionState.Unknown,
                    Status = raw,
                    Error = "حالة «مدفوعة» بلا رقم عملية",
                };

            // نهائيةٌ بغير «مدفوع» (ملغاة/منتهية/مرفوضة) → آمنٌ الفتح.
            if (r.Data.IsTerminal)
                return new DPaySessionCheck { State = DPaySessionState.NotPaid, Status = raw };

            // بعد استنفاد مرّات إعادة السؤال والجلسة ما زالت غير نهائية تُعدّ غير مدفوعة.
            if (rechecks >= pendingRechecks)
                return new DPaySessionCheck
                {
                    State = DPaySessionState.NotPaid,
                    Status = raw ?? "pending",
                };

            // انتظر لحظات إن كانت «قيد التنفيذ» ثم استعلم ثانية.
            try
            {
                // Cancellation during the wait is also reported as Unknown, not NotPaid.
                await Task.Delay(PendingRecheckDelayMs, ct);
            }
            catch (OperationCanceledException)
            {
                return new DPaySessionCheck { State = DPaySessionState.Unknown, Error = "أُلغي" };
            }

            rechecks++;
        }
    }

    /// <summary>
    /// Read at every wait, so changing it affects resolutions already in progress.
    /// </summary>
    internal static int PendingRecheckDelayMs = 1500;

    /// <summary>
    /// نص تأكيد الإلغاء حين تعذّر فهم حالة الجلسة السابقة.
    /// الإلغاء المؤكد يسجّل الجلسة للمدير «تحتاج مراجعة» في لوحة DPay، ولا تُحفظ فاتورة.
    /// </summary>
    public static string CancelUnknownConfirmMessage(decimal amount) =>
        $"تعذّر التحقق من حالة جلسة الدفع ({amount:N2} د.ل) — قد يكون المبلغ خُصم من الزبون.\n\n"
        + "إن ألغيت الآن تُسجَّل الجلسة للمدير «تحتاج مراجعة» في لوحة DPay، ولا تُحفظ فاتورة.\n"
        + "الأفضل: انتظر لحظات ثم أعد المحاولة.\n\n"
        + "هل تريد الإلغاء رغم ذلك؟";
}
