/*
 * Decides one status label per product from a StatusFacts snapshot. Resolve tries the rules in a
 * fixed order: loss, trial, probably out, forgotten, then a split on whether the product is
 * proven. The first rule that holds wins, so a product that matches several rules gets the
 * earliest one. The single predicates are public so other code can test one condition with the
 * same thresholds, and every date comparison works on whole calendar days. IsBuyable and
 * MatchesFilter then group the resulting labels for buying lists and filters.
 */
using System;

namespace pos_app.Shared.Helpers
{
    public static class ProductStatusRule
    {
        
        /// <summary>
        /// NotComputed is kept out of AllStatuses and is never returned by Resolve.
        /// </summary>
        public const string NotComputed = "—";
        public const string StatusNew = "جديد";
        public const string StatusCatalog = "كتالوج";
        public const string StatusLoss = "خسارة";
        public const string StatusTrial = "تجربة";
        public const string StatusProbablyOut = "غالباً نافد";
        public const string StatusRunningOut = "سينفد قريباً";
        public const string StatusForgotten = "منسيّ";
        public const string StatusActive = "نشط";
        public const string StatusShortage = "ناقص";
        public const string StatusStagnant = "راكد";

        /// <summary>
        /// MinAgeDaysToJudge also serves as the recent-sale window in IsSellingNow.
        /// </summary>
        public const int StagnantAfterDays = 30;
        public const int PurchaseCycleDays = 7;
        public const int ProvenSaleDaysPerYear = 5;
        public const int MinRankSaleDays = 6;
        public const int PromisingSaleDays = 3;
        public const int PhantomMinSaleDays = 10;
        public const int PhantomMinSilenceDays = 7;
        public const double PhantomGapMultiplier = 3;
        public const int ForgottenAbsentDays = 60;
        public const int ForgottenMinSaleDays = 8;
        public const double ForgottenMaxQuantity = 5;
        public const int LossMinSaleDays = 2;
        public const int MinAgeDaysToJudge = 30;

        /// <summary>
        /// Holds the ten labels Resolve can return.
        /// </summary>
        public static readonly string[] AllStatuses =
        {
            StatusActive, StatusTrial, StatusNew, StatusShortage, StatusProbablyOut,
            StatusRunningOut, StatusStagnant, StatusCatalog, StatusForgotten, StatusLoss
        };

        public static bool IsTooNewToJudge(DateTime? createdAt) =>
            IsTooNewToJudge(createdAt, null, DateTime.Now.Date);

        /// <summary>
        /// Age counts from the earlier of creation and first sale, so a product created yesterday
        /// but first sold 40 days ago is already judged. With neither date known, a product is
        /// never too new.
        /// </summary>
        public static bool IsTooNewToJudge(DateTime? createdAt, DateTime? firstSaleAll, DateTime today)
        {
            var age = AgeReference(createdAt, firstSaleAll);
            return age.HasValue && (today.Date - age.Value.Date).TotalDays < MinAgeDaysToJudge;
        }


        /// <summary>
        /// Returns the earlier date and is null only when both are null.
        /// </summary>
        public static DateTime? AgeReference(DateTime? createdAt, DateTime? firstSaleAll)
        {
            if (!createdAt.HasValue) return firstSaleAll;
            if (!firstSaleAll.HasValue) return createdAt;
            return createdAt.Value < firstSaleAll.Value ? createdAt : firstSaleAll;
        }


        public static bool IsSellingNow(DateTime? lastSale) => IsSellingNow(lastSale, DateTime.Now.Date);

        /// <summary>
        /// The window is 30 days inclusive. A last sale dated after today gives negative days and
        /// still counts.
        /// </summary>
        public static bool IsSellingNow(DateTime? lastSale, DateTime today) =>
            lastSale.HasValue && (today.Date - lastSale.Value.Date).TotalDays <= MinAgeDaysToJudge;


        public static bool IsProven(decimal profitYear, double dailyProfit, int saleDaysYear, DateTime? lastSale) =>
            IsProven(profitYear, dailyProfit, saleDaysYear, lastSale, DateTime.Now.Date);

        /// <summary>
        /// Needs positive yearly or daily profit and either 5 sale days in the year or a sale in
        /// the last 30 days, so one profitable sale last week already proves a product.
        /// </summary>
        public static bool IsProven(decimal profitYear, double dailyProfit, int saleDaysYear, DateTime? lastSale,
            DateTime today) =>
            (profitYear > 0m || dailyProfit > 0) &&
            (saleDaysYear >= ProvenSaleDaysPerYear || IsSellingNow(lastSale, today));


        /// <summary>
        /// Zero or negative stock is always low. A null or non-positive minimum is ignored, so with
        /// a minimum of 4, a quantity of 4 is low but 4.5 is not.
        /// </summary>
        public static bool IsStockLow(double quantity, double? minimumQuantity) =>
            quantity <= 0 || (minimumQuantity.HasValue && minimumQuantity.Value > 0 && quantity <= minimumQuantity.Value);


        /// <summary>
        /// Two or more recent sale days with zero or negative recent profit is a loss, and so is a
        /// shelf price at or below a positive purchase price. A purchase price of 0 never triggers
        /// the price test.
        /// </summary>
        public static bool IsLossMaking(decimal profitRecent, int saleDaysRecent, decimal salePrice,
            decimal purchasePrice) =>
            (saleDaysRecent >= LossMinSaleDays && profitRecent <= 0m) || IsPricedForLoss(salePrice, purchasePrice);

        public static bool IsPricedForLoss(decimal salePrice, decimal purchasePrice) =>
            purchasePrice > 0m && salePrice <= purchasePrice;


        /// <summary>
        /// Gives the silence allowed before a product counts as probably out: three times its
        /// average gap between recent sales, with a floor of 7. Example: 12 sale days over a 30-day
        /// span give a gap of 2.5, and 7.5 rounds to 8 because Math.Round sends halves to even.
        /// Fewer than 10 recent sale days or a missing date yields 0, which IsProbablyOut reads as
        /// no threshold.
        /// </summary>
        public static int SilenceThresholdDays(int saleDaysRecent, DateTime? firstSaleRecent, DateTime? lastSale)
        {
            if (saleDaysRecent < PhantomMinSaleDays || !firstSaleRecent.HasValue || !lastSale.HasValue)
                return 0;
            var typicalGap = (double)Math.Max(1, (lastSale.Value.Date - firstSaleRecent.Value.Date).Days + 1) /
                             saleDaysRecent;
            return Math.Max(PhantomMinSilenceDays, (int)Math.Round(PhantomGapMultiplier * typicalGap));
        }


        /// <summary>
        /// Uses asOf only when it is earlier than today, so a future asOf falls back to today.
        /// </summary>
        public static DateTime ReferenceDay(DateTime? asOf, DateTime today) =>
            asOf.HasValue && asOf.Value.Date < today.Date ? asOf.Value.Date : today.Date;


        /// <summary>
        /// Flags stock on hand that has been silent longer than its threshold, counted up to
        /// referenceDay. A purchase or a stock count on or after the last sale explains the
        /// silence, so either one clears the flag.
        /// </summary>
        public static bool IsProbablyOut(int saleDaysRecent, DateTime? firstSaleRecent, DateTime? lastSale,
            double quantity, DateTime? lastPurchase, DateTime? lastCount, DateTime referenceDay)
        {
            if (quantity <= 0 || !lastSale.HasValue) return false;
            var threshold = SilenceThresholdDays(saleDaysRecent, firstSaleRecent, lastSale);
            if (threshold <= 0) return false;
            if (lastPurchase.HasValue && lastPurchase.Value.Date >= lastSale.Value.Date) return false;
            if (lastCount.HasValue && lastCount.Value.Date >= lastSale.Value.Date) return false;
            return (referenceDay.Date - lastSale.Value.Date).Days > threshold;
        }


        /// <summary>
        /// True when the product was bought within the last 29 days and was either never sold or
        /// last sold at least 60 days before that purchase. A sale on or after the purchase means
        /// the product is already moving, and a purchase dated in the future is rejected.
        /// </summary>
        public static bool IsOnTrial(DateTime? lastPurchase, DateTime? lastSale, DateTime today)
        {
            if (!lastPurchase.HasValue) return false;
            var sinceBuy = (today.Date - lastPurchase.Value.Date).Days;
            if (sinceBuy < 0 || sinceBuy >= StagnantAfterDays) return false;
            if (!lastSale.HasValue) return true;
            if (lastSale.Value.Date >= lastPurchase.Value.Date) return false;

            return (lastPurchase.Value.Date - lastSale.Value.Date).Days >= ForgottenAbsentDays;
        }


        /// <summary>
        /// Requires 8 or more sale days ever, positive total profit, fewer than 6 recent sale days,
        /// at least 60 days of silence up to the reference day, and at most 5 in stock. The
        /// purchase check uses today rather than the reference day and needs no purchase at all or
        /// strictly more than 60 days since buying.
        /// </summary>
        public static bool IsForgotten(decimal profitAll, int saleDaysAll, DateTime? lastSale, double quantity,
            DateTime? lastPurchase, DateTime today, int saleDaysRecent = 0, DateTime? asOf = null)
        {
            if (saleDaysAll < ForgottenMinSaleDays || profitAll <= 0m || !lastSale.HasValue) return false;
            if (saleDaysRecent >= MinRankSaleDays) return false;
            if ((ReferenceDay(asOf, today) - lastSale.Value.Date).Days < ForgottenAbsentDays) return false;
            if (quantity > ForgottenMaxQuantity) return false;

            return !lastPurchase.HasValue || (today.Date - lastPurchase.Value.Date).Days > ForgottenAbsentDays;
        }


        /// <summary>
        /// NaN is treated as unknown, and the default of +Infinity never counts as running out
        /// either.
        /// </summary>
        public static bool IsRunningOut(double coverDays) => !double.IsNaN(coverDays) && coverDays < PurchaseCycleDays;


        /// <summary>
        /// Covers a product with no stock but 3 or more recent sale days at a profit. Resolve uses
        /// it to report an unproven product as a shortage.
        /// </summary>
        public static bool IsPromisingOut(StatusFacts f) =>

            f.Quantity <= 0 && f.SaleDaysRecent >= PromisingSaleDays && f.ProfitRecent > 0m;

        /// <summary>
        /// Fills only the yearly fields, so recent counts stay 0, prices 0, purchase dates null and
        /// CoverDays infinite. Loss, trial, probably out, forgotten, promising and running out
        /// therefore cannot fire here.
        /// </summary>
        public static string Resolve(decimal profitYear, double dailyProfit, int saleDaysYear,
            DateTime? lastSale, double quantity, double? minimumQuantity, DateTime? createdAt) =>
            Resolve(new StatusFacts
                {
                    ProfitYear = profitYear,
                    DailyProfit = dailyProfit,
                    SaleDaysYear = saleDaysYear,
                    LastSale = lastSale,
                    Quantity = quantity,
                    MinimumQuantity = minimumQuantity,
                    CreatedAt = createdAt
                },
                DateTime.Now.Date);


        /// <summary>
        /// Loss outranks everything, and trial is skipped for new or low-stock items so they fall
        /// through to shortage or new. Unproven products end as shortage if promising, then new,
        /// then stagnant with stock or catalog without it. Proven ones end as shortage, running out
        /// or active. Example: a proven item with 3 in stock and a minimum of 5 is a shortage
        /// before cover days are read.
        /// </summary>
        public static string Resolve(StatusFacts f, DateTime today)
        {
            var day = today.Date;
            if (IsLossMaking(f.ProfitRecent, f.SaleDaysRecent, f.SalePrice, f.PurchasePrice))
                return StatusLoss;

            var tooNew = IsTooNewToJudge(f.CreatedAt, f.FirstSaleAll, day);
            var lowStock = IsStockLow(f.Quantity, f.MinimumQuantity);
            if (!tooNew && !lowStock && IsOnTrial(f.LastPurchase, f.LastSale, day))
                return StatusTrial;


            // The silence rules measure up to AsOf when it is in the past, while the age and trial
            // checks use today.
            var referenceDay = ReferenceDay(f.AsOf, day);
            if (IsProbablyOut(f.SaleDaysRecent, f.FirstSaleRecent, f.LastSale, f.Quantity,
                    f.LastPurchase, f.LastCount, referenceDay))
                return StatusProbablyOut;

            if (IsForgotten(f.ProfitAll, f.SaleDaysAll, f.LastSale, f.Quantity, f.LastPurchase, day,
                    f.SaleDaysRecent, f.AsOf))
                return StatusForgotten;

            if (!IsProven(f.ProfitYear, f.DailyProfit, f.SaleDaysYear, f.LastSale, day))
            {
                if (IsPromisingOut(f)) return StatusShortage;
                if (tooNew) return StatusNew;
                return f.Quantity > 0 ? StatusStagnant : StatusCatalog;
            }

            if (lowStock) return StatusShortage;
            return IsRunningOut(f.CoverDays) ? StatusRunningOut : StatusActive;
        }


        /// <summary>
        /// Marks the four labels that call for buying stock.
        /// </summary>
        public static bool IsBuyable(string statusKind) => statusKind == StatusShortage ||
                                                              statusKind == StatusProbablyOut ||
                                                              statusKind == StatusRunningOut ||
                                                              statusKind == StatusForgotten;


        /// <summary>
        /// A null or empty filter matches everything. The active filter also shows trial items, and
        /// the shortage filter also shows probably-out and running-out ones. Any other filter needs
        /// an exact match.
        /// </summary>
        public static bool MatchesFilter(string statusKind, string filter)
        {
            if (string.IsNullOrEmpty(filter) || statusKind == filter) return true;
            return filter switch
            {
                StatusActive => statusKind == StatusTrial,
                StatusShortage => statusKind == StatusProbablyOut || statusKind == StatusRunningOut,
                _ => false
            };
        }
    }


    /// <summary>
    /// Serves as the input snapshot for Resolve. CoverDays defaults to +Infinity, so a record that
    /// never sets it is not running out.
    /// </summary>
    public sealed record StatusFacts
    {

        public decimal ProfitYear { get; init; }
        public double DailyProfit { get; init; }
        public int SaleDaysYear { get; init; }
        public DateTime? LastSale { get; init; }
        public double Quantity { get; init; }
        public double? MinimumQuantity { get; init; }
        public DateTime? CreatedAt { get; init; }
        public decimal SalePrice { get; init; }
        public decimal PurchasePrice { get; init; }
        public decimal ProfitRecent { get; init; }
        public int SaleDaysRecent { get; init; }
        public DateTime? FirstSaleRecent { get; init; }
        public decimal ProfitAll { get; init; }
        public int SaleDaysAll { get; init; }
        public DateTime? FirstSaleAll { get; init; }
        public DateTime? LastPurchase { get; init; }

        public DateTime? LastCount { get; init; }

        /// <summary>
        /// When set to a past day, the silence checks in IsProbablyOut and IsForgotten count up to
        /// it instead of today.
        /// </summary>
        public DateTime? AsOf { get; init; }


        public decimal DeductedRecent { get; init; }
        public double CoverDays { get; init; } = double.PositiveInfinity;
    }
}
