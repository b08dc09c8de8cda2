/*
 * Replays sales whose electronic payment was taken but whose invoice was never saved, reading them
 * from DPayEmergencyVault. DPayRecoveryRules holds the pure decisions: amount checks, which save
 * failures are permanent, backoff delays, when an entry counts as stuck, and the text for admin
 * alerts. DPayRecoveryWorker is a single instance that drains the vault five seconds after Start
 * and then every 60 seconds. Each due, non-held entry is claimed, then either held for a decision,
 * saved through ISalesService and removed, or rescheduled. After each pass, stuck entries are
 * reported to admins once each and marked as alerted.
 */
using Microsoft.Extensions.DependencyInjection;
using pos_app.Shared.Dialogs;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services.DPay
{
    public static class DPayRecoveryRules
    {
        /// <summary>
        /// One tolerance is used for the charged-versus-service-part check, the gateway check and
        /// IsFullElectronic, so changing it moves all three.
        /// </summary>
        public static readonly decimal AmountTolerance = 0.01m;
        public static readonly TimeSpan FirstRetry = TimeSpan.FromMinutes(1);
        public static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(30);

        /// <summary>
        /// IsStuck measures this age from QueuedAtUtc; entries with NeedsAttention set count as
        /// stuck at once.
        /// </summary>
        public static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(60);

        /// <summary>
        /// These are substrings searched for in a failed save's message. Any match, ignoring case,
        /// marks the failure as permanent, which sets NeedsAttention but still leaves a next
        /// attempt scheduled.
        /// </summary>
        private static readonly string[] PermanentMarkers =
        {
            "غير موجود في قاعدة البيانات",
            "حُذف من المخزون",
            "نفذ من المخزون",
            "غير متوفرة",
            "لم يُعثر على الزبون",
            "لا كرتَ متاحاً",
            "تعذّر استكمال الفاتورة المؤجَّلة",
            "لا يطابق إجمالي الفاتورة",
            "لا توجد منتجات في الفاتورة",
            "البيع الآجل يتطلب تحديد الزبون",
            "الدفع بالخدمات يتطلب تحديد الخدمة",
            "لم يُحفظ البيع:",
            "FOREIGN KEY",
            "حذفها مدير النظام",
        };

        /// <summary>
        /// Returns null when the amounts agree, otherwise a reason that ProcessAsync uses to hold
        /// the entry. Example: charged 50.00 against servicePart 49.995 differs by 0.005 and
        /// passes, while 49.98 differs by 0.02 and fails. A null or non-positive gatewayAmount
        /// skips the gateway check.
        /// </summary>
        public static string? AmountMismatch(decimal charged, decimal servicePart, decimal? gatewayAmount)
        {
            if (charged <= 0) return "لا مبلغ مخصوماً مسجَّلاً لهذه العملية";

            if (Math.Abs(charged - servicePart) > AmountTolerance)
                return $"المبلغ المخصوم إلكترونياً {charged:N2} لا يساوي جزء «الخدمات» في الفاتورة {servicePart:N2}";

            if (gatewayAmount is > 0 && Math.Abs(gatewayAmount.Value - charged) > AmountTolerance)
                return $"البوّابة أبلغت عن مبلغ {gatewayAmount.Value:N2} والمطلوب كان {charged:N2}";

            return null;
        }

        /// <summary>
        /// Connection errors are checked before the markers, so a message that is both a connection
        /// error and contains a marker stays transient. A blank message is also treated as
        /// transient.
        /// </summary>
        public static bool IsPermanentRejection(string? message)
        {
            if (string.IsNullOrWhiteSpace(message)) return false;

            if (DocumentNumberRule.IsConnectionError(message)) return false;
            if (message.Contains("تعذّر الوصول إلى قاعدة البيانات")) return false;

            return PermanentMarkers.Any(m => message.Contains(m, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Foreign-key failures get a fixed explanation; any other message is cut to its first
        /// line.
        /// </summary>
        public static string Explain(string? message)
        {
            if (string.IsNullOrWhiteSpace(message)) return "رفضٌ غير معروف";
            if (message.Contains("FOREIGN KEY", StringComparison.OrdinalIgnoreCase))
                return "بياناتٌ مرتبطة بالفاتورة لم تعد موجودة (زبونٌ أو خدمةٌ حُذفت) — لم يُحفظ شيء";
            return FirstLine(message);
        }

        /// <summary>
        /// The delay doubles from one minute and is capped at 30: attempts 1 through 5 give 1, 2,
        /// 4, 8 and 16 minutes, and attempt 6 would give 32 but is capped to 30. Zero or negative
        /// counts get the first delay, and the exponent is capped at 10 so Math.Pow stays bounded.
        /// </summary>
        public static TimeSpan RetryDelay(int failedAttempts)
        {
            if (failedAttempts <= 1) return FirstRetry;
            var minutes = FirstRetry.TotalMinutes * Math.Pow(2, Math.Min(failedAttempts - 1, 10));
            return TimeSpan.FromMinutes(Math.Min(minutes, MaxRetry.TotalMinutes));
        }

        /// <summary>
        /// PaidAtLocal wins. Otherwise QueuedAtUtc is marked as UTC and converted to local time,
        /// and an unset value yields null, which is passed on as saleDate.
        /// </summary>
        public static DateTime? SaleDateOf(PendingSalePayload p)
        {
            if (p.PaidAtLocal.HasValue) return p.PaidAtLocal;

            return p.QueuedAtUtc != default
                ? DateTime.SpecifyKind(p.QueuedAtUtc, DateTimeKind.Utc).ToLocalTime()
                : (DateTime?)null;
        }

        /// <summary>
        /// A sale counts as fully electronic only with no cash, no credit, and a service amount
        /// equal to the total within the tolerance.
        /// </summary>
        public static bool IsFullElectronic(PendingSalePayload p) =>
            p.CashAmount == 0 && p.CreditAmount == 0 &&
            Math.Abs(p.ServiceAmount - p.TotalAmount) <= AmountTolerance;

        /// <summary>
        /// An entry with a default QueuedAtUtc never becomes stuck by age, only through
        /// NeedsAttention.
        /// </summary>
        public static bool IsStuck(PendingSalePayload p, DateTime utcNow)
        {
            if (p.NeedsAttention) return true;
            return p.QueuedAtUtc != default && (utcNow - p.QueuedAtUtc) >= StuckAfter;
        }

        /// <summary>
        /// Held is tested first because Hold sets both Held and NeedsAttention.
        /// </summary>
        public static string StatusText(PendingSalePayload p)
        {
            if (p.Held) return "يحتاج قرارك — لا يُعاد تلقائياً";
            return p.NeedsAttention
                ? "يحتاج قرارك — يُعاد كل 30 دقيقة بعد أن تُصلح السبب"
                : "لم يُحفظ بعد — يُعاد تلقائياً";
        }

        /// <summary>
        /// A recorded attention reason takes precedence over the raw last error.
        /// </summary>
        public static string ReasonText(PendingSalePayload p)
        {
            if (!string.IsNullOrWhiteSpace(p.AttentionReason)) return p.AttentionReason!;
            if (!string.IsNullOrWhiteSpace(p.LastErrorMessage)) return FirstLine(p.LastErrorMessage!);
            return "بانتظار الحفظ";
        }

        private static string FirstLine(string s) => s.Split('\n')[0].Trim();

        private static string WhenText(PendingSalePayload p) =>
            SaleDateOf(p)?.ToString("yyyy/MM/dd HH:mm", System.Globalization.CultureInfo.InvariantCulture) ?? "—";

        /// <summary>
        /// References longer than 14 characters are shown as an ellipsis followed by their last 12
        /// characters; shorter ones are shown whole.
        /// </summary>
        private static string ShortRef(string? r) =>
            string.IsNullOrEmpty(r) ? "—" : (r.Length > 14 ? "…" + r[^12..] : r);

        /// <summary>
        /// Each line shows the larger of ChargedAmount and ServiceAmount, so an entry with a zero
        /// ChargedAmount still shows the service part.
        /// </summary>
        public static string BuildAdminNotice(IReadOnlyList<PendingSalePayload> items)
        {
            var sb = new System.Text.StringBuilder();
            sb.AppendLine($"مدفوعات إلكترونية خُصم مالها ولم تُحفظ فواتيرها بعد: {items.Count}");
            sb.AppendLine("المال خُصم من الزبائن — لا تطلبوا الدفع منهم مرّة أخرى.");
            sb.AppendLine();

            int i = 0;
            foreach (var p in items)
            {
                i++;
                sb.AppendLine($"{i}) {Math.Max(p.ChargedAmount, p.ServiceAmount):N2} د.ل · {WhenText(p)} · رقم العملية {ShortRef(p.PaymentReference)}");
                sb.AppendLine($"    السبب: {ReasonText(p)}");
                sb.AppendLine($"    الحالة: {StatusText(p)}");
            }

            sb.AppendLine();
            sb.Append("ما يُعاد تلقائياً يُحفظ وحده حين يزول السبب؛ وما «يحتاج قرارك» راجعه مع الدعم (واتساب الدعم 218900000000) ومع لوحة DPay.");
            return sb.ToString();
        }

        /// <summary>
        /// The machine line is appended only when a non-blank machine name was obtained.
        /// </summary>
        public static string BuildAdminAlert(PendingSalePayload p, string? machine) =>
              $"⚠️ دفعٌ إلكتروني لم تُحفظ فاتورته\n" +
              $"المبلغ: {Math.Max(p.ChargedAmount, p.ServiceAmount):N2} د.ل\n" +
              $"الوقت: {WhenText(p)}\n" +
              $"رقم العملية: {p.PaymentReference}\n" +
              $"السبب: {ReasonText(p)}\n" +
              $"الحالة: {StatusText(p)}" +
              (string.IsNullOrWhiteSpace(machine) ? "" : $"\nالجهاز: {machine}");
    }

    public sealed class DPayRecoveryWorker
    {
        /// <summary>
        /// Lazy creation plus the private constructor keeps a single worker per process.
        /// </summary>
        private static readonly Lazy<DPayRecoveryWorker> _instance = new(() => new DPayRecoveryWorker());

        public static DPayRecoveryWorker Instance => _instance.Value;

        /// <summary>
        /// These hooks replace the admin broadcast and the clock; when they are null, the real
        /// broadcast and DateTime.UtcNow are used.
        /// </summary>
        internal static Action<string>? AdminAlertSinkForTest = null;
        internal static Func<DateTime>? UtcNowForTest = null;

        private static DateTime UtcNow => UtcNowForTest?.Invoke() ?? DateTime.UtcNow;

        private readonly object _drainLock = new();
        /// <summary>
        /// Completes when the first drain reaches its finally block, including early returns.
        /// Asynchronous continuations keep awaiters from running inline inside that finally.
        /// </summary>
        private readonly TaskCompletionSource<bool> _firstDrain =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Timer? _timer;
        /// <summary>
        /// _isDraining is read and written only under _drainLock; a flag is used because a lock
        /// cannot be held across the awaits in DrainAsync.
        /// </summary>
        private bool _isDraining;

        public Task FirstDrainCompleted => _firstDrain.Task;

        private DPayRecoveryWorker() { }

        /// <summary>
        /// Start runs a one-off drain after five seconds and starts a timer whose first tick comes
        /// after 60 seconds. Every failure, including in Start itself, is only logged.
        /// </summary>
        public void Start()
        {
            try
            {
                StartupLog.Write("[DPayRecovery] Worker starting...");
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(5));
                        await DrainAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        try { StartupLog.Write($"[DPayRecovery] Startup drain error: {ex.Message}"); } catch { }
                    }
                });

                // A tick that fires while a drain is still running returns at once because of the
                // _isDraining check.
                _timer = new Timer(async _ =>
                {
                    try
                    {
                        await DrainAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        try { StartupLog.Write($"[DPayRecovery] Periodic drain error: {ex.Message}"); } catch { }
                    }
                }, null, IntervalAfterStartup, IntervalAfterStartup);

                StartupLog.Write("[DPayRecovery] Worker active (60s interval).");
            }
            catch (Exception ex)
            {
                try { StartupLog.Write($"[DPayRecovery] Start failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Disposing the timer stops future ticks; a drain already in progress runs to completion.
        /// </summary>
        public void Stop()
        {
            try { _timer?.Dispose(); _timer = null; } catch { }
        }

        private static readonly TimeSpan IntervalAfterStartup = TimeSpan.FromSeconds(60);

        public async Task DrainAsync()
        {
            lock (_drainLock)
            {
                // An overlapping call returns without waiting and without completing
                // FirstDrainCompleted, since it leaves before the try block.
                if (_isDraining) return;
                _isDraining = true;
            }

            try
            {
                // This early return still runs the finally block, so the flag is cleared and the
                // first-drain task completes.
                if (App.ServiceProvider == null) return;

                var pending = DPayEmergencyVault.LoadAll();
                if (pending.Count == 0) return;

                StartupLog.Write($"[DPayRecovery] Draining {pending.Count} pending sale(s)...");

                foreach (var file in pending)
                {
                    var p = file.Payload;
                    // Held entries are never replayed automatically, and entries whose next
                    // attempt is still in the future wait for a later pass.
                    if (p.Held)
                        continue;
                    if (p.NextAttemptAtUtc.HasValue && p.NextAttemptAtUtc.Value > UtcNow)
                        continue;
                    // A false result skips the entry for this pass; a successful claim is always
                    // released in the finally block below.
                    if (!DPayEmergencyVault.TryBeginProcessing(p.PaymentReference)) continue;

                    try
                    {
                        await ProcessAsync(file).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // Exceptions thrown by ProcessAsync are treated as transient failures and
                        // rescheduled with backoff.
                        Schedule(file, ex.InnerException?.Message ?? ex.Message, permanent: false);
                    }
                    finally
                    {
                        DPayEmergencyVault.EndProcessing(p.PaymentReference);
                    }
                }

                // The alert pass runs after every drain that found entries, so it sees entries
                // just held or rescheduled.
                AlertAdminsAboutStuck();
            }
            finally
            {
                lock (_drainLock) _isDraining = false;
                _firstDrain.TrySetResult(true);
            }
        }

        /// <summary>
        /// Three guards run before any save, and each one holds the entry: an unverified session, a
        /// partially electronic "Charged" sale, and an amount mismatch.
        /// </summary>
        private static async Task ProcessAsync(PendingSaleFile file)
        {
            var p = file.Payload;

            if (p.Stage == "Unverified")
            {
                Hold(file, p.AttentionReason ?? "جلسة دفعٍ لم يُتحقَّق منها");
                return;
            }

            if (p.Stage == "Charged" && !DPayRecoveryRules.IsFullElectronic(p))
            {
                Hold(file,
                    $"دفعٌ إلكتروني جزئي ({p.ChargedAmount:N2} من {p.TotalAmount:N2}) " +
                    "لم يُكمِل الكاشير فاتورته — المخصوم وحده مؤكَّد، وبقية الدفع غير معروفة");
                return;
            }

            // A zero ChargedAmount falls back to TotalAmount. For example, ChargedAmount 0,
            // TotalAmount 75 and ServiceAmount 75 pass the mismatch check with 75 charged.
            var charged = p.ChargedAmount > 0 ? p.ChargedAmount : p.TotalAmount;
            var mismatch = DPayRecoveryRules.AmountMismatch(charged, p.ServiceAmount, p.GatewayAmount);
            if (mismatch != null)
            {
                Hold(file, mismatch);
                return;
            }

            using var scope = App.ServiceProvider!.CreateScope();
            var sales = scope.ServiceProvider.GetRequiredService<ISalesService>();

            var items = p.Items.Select(ToSaleItem).ToList();

            // Stock validation is skipped, and the sale date and payment reference come from the
            // payload, so the saved sale reflects the moment of payment.
            var result = await sales.CreateSaleAsync(
                items, p.PaymentMethod, p.CustomerId, p.ServiceId, p.Notes, p.DiscountAmount,
                p.CashAmount, p.CreditAmount, p.ServiceAmount, p.OilChange, p.PaymentReference,
                skipStockValidation: true,
                saleDate: DPayRecoveryRules.SaleDateOf(p),
                userId: p.UserId).ConfigureAwait(false);

            if (!result.Success)
            {
                Schedule(file, result.Message, DPayRecoveryRules.IsPermanentRejection(result.Message));
                return;
            }

            // The vault entry is removed before any UI work, so a failure in printing or the
            // dialog cannot cause the sale to be replayed.
            DPayEmergencyVault.Remove(file.FilePath);
            StartupLog.Write($"[DPayRecovery] ✅ Replayed: tx={p.PaymentReference} → Sale Id={result.Sale?.Id} cards={result.SoldCards.Count}");

            try
            {
                var dispatcher = System.Windows.Application.Current;
                if (dispatcher != null)
                {
                    // Card printing and the dialog run on the WPF dispatcher; the notice to delete
                    // the on-screen items is shown only for the "Charged" stage.
                    await dispatcher.Dispatcher.InvokeAsync(() =>
                    {
                        if (result.SoldCards.Count > 0)
                            CardPrintDialog.AutoPrintCards(result.SoldCards, null);

                        if (p.Stage == "Charged")
                        {
                            pos_app.Shared.Helpers.DialogHelper.ShowInfo(
                                $"استُكمل حفظ فاتورة دفعٍ إلكتروني خُصم مالها ({charged:N2} د.ل، رقم العملية {p.PaymentReference}) " +
                                $"وفاتورتها رقم {result.Sale?.InvoiceNumber}.\n" +
                                "إن بقيت أصنافها في فاتورةٍ على الشاشة فهي مدفوعة — احذفها ولا تطلب الدفع من الزبون مرّة أخرى.",
                                "دفعٌ إلكتروني استُكمل");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                try { StartupLog.Write($"[DPayRecovery] post-save UI failed: {ex.Message}"); } catch { }
            }
        }

        /// <summary>
        /// Blank packaging names default to "قطعة" and non-positive unit counts default to 1.
        /// CardId takes the first entry of CardIds, and the full list is copied as well.
        /// </summary>
        private static pos_app.Models.SaleItem ToSaleItem(PendingSaleItem p)
        {
            var item = new pos_app.Models.SaleItem
            {
                ProductId = p.ProductId,
                ProductBarcode = p.ProductBarcode ?? "",
                ProductName = p.ProductName ?? "",
                Quantity = p.Quantity,
                Price = p.Price,
                PurchasePrice = p.PurchasePrice,
                PackagingId = p.PackagingId,
                PackagingName = string.IsNullOrWhiteSpace(p.PackagingName) ? "قطعة" : p.PackagingName,
                PackagingUnits = p.PackagingUnits <= 0 ? 1 : p.PackagingUnits,
                CardDenominationId = p.CardDenominationId,
                CardCompanyId = p.CardCompanyId
            };

            if (p.CardIds != null && p.CardIds.Count > 0)
            {
                item.CardIdsList.AddRange(p.CardIds);
                item.CardId = p.CardIds[0];
            }
            return item;
        }

        /// <summary>
        /// AttemptCount is incremented before the delay is computed, so the first failure waits one
        /// minute. Permanent failures still get a NextAttemptAtUtc and keep retrying at the capped
        /// pace, as StatusText says. A transient failure clears NeedsAttention, and AttentionAtUtc
        /// keeps its first value.
        /// </summary>
        private static void Schedule(PendingSaleFile file, string error, bool permanent)
        {
            var now = UtcNow;
            DPayEmergencyVault.Update(file.FilePath, p =>
            {
                p.AttemptCount++;
                p.LastAttemptAtUtc = now;
                p.LastErrorMessage = DPayEmergencyVault.Truncate(error, 500);
                p.NextAttemptAtUtc = now + DPayRecoveryRules.RetryDelay(p.AttemptCount);
                p.NeedsAttention = permanent;
                if (permanent)
                {
                    p.AttentionReason = DPayRecoveryRules.Explain(error);
                    p.AttentionAtUtc ??= now;
                }
            });

            try
            {
                StartupLog.Write(
                    $"[DPayRecovery] Replay failed ({(permanent ? "دائم" : "عابر")}): " +
                    $"tx={file.Payload.PaymentReference} → {error}");
            }
            catch { }
        }

        /// <summary>
        /// Clearing NextAttemptAtUtc and setting Held removes the entry from automatic replay;
        /// nothing in this worker clears Held again.
        /// </summary>
        private static void Hold(PendingSaleFile file, string reason)
        {
            var now = UtcNow;
            DPayEmergencyVault.Update(file.FilePath, p =>
            {
                p.NeedsAttention = true;
                p.Held = true;
                p.AttentionReason = reason;
                p.AttentionAtUtc ??= now;
                p.NextAttemptAtUtc = null;
            });
            try { StartupLog.Write($"[DPayRecovery] ⏸ Held: tx={file.Payload.PaymentReference} → {reason}"); } catch { }
        }

        /// <summary>
        /// The vault is reloaded so updates made during this pass are seen. Each entry is alerted
        /// at most once, because AdminAlertedAtUtc is set only after a successful send, and a
        /// failed send is retried on the next pass.
        /// </summary>
        private static void AlertAdminsAboutStuck()
        {
            var now = UtcNow;
            foreach (var file in DPayEmergencyVault.LoadAll())
            {
                var p = file.Payload;
                if (p.AdminAlertedAtUtc != null) continue;
                if (!DPayRecoveryRules.IsStuck(p, now)) continue;

                string text = DPayRecoveryRules.BuildAdminAlert(p, SafeMachine());
                try
                {
                    if (AdminAlertSinkForTest != null)
                        AdminAlertSinkForTest(text);
                    else
                        pos_app.Shared.Services.WhatsAppService.Instance.BroadcastToAdmins(text, "دفع إلكتروني معلّق");
                }
                catch (Exception ex)
                {
                    try { StartupLog.Write($"[DPayRecovery] admin alert failed: {ex.Message}"); } catch { }
                    continue;
                }

                DPayEmergencyVault.Update(file.FilePath, x => x.AdminAlertedAtUtc = now);
            }
        }

        /// <summary>
        /// Any exception returns null, which simply drops the machine line from the alert.
        /// </summary>
        private static string? SafeMachine()
        {
            try { return CardReservationOwner.MachineName; }
            catch { return null; }
        }
    }
}
