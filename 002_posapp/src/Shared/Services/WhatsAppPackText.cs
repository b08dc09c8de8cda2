/*
 * Formats product amounts for messages and records whether customers' phones are on WhatsApp.
 * WhatsAppPackText writes amounts either in pack units or as two-decimal numbers, depending on a
 * global mode and on whether the amount can be split. WhatsAppPhoneVerifier is a process-wide
 * singleton. It asks WhatsAppService about a phone, or accepts a result already known from a send,
 * then saves the flag and check time on the customer row. After a save it raises OnVerified so
 * listeners can refresh. Every public method catches its own failures and appends them to a local
 * log file instead of throwing.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// Renders product quantities for WhatsApp notification messages: in pack
    /// units when pack-quantity mode is on and the amount can be split,
    /// otherwise as a plain decimal.
    /// </summary>
    internal static class WhatsAppPackText
    {
        /// <summary>The remaining stock of a product, for WhatsApp.</summary>
        public static string Stock(Product product)
        {
            // Stock uses the product's current Quantity as the piece count.
            return Amount(product, product.Quantity);
        }

        /// <summary>A raw amount of pieces of the given product.</summary>
        public static string Amount(Product product, double pieces)
        {
            // The N2 format gives two decimals with group separators in the current culture, for
            // example 1234.5 becomes "1,234.50".
            if (!PackQuantityMode.On) return pieces.ToString("N2");   // flag OFF → legacy decimal
            // Amounts that cannot be split into the product's largest packaging fall back to the
            // same decimal form.
            if (!PackQuantity.CanSplit(pieces, product.LargestPackaging))
                return pieces.ToString("N2");
            return PackQuantity.Text(pieces, product.LargestPackaging,
                product.LargestPackagingName);
        }
    }

    /// <summary>
    /// Checks whether a saved customer's phone is on WhatsApp and stores the
    /// result on the customer record.
    /// </summary>
    public sealed class WhatsAppPhoneVerifier
    {
        public class VerifiedEventArgs : System.EventArgs
        {
            public int CustomerId { get; init; }
            public bool IsOnWhatsApp { get; init; }
            public System.DateTime CheckedAt { get; init; }
        }

        /// <summary>
        /// Lazy gives thread-safe, one-time construction on first access to Instance. The private
        /// constructor blocks any other instance.
        /// </summary>
        private static readonly System.Lazy<WhatsAppPhoneVerifier> _instance =
            new(() => new WhatsAppPhoneVerifier());

        public static WhatsAppPhoneVerifier Instance => _instance.Value;
        /// <summary>
        /// The log sits beside the executable and grows with every verification, since entries are
        /// only appended.
        /// </summary>
        private static readonly string LOG_PATH = System.IO.Path.Combine(
            System.AppDomain.CurrentDomain.BaseDirectory, "wa_verify.log");

        /// <summary>
        /// Raised after the customer row has been saved. Because the awaits use
        /// ConfigureAwait(false), handlers may run off the UI thread.
        /// </summary>
        public event System.EventHandler<VerifiedEventArgs>? OnVerified;

        private WhatsAppPhoneVerifier() { }

        public void Start() { }

        public void Stop() { }

        public async System.Threading.Tasks.Task VerifySingleAsync(int customerId, string phone)
        {
            // Invalid ids or blank phones are ignored silently, with no log entry.
            if (customerId <= 0 || string.IsNullOrWhiteSpace(phone)) return;
            try
            {
                // The check is sent as a one-element batch. The result is then looked up with the
                // exact phone string passed in.
                var map = await WhatsAppService.Instance.CheckPhonesAsync(new[] { phone }).ConfigureAwait(false);
                // No entry in the map means nothing is stored, so the customer's previous status
                // and check time stay as they are.
                if (!map.TryGetValue(phone, out bool wa))
                {
                    Log($"⚠️ VerifySingle({customerId}/{phone}) — لا نتيجة (واتساب غير متصل؟)");
                    return;
                }
                await UpdateCustomerStatusAsync(customerId, wa, "verify-single").ConfigureAwait(false);
            }
            catch (System.Exception ex) { Log($"❌ VerifySingleAsync({customerId}): {ex.Message}"); }
        }

        /// <summary>
        /// Stores a WhatsApp-registration result that is already known from a send,
        /// without another phone check.
        /// </summary>
        public async System.Threading.Tasks.Task RecordFromSendResultAsync(int customerId, bool isOnWhatsApp)
        {
            // Takes the registration answer from a send result, so no network check is made here.
            if (customerId <= 0) return;
            try { await UpdateCustomerStatusAsync(customerId, isOnWhatsApp, "from-send").ConfigureAwait(false); }
            catch (System.Exception ex) { Log($"❌ RecordFromSendResultAsync({customerId}): {ex.Message}"); }
        }

        private async System.Threading.Tasks.Task UpdateCustomerStatusAsync(
            int customerId, bool exists, string source)
        {
            // A fresh scope gives this call its own DbContext, separate from any context the
            // caller holds.
            using var scope = App.ServiceProvider!.CreateScope();
            var ctx = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
            var cust = await ctx.Customers.FirstOrDefaultAsync(c => c.Id == customerId).ConfigureAwait(false);
            // A customer id that no longer exists is skipped without raising the event or logging.
            if (cust == null) return;

            var now = System.DateTime.UtcNow;
            // Compared before overwriting, so a stored null or a flipped value counts as changed.
            // This only picks the log mark.
            bool changed = cust.IsOnWhatsApp != exists;
            cust.IsOnWhatsApp      = exists;
            // The check time is refreshed even when the flag did not change.
            cust.WhatsAppCheckedAt = now;
            await ctx.SaveChangesAsync().ConfigureAwait(false);

            // Handler exceptions are swallowed so they cannot turn a successful save into a logged
            // failure.
            try { OnVerified?.Invoke(this, new VerifiedEventArgs { CustomerId = customerId, IsOnWhatsApp = exists, CheckedAt = now }); }
            catch { /* UI is best-effort */ }
            string mark = changed ? "🔄" : "•";
            Log($"{mark} ({source}) #{customerId} → {(exists ? "مُسجَّل" : "غير مُسجَّل")}");
        }

        /// <summary>
        /// Clears a customer's stored WhatsApp status (for example after the phone
        /// number changed), so it no longer describes the old number.
        /// </summary>
        public async System.Threading.Tasks.Task ResetStatusAsync(int customerId)
        {
            if (customerId <= 0) return;
            try
            {
                using var scope = App.ServiceProvider!.CreateScope();
                var ctx = scope.ServiceProvider.GetRequiredService<pos_app.Data.AppDbContext>();
                var cust = await ctx.Customers.FirstOrDefaultAsync(c => c.Id == customerId).ConfigureAwait(false);
                if (cust == null) return;
                // Null status and time mark the customer as never checked, which differs from a
                // stored false.
                cust.IsOnWhatsApp = null;
                cust.WhatsAppCheckedAt = null;
                await ctx.SaveChangesAsync().ConfigureAwait(false);
                // Listeners get IsOnWhatsApp false although the stored value is null. Unlike
                // UpdateCustomerStatusAsync, a handler exception here lands in the outer catch and
                // is logged.
                OnVerified?.Invoke(this, new VerifiedEventArgs
                {
                    CustomerId = customerId, IsOnWhatsApp = false, CheckedAt = System.DateTime.UtcNow
                });
            }
            catch (System.Exception ex) { Log($"❌ ResetStatusAsync({customerId}): {ex.Message}"); }
        }

        private static void Log(string msg)
        {
            try
            {
                // Entries carry a local timestamp. Any write failure is ignored so logging can
                // never break verification.
                System.IO.File.AppendAllText(LOG_PATH,
                    $"[{System.DateTime.Now:yyyy-MM-dd HH:mm:ss}] {msg}{System.Environment.NewLine}");
            }
            catch { }
        }
    }
}
