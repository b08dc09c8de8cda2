/*
 * Pure rules behind the WhatsApp settings page, working only on WhatsAppSettings objects and
 * status flags. CustomerToggles folds each nullable customer toggle onto EnableNotifications, and
 * AnyCustomerMessageOn and UsesAdvanced read that folded view. SetAllCustomerMessages writes the
 * switch and every toggle at once, so they cannot disagree. OpensAdvanced picks the starting level
 * from the saved choice or from UsesAdvanced. Merge builds the object to save from a JSON clone of
 * the stored settings, overlaid with the fields the screen edits. The remaining methods map
 * service state to the headline, saved-link text and hint, returning null when nothing should
 * show.
 */
using pos_app.Models;
using pos_app.Shared.Services;
using System;
using System.Linq;
using System.Text.Json;

namespace pos_app.Screens.Settings.WhatsApp
{
    /// <summary>
    /// The WhatsApp screen's decisions, without a window: which
    /// customer messages read as on, which level the page opens on,
    /// what a save writes back, and the texts for the service status.
    /// </summary>
    internal static class WhatsAppScreenRules
    {
        /// The customer message types, in the order the page lists them.
        internal static readonly string[] CustomerMessageTypes =
        {
            "فاتورة نقدية",
            "فاتورة آجلة",
            "فاتورة خدمات",
            "فاتورة دفع متعدد",
            "مرتجع آجل",
            "مرتجع نقدي",
            "مرتجع خدمات",
            "مرتجع دفع متعدد",
            "سداد",
            "دين قديم",
        };

        /// <summary>
        /// What each customer toggle reads as. An unset toggle follows
        /// the notifications switch.
        /// </summary>
        internal static bool[] CustomerToggles(WhatsAppSettings s)
        {
            // A null toggle takes the switch's value and an explicit one wins: with
            // EnableNotifications true, null reads true, while an explicit false stays false.
            bool On(bool? v) => v ?? s.EnableNotifications;

            // Six entries, one per NotifyCustomerOn property, in the order cash sale, credit sale,
            // service sale, return, payment, old debt.
            return
            [
                On(s.NotifyCustomerOnCashSale),
                On(s.NotifyCustomerOnCreditSale),
                On(s.NotifyCustomerOnServiceSale),
                On(s.NotifyCustomerOnReturn),
                On(s.NotifyCustomerOnPayment),
                On(s.NotifyCustomerOnOldDebt),
            ];
        }

        /// <summary>Any customer message on: the switch reads on.</summary>
        internal static bool AnyCustomerMessageOn(WhatsAppSettings s) =>
            CustomerToggles(s).Any(on => on);

        /// <summary>
        /// What the master's press writes: the switch and every customer
        /// toggle alike, so the settings are exactly what the engine will
        /// read afterwards. <c>NotifyOnOldDebt</c> is left as it was.
        /// </summary>
        internal static void SetAllCustomerMessages(WhatsAppSettings s, bool on)
        {
            // Writing explicit values leaves no toggle null. Afterwards CustomerToggles returns on
            // six times, AnyCustomerMessageOn equals on, and the mixed-toggle test in UsesAdvanced
            // is false.
            s.EnableNotifications = on;
            s.NotifyCustomerOnCashSale = on;
            s.NotifyCustomerOnCreditSale = on;
            s.NotifyCustomerOnServiceSale = on;
            s.NotifyCustomerOnReturn = on;
            s.NotifyCustomerOnPayment = on;
            s.NotifyCustomerOnOldDebt = on;
        }

        /// <summary>
        /// Whether the stored settings ask more of the admin than the
        /// simple page draws, and therefore open on the advanced level:
        /// any admin recipient, any admin alert, or customer toggles
        /// that are not all the same.
        /// </summary>
        internal static bool UsesAdvanced(WhatsAppSettings s)
        {
            // Folded once, so the Distinct test below sees the same values the page shows.
            var custom = CustomerToggles(s);

            // A null recipient list counts as none. The last test catches mixed toggles: folded
            // values true, true, false, true, true, true give two distinct values and open
            // advanced. Six equal values give one and leave the decision to the other tests.
            return (s.AdminRecipients?.Count ?? 0) > 0
                || s.DailyReportEnabled
                || s.NotifyOnCashSale
                || s.NotifyOnCreditSale
                || s.NotifyOnServiceSale
                || s.NotifyOnReturn
                || s.NotifyOnExpense
                || s.NotifyOnCustomerPayment
                || s.NotifyOnOldDebt
                || s.EnableProductEditAlerts
                || s.EnableProductDeleteAlerts
                || s.EnableProductAddAlerts
                || s.EnableProductPackagingAlerts
                || custom.Distinct().Count() > 1;
        }

        /// <summary>
        /// The level the page opens on: the admin's saved choice, or,
        /// when none was saved, what his settings are asking for.
        /// </summary>
        internal static bool OpensAdvanced(WhatsAppSettings s) =>
            s.AdvancedView ?? UsesAdvanced(s);

        /// <summary>
        /// What the screen saves: a copy of the stored settings with
        /// every value the screen edits taken from the screen, and all
        /// other values kept as stored.
        /// </summary>
        internal static WhatsAppSettings Merge(WhatsAppSettings stored, WhatsAppSettings screen)
        {
            // Working on a clone leaves stored unchanged, and every property not assigned below
            // keeps its stored value.
            var s = Clone(stored);

            s.EnableNotifications = screen.EnableNotifications;

            // Copied as is, null included, so a toggle the screen left unset goes on following
            // EnableNotifications after the save.
            s.NotifyCustomerOnCashSale = screen.NotifyCustomerOnCashSale;
            s.NotifyCustomerOnCreditSale = screen.NotifyCustomerOnCreditSale;
            s.NotifyCustomerOnServiceSale = screen.NotifyCustomerOnServiceSale;
            s.NotifyCustomerOnReturn = screen.NotifyCustomerOnReturn;
            s.NotifyCustomerOnPayment = screen.NotifyCustomerOnPayment;
            s.NotifyCustomerOnOldDebt = screen.NotifyCustomerOnOldDebt;

            // These admin alert flags are also UsesAdvanced tests, so saving any of them true
            // makes the page open advanced next time unless AdvancedView is saved.
            s.DailyReportEnabled = screen.DailyReportEnabled;
            s.NotifyOnCashSale = screen.NotifyOnCashSale;
            s.NotifyOnCreditSale = screen.NotifyOnCreditSale;
            s.NotifyOnServiceSale = screen.NotifyOnServiceSale;
            s.NotifyOnReturn = screen.NotifyOnReturn;
            s.NotifyOnExpense = screen.NotifyOnExpense;
            s.NotifyOnCustomerPayment = screen.NotifyOnCustomerPayment;
            s.NotifyOnOldDebt = screen.NotifyOnOldDebt;

            // Product alert flags, each also one of the UsesAdvanced tests.
            s.EnableProductEditAlerts = screen.EnableProductEditAlerts;
            s.EnableProductDeleteAlerts = screen.EnableProductDeleteAlerts;
            s.EnableProductAddAlerts = screen.EnableProductAddAlerts;
            s.EnableProductPackagingAlerts = screen.EnableProductPackagingAlerts;

            // Trimmed on the way out: a padded number is not the number
            // that was typed.
            s.AdminRecipients = screen.AdminRecipients
                .Select(r => new WhatsAppRecipient
                {
                    Name = r.Name?.Trim() ?? "",
                    Phone = r.Phone?.Trim() ?? "",
                    ReceiveDailyReport = r.ReceiveDailyReport,
                    ReceiveOperations = r.ReceiveOperations,
                    ReceiveProductAlerts = r.ReceiveProductAlerts,
                })
                .ToList();

            // A null choice is saved as null, leaving OpensAdvanced to fall back on UsesAdvanced
            // when the page opens.
            s.AdvancedView = screen.AdvancedView;

            // The result shares no recipient objects with screen, and stored itself is never
            // modified.
            return s;
        }

        /// <summary>
        /// Full copy through the JSON serializer, so every property that
        /// can be saved, including ones added later, survives the copy.
        /// </summary>
        internal static WhatsAppSettings Clone(WhatsAppSettings s) =>
            JsonSerializer.Deserialize<WhatsAppSettings>(JsonSerializer.Serialize(s)) ?? new();

        /// <summary>
        /// The headline for a silent WhatsApp service. Null when there
        /// is nothing to show.
        /// </summary>
        internal static string? SilenceText(
            WhatsAppSilence silence,
            bool repairing,
            bool repairFailed,
            string? serverIp) => silence switch
        {
            WhatsAppSilence.None => null,
            _ when repairing => "جارٍ الإصلاح…",
            WhatsAppSilence.NotInstalled => "خدمة الواتساب غير مثبّتة",
            WhatsAppSilence.Stopped => "خدمة الواتساب متوقّفة",
            WhatsAppSilence.Starting => "خدمة الواتساب تبدأ الآن",
            WhatsAppSilence.KeyRefused => "خدمة الواتساب ترفض البرنامج",
            WhatsAppSilence.ServerUnreachable
                when !string.IsNullOrWhiteSpace(serverIp) => $"السيرفر {serverIp} لا يردّ",
            WhatsAppSilence.ServerUnreachable => "السيرفر لا يردّ",
            WhatsAppSilence.NoKey => "لا مفتاح من السيرفر",
            _ => "خدمة الواتساب لا تستجيب",
        };

        /// <summary>
        /// The saved sign-in text, shown only when the service answered,
        /// is neither connected nor showing a QR code, and holds a saved
        /// session. The wording depends on whether relinking is advised.
        /// </summary>
        internal static string? SavedLinkText(
            bool serviceAnswered,
            bool connected,
            bool showingQr,
            bool? hasSession,
            bool? relinkAdvised)
        {
            // Any one condition hides the text. hasSession must be exactly true, so null hides it
            // just as false does.
            if (!serviceAnswered || connected || showingQr || hasSession != true)
                return null;

            // Only an explicit true picks the relink wording; null or false gives the saved-link
            // wording.
            return relinkAdvised == true
                ? "الواتساب يرفض هذا الربط"
                : "الربط محفوظ، سيعود وحده";
        }

        /// <summary>
        /// The instruction shown under the silence text. None while a
        /// repair is running; after a failed repair, a call to support;
        /// for an unreachable server, a reminder to check it.
        /// </summary>
        internal static string? SilenceHint(
            WhatsAppSilence silence,
            bool repairing,
            bool repairFailed) =>
            silence is WhatsAppSilence.None || repairing
                ? null
                : repairFailed
                    ? "تعذّر الإصلاح، اتصل بالدعم"
                    : silence is WhatsAppSilence.ServerUnreachable
                        ? "تأكّد أن السيرفر يعمل"
                        : null;
    }
}
