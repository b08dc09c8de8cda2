/*
 * The automatic messages: customer notices (sales, returns, payments, old debt, deleted
 * documents), admin notices (to WhatsAppRecipients taking operations), guard alerts (product and
 * document changes, to recipients taking product alerts) and debt reminders. Product alerts are in
 * WhatsAppService.Products.cs; the settings source, today's count and the daily report in
 * WhatsAppService.Central.cs.
 * Notices are fire-and-forget: they go on one queue that a single worker sends in order, waiting
 * MinIntervalSeconds between messages, so a sale never waits for WhatsApp. Customer notices are
 * gated by their callers (ShouldNotifyCustomer); admin notices check their NotifyOn* switch here,
 * because several callers send them unconditionally. Inside a bulk security context product alerts
 * are counted instead of sent, and one summary goes out when the context closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public sealed partial class WhatsAppService
    {
        /// <summary>
        /// Separator written under the title of every message that Compose builds.
        /// </summary>
        private const string Rule = "━━━━━━━━━━━━━━";
        /// <summary>
        /// Suffix that Money appends after every amount it formats.
        /// </summary>
        private const string Currency = "د.ل";

        // Tests hand their settings in here (the central store needs the running app's database).
        internal static Func<WhatsAppSettings>? SettingsForTest;

        /// <summary>The shop's central WhatsApp settings (WhatsAppService.Central.cs).</summary>
        static partial void ReadCentralSettings(ref WhatsAppSettings? settings);

        /// <summary>
        /// Settings are read again on every call, so a changed switch or interval applies to the
        /// next notice without a restart.
        /// </summary>
        private static WhatsAppSettings Settings()
        {
            // The test hook is tried first, so a test never touches the central store.
            WhatsAppSettings? s = SettingsForTest?.Invoke();
            if (s == null)
            {
                // ReadCentralSettings is a partial method: where it has no body, the compiler
                // drops this call and s stays null.
                try { ReadCentralSettings(ref s); }
                catch { /* unreadable settings: everything stays off */ }
            }
            // A default WhatsAppSettings object stands in for settings that are missing or
            // unreadable, so callers never see null.
            return s ?? new WhatsAppSettings();
        }

        // ─── the queue ───

        private readonly Channel<(string Phone, string Text)> _queue = Channel.CreateUnbounded<(string, string)>();
        /// <summary>
        /// This is 0 until the first enqueue and 1 after that. It makes sure that only one drain
        /// worker is started for the service's lifetime.
        /// </summary>
        private int _workerStarted;

        /// <summary>
        /// Every fire-and-forget notice passes through here. The caller returns as soon as the text
        /// is queued.
        /// </summary>
        private void Enqueue(string? phone, string text)
        {
            // A number that cannot be normalised is logged with the message's first line and
            // dropped here, so the worker never spends a send or an interval wait on it.
            if (WhatsAppSendRules.NormalizePhone(phone) == null)
            {
                LogExternal($"skipped (no usable number «{phone}»): {FirstLine(text)}");
                return;
            }
            // The raw phone is queued, not the normalised one. SendDirectAsync normalises it again
            // when the message leaves. The unbounded channel accepts the write without waiting.
            _queue.Writer.TryWrite((phone!, text));
            // Exchange returns the old value, so only the call that flips 0 to 1 starts
            // DrainAsync. Later calls only add to the queue.
            if (Interlocked.Exchange(ref _workerStarted, 1) == 0) _ = Task.Run(DrainAsync);
        }

        /// <summary>
        /// Takes messages in the order they were queued and sends them one at a time. This spacing
        /// is what keeps bursts of notices from reaching the bridge together.
        /// </summary>
        private async Task DrainAsync()
        {
            // ReadAllAsync waits for new items while the queue is empty, so the loop stays parked
            // instead of ending.
            await foreach (var (phone, text) in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // A failed or throwing send is logged and skipped, so one bad message does not
                // stop the messages queued behind it.
                try { await SendDirectAsync(phone, text).ConfigureAwait(false); }
                catch (Exception ex) { LogExternal("queue: " + ex.Message); }
                // The wait follows every message, sent or failed. A negative MinIntervalSeconds
                // such as -3 is clamped to 0, so the worker does not wait at all.
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(0, Settings().MinIntervalSeconds))).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Used only for log lines. A multi-line notice shows just its title or company line.
        /// </summary>
        private static string FirstLine(string text) => text.Split('\n').FirstOrDefault() ?? "";

        /// <summary>
        /// Blank phones are skipped, and the rest are trimmed before Distinct. So " 0911 " and
        /// "0911" count as one recipient and get a single copy.
        /// </summary>
        private static List<string> Recipients(WhatsAppSettings s, Func<WhatsAppRecipient, bool> wants)
            => (s.AdminRecipients ?? new List<WhatsAppRecipient>())
                .Where(r => wants(r) && !string.IsNullOrWhiteSpace(r.Phone))
                .Select(r => r.Phone.Trim()).Distinct().ToList();

        /// <summary>To every admin taking operations messages, when the switch is on.</summary>
        private void ToAdmins(Func<WhatsAppSettings, bool> enabled, string text)
        {
            // One settings snapshot decides both the switch and the recipient list for this
            // notice.
            var s = Settings();
            // A disabled switch stops the notice before any text is queued.
            if (!enabled(s)) return;
            foreach (var phone in Recipients(s, r => r.ReceiveOperations)) Enqueue(phone, text);
        }

        /// <summary>Guard alert to every admin taking product alerts, when the switch is on;
        /// inside a bulk context it is counted for the closing summary instead.</summary>
        private void ToGuard(Func<WhatsAppSettings, bool> enabled, string text, bool product = true)
        {
            // The switch is checked first, so alerts that are switched off are neither sent nor
            // counted in a bulk summary.
            var s = Settings();
            if (!enabled(s)) return;
            // Only product alerts are absorbed by a bulk context. Document alerts and the summary
            // itself pass product: false and go out at once.
            if (product && _bulk.Value is BulkContext bulk) { bulk.Count(); return; }
            // Guard alerts go to recipients flagged for product alerts, not to those taking
            // operations messages.
            foreach (var phone in Recipients(s, r => r.ReceiveProductAlerts)) Enqueue(phone, text);
        }

        // ─── text pieces ───

        private static string Compose(string? company, string title, params string?[] lines)
        {
            // Pieces are joined with '\n' and nothing else, so callers must put any extra line
            // breaks inside a piece.
            var sb = new StringBuilder();
            // The shop line appears only when a company name is given. Otherwise the message
            // starts with the title.
            if (!string.IsNullOrWhiteSpace(company)) sb.Append("🏪 ").Append(company).Append('\n');
            sb.Append(title).Append('\n').Append(Rule);
            // Null or blank pieces are skipped, so helpers such as Line, Items and TodayDebt can
            // return null to leave their line out. For example, Compose(null, "T", null, "a")
            // gives "T", the separator, then "a".
            foreach (var l in lines)
                if (!string.IsNullOrWhiteSpace(l)) sb.Append('\n').Append(l);
            return sb.ToString();
        }

        /// <summary>
        /// Two decimals with the current culture's digit grouping, then the currency suffix.
        /// </summary>
        private static string Money(decimal v) => $"{v:N2} {Currency}";

        /// <summary>
        /// A null amount gives null, which drops the whole labelled line from the message.
        /// </summary>
        private static string? Line(string label, decimal? v) => v.HasValue ? $"{label}: {Money(v.Value)}" : null;

        /// <summary>
        /// The item list goes under its own heading on a new line. A blank list leaves out both.
        /// </summary>
        private static string? Items(string? itemsText)
            => string.IsNullOrWhiteSpace(itemsText) ? null : "🛒 الأصناف:\n" + itemsText;

        /// <summary>The customer's standing: owes (positive balance) or has credit (negative).</summary>
        private static string BalanceLine(decimal balance) => balance > 0
            ? $"💳 المستحق عليك: {Money(balance)}"
            : balance < 0 ? $"💳 رصيدك لدينا: {Money(-balance)}" : "✅ لا دين عليك";

        /// <summary>
        /// Only a positive amount is shown. Zero, negative or null leave the line out.
        /// </summary>
        private static string? TodayDebt(decimal? today)
            => today is decimal d && d > 0 ? $"📌 دين اليوم: {Money(d)}" : null;

        private static string? Greeting(string? name) => string.IsNullOrWhiteSpace(name) ? null : $"مرحباً {name}";

        /// <summary>
        /// The balance is added to the name only when one is given. A blank name gives no line even
        /// if a balance is given.
        /// </summary>
        private static string? Customer(string? name, decimal? balance)
            => string.IsNullOrWhiteSpace(name) ? null
             : balance.HasValue ? $"👤 {name} — الرصيد: {Money(balance.Value)}" : $"👤 {name}";

        /// <summary>
        /// Expression-bodied, so each read returns the same constant text.
        /// </summary>
        private static string Thanks => "شكراً لتعاملكم معنا 🌷";

        // ─── customer: sales ───

        public void NotifyCashSale(string phone, string name, decimal total, decimal balance,
            string? companyName = null, string? itemsText = null, decimal? todayNetDebt = null, string? oilChangeText = null)
            => Enqueue(phone, Compose(companyName, "🧾 فاتورة نقدية", Greeting(name),
                Line("💵 المبلغ", total), Items(itemsText), oilChangeText, TodayDebt(todayNetDebt), BalanceLine(balance), Thanks));

        public void NotifyCreditSale(string phone, string name, decimal creditAmount, decimal balance,
            string? companyName = null, string? itemsText = null, decimal? todayNetDebt = null, string? oilChangeText = null)
            => Enqueue(phone, Compose(companyName, "📝 فاتورة آجلة", Greeting(name),
                Line("📝 المبلغ الآجل", creditAmount), Items(itemsText), oilChangeText, TodayDebt(todayNetDebt), BalanceLine(balance), Thanks));

        /// <summary>
        /// The service name, when given, is added in parentheses after the amount on the same line.
        /// </summary>
        public void NotifyServiceSale(string phone, string name, decimal total, decimal balance,
            string? companyName = null, string? itemsText = null, string? serviceName = null,
            decimal? todayNetDebt = null, string? oilChangeText = null)
            => Enqueue(phone, Compose(companyName, "🛠️ فاتورة خدمات", Greeting(name),
                $"💳 المبلغ: {Money(total)}" + (string.IsNullOrWhiteSpace(serviceName) ? "" : $" ({serviceName})"),
                Items(itemsText), oilChangeText, TodayDebt(todayNetDebt), BalanceLine(balance), Thanks));

        /// <summary>
        /// The total line is followed by one indented line for each part of the payment.
        /// </summary>
        public void NotifyMixedSale(string phone, string name, decimal total, decimal cashAmount, decimal creditAmount,
            decimal serviceAmount, string? serviceName, decimal balance,
            string? companyName = null, string? itemsText = null, decimal? todayNetDebt = null, string? oilChangeText = null)
            => Enqueue(phone, Compose(companyName, "🧾 فاتورة دفع متعدد", Greeting(name),
                Line("📈 الإجمالي", total), Split(cashAmount, creditAmount, serviceAmount, serviceName),
                Items(itemsText), oilChangeText, TodayDebt(todayNetDebt), BalanceLine(balance), Thanks));

        /// <summary>
        /// Only positive parts are listed. If all three are zero, the empty string is skipped by
        /// Compose. For example, cash 50, credit 0 and service 20 with no name give two lines, and
        /// the second takes the default service label.
        /// </summary>
        private static string Split(decimal cash, decimal credit, decimal service, string? serviceName)
        {
            var parts = new List<string>();
            if (cash > 0) parts.Add($"   ▫ نقدي: {Money(cash)}");
            if (credit > 0) parts.Add($"   ▫ آجل: {Money(credit)}");
            if (service > 0) parts.Add($"   ▫ {(string.IsNullOrWhiteSpace(serviceName) ? "خدمات" : serviceName)}: {Money(service)}");
            return string.Join("\n", parts);
        }

        // ─── customer: returns ───

        public void NotifyCashReturn(string phone, string name, decimal total, decimal balance,
            string? companyName, string? itemsText)
            => Enqueue(phone, Compose(companyName, "↩️ مرتجع نقدي", Greeting(name),
                Line("💵 المبلغ المُعاد", total), Items(itemsText), BalanceLine(balance)));

        /// <summary>
        /// Return notices carry no thanks line, unlike sale notices.
        /// </summary>
        public void NotifyCreditReturn(string phone, string name, decimal creditAmount, decimal balance,
            string? companyName, string? itemsText)
            => Enqueue(phone, Compose(companyName, "↩️ مرتجع آجل", Greeting(name),
                Line("📝 خُصم من حسابك", creditAmount), Items(itemsText), BalanceLine(balance)));

        public void NotifyServiceReturn(string phone, string name, decimal total, decimal balance,
            string? companyName, string? itemsText, string? serviceName)
            => Enqueue(phone, Compose(companyName, "↩️ مرتجع خدمات", Greeting(name),
                $"💳 المبلغ المُعاد: {Money(total)}" + (string.IsNullOrWhiteSpace(serviceName) ? "" : $" ({serviceName})"),
                Items(itemsText), BalanceLine(balance)));

        public void NotifyMixedReturn(string phone, string name, decimal total, decimal cashAmount, decimal creditAmount,
            decimal serviceAmount, string? serviceName, decimal balance, string? companyName, string? itemsText)
            => Enqueue(phone, Compose(companyName, "↩️ مرتجع دفع متعدد", Greeting(name),
                Line("📈 الإجمالي", total), Split(cashAmount, creditAmount, serviceAmount, serviceName),
                Items(itemsText), BalanceLine(balance)));

        // ─── customer: account ───

        public void NotifyPayment(string phone, string name, decimal amount, decimal balance, string? companyName)
            => Enqueue(phone, Compose(companyName, "✅ إيصال سداد", Greeting(name),
                $"استلمنا منك {Money(amount)}", BalanceLine(balance), Thanks));

        public void NotifyOldDebt(string phone, string name, decimal amount, decimal balance, string? companyName,
            decimal? todayNetDebt = null)
            => Enqueue(phone, Compose(companyName, "📒 تسجيل دين سابق", Greeting(name),
                Line("📝 المبلغ المسجَّل", amount), TodayDebt(todayNetDebt), BalanceLine(balance)));

        /// <summary>A deleted document of this customer; the text comes from DocumentDeleteRules.</summary>
        public void NotifyCustomerDocumentDeleted(string? phone, string name, string customerEvent, string text,
            string? companyName)
            => Enqueue(phone, Compose(companyName, "🗑️ " + (customerEvent ?? "إلغاء مستند"), Greeting(name), text));

        /// <summary>Sends a debt reminder now from the template ({الاسم}, {المحل}, {الدين}) and says
        /// whether it left.</summary>
        public async Task<(bool success, string? reason)> NotifyDebtReminderAsync(int customerId, string phone,
            string name, decimal debt, string? storeName, string template, bool userInitiated)
        {
            // No debt means nothing is sent, and the caller gets "no_debt" instead of a bridge
            // reason code.
            if (debt <= 0) return (false, "no_debt");
            // A blank template falls back to the default of a fresh settings object. Each
            // placeholder is replaced wherever it appears. The debt is written with N2 only,
            // without the currency suffix that Money adds.
            string text = (string.IsNullOrWhiteSpace(template) ? new WhatsAppSettings().DebtReminderTemplate : template)
                .Replace("{الاسم}", name ?? "")
                .Replace("{المحل}", string.IsNullOrWhiteSpace(storeName) ? "محلّنا" : storeName)
                .Replace("{الدين}", debt.ToString("N2"));
            // Reminders bypass the queue and its interval, so the caller learns at once whether
            // the message left.
            var (ok, error) = await SendDirectAsync(phone, text).ConfigureAwait(false);
            // The log says whether a person or the schedule triggered the reminder, and gives the
            // bridge's error when the send failed.
            LogExternal($"debt reminder #{customerId} ({(userInitiated ? "by user" : "scheduled")}): {(ok ? "sent" : error)}");
            return (ok, error);
        }

        // ─── admins: operations ───

        public void NotifyAdminCashSale(string invoiceNumber, decimal total, string? customerName,
            string? itemsText, string? companyName)
            => ToAdmins(s => s.NotifyOnCashSale, Compose(companyName, $"🔔 بيع نقدي — فاتورة {invoiceNumber}",
                Line("💵 المبلغ", total), Customer(customerName, null), Items(itemsText)));

        public void NotifyAdminCreditSale(string invoiceNumber, decimal creditAmount, string? customerName,
            decimal balance, string? itemsText, string? companyName)
            => ToAdmins(s => s.NotifyOnCreditSale, Compose(companyName, $"🔔 بيع آجل — فاتورة {invoiceNumber}",
                Line("📝 المبلغ الآجل", creditAmount), Customer(customerName, balance), Items(itemsText)));

        public void NotifyAdminServiceSale(string invoiceNumber, decimal total, string? customerName,
            string? serviceName, string? itemsText, string? companyName, decimal? balance = null)
            => ToAdmins(s => s.NotifyOnServiceSale, Compose(companyName, $"🔔 بيع بالخدمات — فاتورة {invoiceNumber}",
                $"💳 المبلغ: {Money(total)}" + (string.IsNullOrWhiteSpace(serviceName) ? "" : $" ({serviceName})"),
                Customer(customerName, balance), Items(itemsText)));

        /// <summary>
        /// Mixed sales have no switch of their own. Any one of the three sale switches being on is
        /// enough to send.
        /// </summary>
        public void NotifyAdminMixedSale(string invoiceNumber, decimal total, decimal cashAmount, decimal creditAmount,
            decimal serviceAmount, string? serviceName, string? customerName, decimal? balance,
            string? itemsText, string? companyName)
            => ToAdmins(s => s.NotifyOnCashSale || s.NotifyOnCreditSale || s.NotifyOnServiceSale,
                Compose(companyName, $"🔔 بيع دفع متعدد — فاتورة {invoiceNumber}",
                    Line("📈 الإجمالي", total), Split(cashAmount, creditAmount, serviceAmount, serviceName),
                    Customer(customerName, balance), Items(itemsText)));

        /// <summary>
        /// Cash, credit and service returns all share the NotifyOnReturn switch. Only payLabel in
        /// the title tells them apart.
        /// </summary>
        public void NotifyAdminReturn(string number, decimal amount, string payLabel, string? customerName,
            string? itemsText, string? companyName, decimal? balance)
            => ToAdmins(s => s.NotifyOnReturn, Compose(companyName, $"🔔 مرتجع ({payLabel}) — {number}",
                Line("↩️ المبلغ", amount), Customer(customerName, balance), Items(itemsText)));

        public void NotifyAdminMixedReturn(string number, decimal total, decimal cashAmount, decimal creditAmount,
            decimal serviceAmount, string? serviceName, string? customerName, decimal? balance,
            string? itemsText, string? companyName)
            => ToAdmins(s => s.NotifyOnReturn, Compose(companyName, $"🔔 مرتجع دفع متعدد — {number}",
                Line("📈 الإجمالي", total), Split(cashAmount, creditAmount, serviceAmount, serviceName),
                Customer(customerName, balance), Items(itemsText)));

        /// <summary>
        /// Notes are added as an extra line only when they are not blank.
        /// </summary>
        public void NotifyAdminOldDebt(string customerName, decimal amount, decimal balance, string? notes,
            string? companyName)
            => ToAdmins(s => s.NotifyOnOldDebt, Compose(companyName, "🔔 دين سابق مسجَّل",
                Line("📝 المبلغ", amount), Customer(customerName, balance),
                string.IsNullOrWhiteSpace(notes) ? null : "🗒️ " + notes));

        public void NotifyAdminCustomerPayment(string customerName, decimal amount, decimal balance,
            string? paymentMethod, string? companyName)
            => ToAdmins(s => s.NotifyOnCustomerPayment, Compose(companyName, "🔔 سداد زبون",
                $"✅ المبلغ: {Money(amount)}" + (string.IsNullOrWhiteSpace(paymentMethod) ? "" : $" ({paymentMethod})"),
                Customer(customerName, balance)));

        public void NotifyAdminExpense(decimal amount, string? description, string? category, string? companyName)
            => ToAdmins(s => s.NotifyOnExpense, Compose(companyName, "🔔 مصروف جديد",
                Line("💸 المبلغ", amount),
                string.IsNullOrWhiteSpace(description) ? null : "🗒️ " + description,
                string.IsNullOrWhiteSpace(category) ? null : "📂 " + category));

        /// <summary>An urgent line to every admin taking operations messages, whatever the switches.</summary>
        public void BroadcastToAdmins(string text, string title)
            => ToAdmins(_ => true, Compose(null, "⚠️ " + title, text));

        /// <summary>The guard's own alert when its settings change, to the phones given.</summary>
        public void SendSecurityAlertToPhones(string message, List<string> phones)
        {
            // No switch, recipient list or bulk context applies here: each given phone gets the
            // message. A null list sends nothing.
            foreach (var phone in phones ?? new List<string>()) Enqueue(phone, message);
        }

        // ─── guard: documents (products: WhatsAppService.Products.cs) ───
        public void NotifyDocumentEdit(string title, string number, string partyLabel, string? partyName,
            string summary, List<string> changes, List<string> warnings, string? user, string? companyName)
            => ToGuard(s => s.EnableProductEditAlerts, DocumentText("✏️ تعديل " + title, number, partyLabel, partyName,
                summary, changes, warnings, user, companyName), product: false);

        /// <summary>
        /// Document alerts reuse the product edit and delete switches. They pass product: false, so
        /// a bulk context never absorbs them.
        /// </summary>
        public void NotifyDocumentDeleted(string title, string number, string partyLabel, string? partyName,
            decimal total, List<string> effects, List<string> warnings, string? user, string? companyName)
            => ToGuard(s => s.EnableProductDeleteAlerts, DocumentText("🗑️ حذف " + title, number, partyLabel, partyName,
                Line("📈 القيمة", total), effects, warnings, user, companyName), product: false);

        /// <summary>
        /// Each change is bulleted and each warning is marked on its own line. Empty or null lists
        /// add nothing. A null user is shown as "—", and the time is local.
        /// </summary>
        private static string DocumentText(string head, string number, string partyLabel, string? partyName,
            string? summary, List<string>? lines, List<string>? warnings, string? user, string? companyName)
            => Compose(companyName, $"🛡️ {head} — {number}",
                string.IsNullOrWhiteSpace(partyName) ? null : $"👥 {partyLabel}: {partyName}",
                summary,
                lines is { Count: > 0 } ? string.Join("\n", lines.Select(c => "  • " + c)) : null,
                warnings is { Count: > 0 } ? string.Join("\n", warnings.Select(w => "  ⚠ " + w)) : null,
                "👤 بواسطة: " + (user ?? "—"), $"🕐 {DateTime.Now:yyyy-MM-dd HH:mm}");

        // ─── guard: one summary for a bulk operation ───

        private static readonly AsyncLocal<BulkContext?> _bulk = new();

        /// <summary>
        /// One bulk operation. It counts the product alerts raised inside it and, at the outermost
        /// level, sends one summary when disposed.
        /// </summary>
        private sealed class BulkContext : IDisposable
        {
            private readonly string _title, _actor;
            /// <summary>
            /// The context that was active when this one began. It is restored on Dispose, and
            /// nested counts are passed up to it.
            /// </summary>
            private readonly BulkContext? _parent;
            private readonly DateTime _started = DateTime.Now;
            /// <summary>
            /// Both fields are changed only through Interlocked, because alerts can be counted from
            /// parallel tasks that share this context.
            /// </summary>
            private int _count, _disposed;

            public BulkContext(string title, string actor, BulkContext? parent)
            { _title = title; _actor = actor; _parent = parent; }

            public void Count() => Interlocked.Increment(ref _count);

            public void Dispose()
            {
                // A second Dispose finds the flag already set and does nothing, so the summary
                // cannot go out twice.
                if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
                // The parent is restored before the summary is sent, so alerts after this point
                // are no longer absorbed by this context.
                _bulk.Value = _parent;
                // A nested context hands its count to the parent and sends nothing. For example,
                // an outer context with 2 and an inner one with 3 end as one summary of 5.
                if (_parent != null) { Interlocked.Add(ref _parent._count, _count); return; }
                // A bulk operation that raised no product alerts sends no summary.
                if (_count == 0) return;
                // The summary passes a switch that is always on and product: false, so it goes out
                // even when individual alerts are counted or switched off.
                Instance.ToGuard(_ => true, Compose(null, "🛡️ عملية جماعية", "📋 " + _title,
                    $"📦 تنبيهات مجمّعة: {_count}", "👤 بواسطة: " + _actor,
                    $"🕐 {_started:yyyy-MM-dd HH:mm} ← {DateTime.Now:HH:mm}"), product: false);
            }
        }

        /// <summary>Until disposed, product alerts raised in this flow are counted, then sent as one.</summary>
        public IDisposable BeginBulkSecurityContext(string title, string user, string? actorOverride = null)
        {
            // The current context becomes the parent, so contexts can nest.
            var ctx = new BulkContext(title, actorOverride ?? user, _bulk.Value);
            // AsyncLocal carries the context into code called from here and into tasks started
            // later in this flow. It does not carry it into flows that are already running.
            _bulk.Value = ctx;
            return ctx;
        }

        /// <summary>
        /// Reads the day's count kept in the central settings.
        /// </summary>
        public int GetTodayMessageCount()
        {
            var c = Settings().DailyCounter;
            // A counter last written on an earlier day reads as 0. For example, a counter dated
            // yesterday with 40 messages returns 0 today.
            return c.DateLocal.Date == DateTime.Today ? c.Count : 0;
        }
    }
}
