namespace pos_app.Screens.Purchases.ViewModels
{
    /// <summary>
    /// قرارات مسودة الشراء الخالصة بلا حالة: صيغةٌ واحدةٌ لسطر الفاتورة، سواءٌ وضع يدوي أم وضع الذكاء.
    ///
    /// القاعدة الواحدة تحت كل قراراتها: السطر الذي فيه معلومةٌ حقيقية (صنف مربوط أو اسم نصّي حرّ)
    /// سطر فاتورة يُحفظ مسوَّدةً. فاتورةٌ بلا أصناف لا تصير مستنداً أبداً.
    /// </summary>
    public static class AutoDraftRule
    {
        /// <summary>سطر الفاتورة: مربوط كان أو اسماً حراً ⇒ مسودة؛ صفر/فارغ ⇒ لا.
        /// في الوضع العادي كما في الذكاء سواء.</summary>
        public static bool ShouldSaveLine(int? productId, string? productName)
            => (productId ?? 0) > 0 || !string.IsNullOrWhiteSpace(productName);

        /// <summary>بعد المسح: المؤشّر ينتقل لخانة الاسم فقط إن جاء من الماسح ولم يُعثر على الصنف.</summary>
        public static bool FocusMovesToName(bool fromScanner, bool productFound)
            => fromScanner && !productFound;

        /// <summary>استعادة الربط: تصحّ فقط لصفٍّ مربوطٍ بصنف؛ الصف الحرّ لا يُستعاد ربطه.</summary>
        public static bool RestoresLinked(int? productId) => (productId ?? 0) > 0;

        /// <summary>هل ثمّةُ مسودةُ شراء يستحقّ الاحتفاظ بها (ذاكرة التعافي بعد الانقطاع)؟
        /// فقط إن كان فيها سطرٌ صالح واحد على الأقل.</summary>
        public static bool ShouldKeepDraft(int validLineCount) => validLineCount > 0;

        /// <summary>الحفظ التلقائي: يلزمه مورد، ولا يجري في وضع الذكاء
        /// حيث يقوم الدفع مقام الحفظ الصريح.</summary>
        public static bool ShouldAutoSave(bool hasSupplier, bool isAiMode)
            => hasSupplier && !isAiMode;

        /// <summary>شريط رصيد الورقة يظهر في وضع الذكاء فقط.</summary>
        public static bool ShowPaperBalance(bool isAiMode) => isAiMode;

        /// <summary>بعد مسح باركود: هل يُضاف سطرٌ جديد؟ دائماً خارج وضع الذكاء،
        /// وفي وضع الذكاء فقط إن لم يبقَ في المسودة سطرٌ غير مربوط.</summary>
        public static bool ScanFallsBackToNewLine(bool isAiMode, int unlinkedDraftLines)
            => !isAiMode || unlinkedDraftLines == 0;
    }
}
