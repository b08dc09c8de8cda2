/*
 * Guard alerts for product changes: added, edited (name, barcode, prices, stock) and packaging.
 * Quantities are written as the stock screens show them (WhatsAppPackText). Inside a bulk
 * security context they are counted for the one summary instead (WhatsAppService.Notify.cs).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using pos_app.Models;

namespace pos_app.Shared.Services
{
    public sealed partial class WhatsAppService
    {

        /// <summary>
        /// The override, when given, replaces the signed-in user's name on the "by" line.
        /// </summary>
        private static string By(string userName, string? actorOverride) => "👤 بواسطة: " + (actorOverride ?? userName);

        /// <summary>
        /// Counts as a product alert: inside a bulk context it is counted, not sent. Prices are
        /// written with N2 and no currency suffix.
        /// </summary>
        public void NotifyProductAdd(Product product, string userName, string? actorOverride = null)
            => ToGuard(s => s.EnableProductAddAlerts, Compose(null, "🛡️ صنف جديد",
                "📦 " + product.Name, "🔖 الباركود: " + product.Barcode,
                $"💰 سعر البيع: {product.SalePrice:N2}", $"🏷️ سعر الشراء: {product.PurchasePrice:N2}",
                "📊 الكمية: " + WhatsAppPackText.Stock(product), By(userName, actorOverride),
                $"🕐 {DateTime.Now:yyyy-MM-dd HH:mm}"));

        /// <summary>
        /// Compares name, barcode, both prices and quantity. Each field that differs becomes a
        /// bulleted "old ← new" line.
        /// </summary>
        public void NotifyProductEdit(Product original, Product updated, string userName, string? actorOverride = null)
        {
            var changes = new List<string>();
            if (original.Name != updated.Name) changes.Add($"الاسم: {original.Name} ← {updated.Name}");
            if (original.Barcode != updated.Barcode) changes.Add($"الباركود: {original.Barcode} ← {updated.Barcode}");
            if (original.SalePrice != updated.SalePrice) changes.Add($"سعر البيع: {original.SalePrice:N2} ← {updated.SalePrice:N2}");
            if (original.PurchasePrice != updated.PurchasePrice) changes.Add($"سعر الشراء: {original.PurchasePrice:N2} ← {updated.PurchasePrice:N2}");
            // Both quantities are written as the stock screens show them, rather than as raw
            // numbers.
            if (original.Quantity != updated.Quantity)
                changes.Add($"الكمية: {WhatsAppPackText.Stock(original)} ← {WhatsAppPackText.Stock(updated)}");
            // A save that changed none of the five fields sends nothing and is not counted in a
            // bulk context.
            if (changes.Count == 0) return;
            ToGuard(s => s.EnableProductEditAlerts, Compose(null, "🛡️ تعديل صنف",
                "📦 " + updated.Name, string.Join("\n", changes.Select(c => "  • " + c)),
                By(userName, actorOverride), $"🕐 {DateTime.Now:yyyy-MM-dd HH:mm}"));
        }

        /// <summary>
        /// The change text comes ready-made from the caller and is shown as a single bullet.
        /// </summary>
        public void NotifyProductPackagingChange(Product product, string change, string by, string? actorOverride = null)
            => ToGuard(s => s.EnableProductPackagingAlerts, Compose(null, "🛡️ تعديل تعبئة",
                "📦 " + product.Name, "  • " + change, By(by, actorOverride), $"🕐 {DateTime.Now:yyyy-MM-dd HH:mm}"));
    }
}
