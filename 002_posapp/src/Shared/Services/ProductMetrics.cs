/*
 * Turns one product's raw sales, purchase and count facts into daily rates and ranking figures for
 * the screens that show products. Every rate divides by AvailableDays, which ties the observation
 * span to whether the item is still on the shelf, so profit, units, regularity, cover and lost
 * profit share one denominator. Shelf status and the reference day come from ProductStatusRule,
 * fed with the dates held here. RankScore and IsPromising split products by sale days, and Facts
 * packs the same numbers into a StatusFacts for the status engine. ExpectationSet and
 * RecurringPostResult are small result holders kept alongside.
 */
using System;
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// المقاييس الخام التي تصف منتجًا — دفتر واحد لكل شاشة تعرضه، فلا تُعاد صياغتها في كل شاشة.
    /// </summary>
    public sealed class ProductPulse
    {
        /// <summary>
        /// أقل فترة مشاهدة بالأيام تُقسم عليها المعدلات اليومية.
        /// </summary>
        public const int MinObservationDays = 7;
        /// <summary>
        /// دورة الشراء — أسبوع.
        /// </summary>
        public const int PurchaseCycleDays = 7;

        /// <summary>صافي ربح فترة الترتيب، بعد الاقتطاعات.</summary>
        public decimal Profit { get; set; }
        /// <summary>صافي ربح السنة الكاملة — المعيار الموحّد الذي تعرضه كل شاشة.</summary>
        public decimal ProfitYear { get; set; }
        /// <summary>الأيام المختلفة لبيع هذا الصنف خلال السنة الكاملة.</summary>
        public int SaleDaysYear { get; set; }
        /// <summary>آخر بيع فعلي داخل فترة الترتيب.</summary>
        public DateTime? LastSale { get; set; }
        /// <summary>أول بيع فعلي داخل فترة الترتيب.</summary>
        public DateTime? FirstSale { get; set; }
        /// <summary>عدد الأيام المختلفة التي بيع فيها الصنف داخل فترة الترتيب.</summary>
        public int SaleDays { get; set; }
        /// <summary>الوحدات المباعة داخل فترة الترتيب.</summary>
        public double Units { get; set; }

        /// <summary>صافي الربح بلا أي سقف زمني.</summary>
        public decimal ProfitAll { get; set; }
        /// <summary>الأيام المختلفة لبيع هذا الصنف بلا سقف زمني.</summary>
        public int SaleDaysAll { get; set; }
        /// <summary>أول بيع مسجّل لهذا الصنف بلا سقف زمني.</summary>
        public DateTime? FirstSaleAll { get; set; }
        /// <summary>آخر توريد فعلي للصنف.</summary>
        public DateTime? LastPurchase { get; set; }

        /// <summary>أول توريد فعلي للصنف داخل فترة الترتيب.</summary>
        public DateTime? FirstPurchase { get; set; }

        /// <summary>آخر جردٍ للصنف — ليس توريدًا، لكنه يبيّن أن الكمية في المحل فعلًا.</summary>
        public DateTime? LastCount { get; set; }

        /// <summary>
        /// آخر بيع في المحل كله.
        /// </summary>
        public DateTime? ShopLastSale { get; set; }

        /// <summary>
        /// ما اقتُطع من الربح. الربح الإجمالي هو Profit مضافًا إليه هذا.
        /// </summary>
        public decimal Deducted { get; set; }

        /// <summary>
        /// الربح الإجمالي — قبل الاقتطاعات. Profit + Deducted.
        /// </summary>
        public decimal GrossProfit => Profit + Deducted;

        /// <summary>
        /// خصمٌ على الربح — عمولة مثلاً، مع الحفاظ على الرقم الأصلي.
        /// </summary>
        public void Deduct(decimal amount)
        {
            // Zero or negative amounts are ignored, so Deducted only grows and GrossProfit stays
            // equal to the profit before any deduction.
            if (amount <= 0) return;
            Profit -= amount;
            Deducted += amount;
        }

        /// <summary>هل سُجّل لهذا الصنف بيع؟</summary>
        public bool HasSales => LastSale.HasValue && SaleDaysAll > 0;

        /// <summary>
        /// اليوم الذي تُحسب عنده الفترات، بحسب آخر بيع في المحل.
        /// </summary>
        public DateTime ReferenceDay(DateTime today)
            => ProductStatusRule.ReferenceDay(ShopLastSale, today);

        /// <summary>
        /// هل نفد الصنف على الأرجح، بحسب البيع والتوريد والجرد.
        /// </summary>
        public bool IsProbablyOut(double quantity, DateTime today)
            => ProductStatusRule.IsProbablyOut(SaleDays, FirstSale, LastSale, quantity, LastPurchase, LastCount, ReferenceDay(today));

        /// <summary>
        /// A product counts as on the shelf only with a positive quantity and when
        /// ProductStatusRule does not judge it probably sold out, so zero or negative stock is
        /// never on the shelf.
        /// </summary>
        public bool IsOnShelf(double quantity, DateTime today)
            => quantity > 0 && !IsProbablyOut(quantity, today);

        /// <summary>
        /// فترة المقام: من أوّل يوم بيع إلى يوم المرجع ما دام الصنف على الرف، وإلا إلى آخر بيع فعلي،
        /// محصورة بين MinObservationDays وWindowDays.
        /// </summary>
        public double AvailableDays(DateTime today, double quantity)
        {
            // With no sale inside the ranking period the span is 0, and every rate built on it
            // returns 0 instead of dividing.
            if (SaleDays <= 0 || FirstSale == null || LastSale == null) return 0;

            // An item still on the shelf keeps accruing days up to the reference day, which
            // dilutes its rate while it sits unsold; one that is out stops at its last sale, so
            // days with no stock are not held against it.
            var end = IsOnShelf(quantity, today) ? ReferenceDay(today) : LastSale.Value.Date;

            // لا تنتهي الفترة قبل آخر بيع فعلي.
            if (end < LastSale.Value.Date) end = LastSale.Value.Date;

            // The +1 counts both end days: first sale and end on the same day give 1, which the
            // next line raises to 7; a first sale 200 days before the end gives 201, capped to 90
            // by the default WindowDays.
            double span = (end - FirstSale.Value.Date).TotalDays + 1;
            if (span < MinObservationDays) span = MinObservationDays;
            if (span > WindowDays) span = WindowDays;
            return span;
        }

        /// <summary>صافي الربح اليومي المتوسط خلال الفترة الزمنية.</summary>
        public double DailyProfit(DateTime today, double quantity)
        {
            double span = AvailableDays(today, quantity);
            // For example, Profit 140 over a 7-day span gives 20 per day; a loss in the period
            // gives a negative rate.
            return span > 0 ? (double)Profit / span : 0;
        }

        /// <summary>
        /// الوحدات المباعة في اليوم خلال الفترة المرصودة.
        /// </summary>
        public double DailyUnits(DateTime today, double quantity)
        {
            double span = AvailableDays(today, quantity);
            // Units sold divided by the same span as DailyProfit, so 21 units over 7 days gives 3
            // a day.
            return span > 0 ? Units / span : 0;
        }

        /// <summary>انتظام البيع في الفترة: نسبة أيام البيع إلى طول الفترة.</summary>
        public double Regularity(DateTime today, double quantity)
        {
            double span = AvailableDays(today, quantity);
            // Sale days over the span, capped at 1: 5 sale days over a 7-day floor give about
            // 0.71, while 7 sale days in a 7-day span give 1.
            return span > 0 ? Math.Min(1, (double)SaleDays / span) : 0;
        }

        /// <summary>
        /// كم يومًا يكفي المخزون الحالي بمعدل البيع اليومي؛ صفر إن لم يكن على الرف.
        /// </summary>
        public double CoverDays(double quantity, DateTime today)
        {
            // An item that is not on the shelf has no cover at all, which LostPerCycle then treats
            // as a full cycle of lost days.
            if (!IsOnShelf(quantity, today)) return 0;
            double units = DailyUnits(today, quantity);
            // On the shelf but with no daily sales, stock lasts without limit; LostPerCycle reads
            // infinity as nothing lost.
            if (units <= 0) return double.PositiveInfinity;
            return quantity / units;
        }

        /// <summary>
        /// الربح الذي يُفقد في دورة الشراء لأن المخزون لا يكفيها.
        /// </summary>
        public double LostPerCycle(double quantity, DateTime today, int horizonDays = PurchaseCycleDays)
        {
            double cover = CoverDays(quantity, today);
            if (double.IsPositiveInfinity(cover)) return 0;
            // Cover of 3 days against a 7-day cycle leaves a gap of 4; at 20 profit a day that is
            // 80 lost per cycle.
            double gap = (double)horizonDays - cover;
            if (gap <= 0) return 0; // يكفي أسبوعه
            double daily = DailyProfit(today, quantity);
            return daily > 0 ? daily * gap : 0;
        }

        /// <summary>
        /// درجة الترتيب: الربح اليومي موزونًا بانتظام البيع، لصنف بيع ستة أيام على الأقل ولا يخسر.
        /// </summary>
        public double RankScore(DateTime today, double quantity, decimal salePrice, decimal purchasePrice)
        {
            // Fewer than six sale days scores 0 here; items with three to five sale days are
            // picked out by IsPromising instead.
            if (SaleDays < 6) return 0;

            // The loss check is given GrossProfit, so a deduction such as a commission does not by
            // itself mark the item as loss-making.
            if (ProductStatusRule.IsLossMaking(GrossProfit, SaleDays, salePrice, purchasePrice)) return 0;

            double daily = DailyProfit(today, quantity);
            if (daily <= 0) return 0;

            // Regularity scales the daily profit between half and full weight: 20 a day at
            // regularity 0.5 scores 20 × 0.75 = 15.
            return daily * (0.5 + 0.5 * Regularity(today, quantity));
        }

        /// <summary>صنف واعد: بيع من ثلاثة إلى خمسة أيام، لا يخسر، وربحه اليومي موجب.</summary>
        public bool IsPromising(DateTime today, double quantity, decimal salePrice, decimal purchasePrice)
            => SaleDays >= 3 && SaleDays < 6
                && !ProductStatusRule.IsLossMaking(GrossProfit, SaleDays, salePrice, purchasePrice)
                && DailyProfit(today, quantity) > 0;
        /// <summary>
        /// All-time profit per day, weighted by all-time regularity, spanning from the first
        /// recorded sale to the last sale in the ranking period with a 30-day floor. With no sale
        /// in the period, or no all-time profit, it returns 0. Example: ProfitAll 300 over 30 days
        /// with 15 sale days gives 10 × (0.5 + 0.5 × 0.5) = 7.5.
        /// </summary>
        public double ForgottenRate()
        {
            if (ProfitAll <= 0 || SaleDaysAll <= 0 || FirstSaleAll == null || LastSale == null) return 0;
            int span = Math.Max(30,
                (LastSale.Value.Date - FirstSaleAll.Value.Date).Days + 1);
            double regularity = Math.Min(1, (double)SaleDaysAll / span);
            return (double)ProfitAll / span * (0.5 + 0.5 * regularity);
        }

        /// <summary>يجمع الحقائق كما يقرأها المحرك ويطلب قرارها.</summary>
        public StatusFacts Facts(double quantity, double? minimumQuantity, DateTime? createdAt,
                                 decimal salePrice, decimal purchasePrice, DateTime today)
            => new StatusFacts
            {
                ProfitYear = ProfitYear,
                DailyProfit = DailyProfit(today, quantity),
                SaleDaysYear = SaleDaysYear,
                LastSale = LastSale,

                Quantity = quantity, MinimumQuantity = minimumQuantity, CreatedAt = createdAt,
                SalePrice = salePrice, PurchasePrice = purchasePrice,
                ProfitRecent = GrossProfit, DeductedRecent = Deducted,
                SaleDaysRecent = SaleDays, FirstSaleRecent = FirstSale,
                ProfitAll = ProfitAll, SaleDaysAll = SaleDaysAll, FirstSaleAll = FirstSaleAll,
                LastPurchase = LastPurchase, LastCount = LastCount,
                AsOf = ShopLastSale,
                CoverDays = CoverDays(quantity, today),
            };

        /// <summary>
        /// عدد أيام الفترة — 90 افتراضيًا.
        /// </summary>
        public int WindowDays { get; set; } = 90;
    }

    /// <summary>
    /// Holds two read-only maps keyed by product id, one of expected sales and one of the first day
    /// a positive count was known.
    /// </summary>
    public sealed class ExpectationSet
    {
        /// <summary>
        /// A shared instance with both maps empty, so Any is false and lookups find nothing.
        /// </summary>
        public static readonly ExpectationSet Empty = new ExpectationSet(
            new System.Collections.Generic.Dictionary<int, decimal>(),
            new System.Collections.Generic.Dictionary<int, System.DateTime>());

        /// <summary>Expectation of sales for the selected period, by ProductId.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<int, decimal> DailySales { get; }

        /// <summary>First day on which a count of each product was known positive.</summary>
        public System.Collections.Generic.IReadOnlyDictionary<int, System.DateTime> FirstPositiveCount { get; }

        /// <summary>
        /// Looks only at DailySales; a set with counts but no sales still reports nothing.
        /// </summary>
        public bool Any => DailySales.Count > 0;

        public ExpectationSet(
            System.Collections.Generic.IReadOnlyDictionary<int, decimal> dailySales,
            System.Collections.Generic.IReadOnlyDictionary<int, System.DateTime> firstPositiveCount)
        {
            // Both maps are stored as given, without a null check.
            DailySales = dailySales;
            FirstPositiveCount = firstPositiveCount;
        }
    }

    /// <summary>
    /// Result of posting the due recurring entries: what was posted and, in <see cref="Errors"/>,
    /// what failed.
    /// </summary>
    public sealed class RecurringPostResult
    {
        /// <summary>
        /// Both lists start empty and cannot be replaced, only added to, so a caller always gets
        /// non-null lists even when nothing was due.
        /// </summary>
        public System.Collections.Generic.List<string> Posted { get; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Errors { get; } = new System.Collections.Generic.List<string>();
    }
}
