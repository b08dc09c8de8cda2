using System.Collections.Generic;
using pos_app.Models;

namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>نتيجة تطبيق التعبئة المعروفة على سطرٍ ذكاء خام.</summary>
    public sealed class DraftPackagingDecision
    {
        /// <summary>فهرس الوحدة المطبّقة ضمن <see cref="Display"/>.</summary>
        public int SelectedIndex { get; init; }

        /// <summary>معرّف الوحدة المطبّقة (أو null إن لم يوجد صنف/وحدات).</summary>
        public int? PackagingId { get; init; }

        /// <summary>اسم الوحدة المطبّقة.</summary>
        public string PackagingName { get; init; } = "1";

        /// <summary>عدد القطع في الوحدة المطبّقة.</summary>
        public int PackagingUnits { get; init; } = 1;

        /// <summary>سعر بيع الوحدة المطبّقة.</summary>
        public decimal SalePrice { get; init; }

        /// <summary>قائمة التعبئات المعروضة على الصف.</summary>
        public List<ProductPackaging> Display { get; init; } = new();

        /// <summary>هل الوحدة المعروفة تطابق الأكبر المعروض.</summary>
        public bool MatchesLargest { get; init; }

        /// <summary>فرق عدد القطع عن الوحدة الأكبر حين لا تطابقها.</summary>
        public int LargestMismatch { get; init; }
    }
}
