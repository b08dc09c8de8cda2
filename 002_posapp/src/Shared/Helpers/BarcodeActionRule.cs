/*
 * What to do with a barcode typed or scanned into a product's barcode list, decided from who owns
 * it now (ProductService.InspectBarcodeAsync). The product barcodes dialog and the supervisor's
 * phone page share it, so both give the same answer and ask the same question.
 */
using pos_app.Shared.Services;

namespace pos_app.Shared.Helpers
{
    public static class BarcodeActionRule
    {
        /// <param name="sourceVariantCount">How many barcodes the owning product holds, this one included;
        /// one or none means taking it empties the owner, which is a merge rather than a detach.</param>
        public static BarcodeActionKind Decide(BarcodeOwnerKind kind, int sourceVariantCount) => kind switch
        {
            BarcodeOwnerKind.Here => BarcodeActionKind.AlreadyHere,
            BarcodeOwnerKind.Dead => BarcodeActionKind.RejectDead,
            BarcodeOwnerKind.Packaging => BarcodeActionKind.RejectPackaging,
            BarcodeOwnerKind.Standalone => BarcodeActionKind.ConfirmMerge,
            BarcodeOwnerKind.OtherGroup => sourceVariantCount > 1
                ? BarcodeActionKind.ConfirmDetach : BarcodeActionKind.ConfirmMerge,
            _ => BarcodeActionKind.AddLocal,
        };

        public static BarcodeActionKind Decide(BarcodeOwnerInfo info) =>
            info is null ? BarcodeActionKind.AddLocal : Decide(info.Kind, info.SourceVariantCount);

        /// <summary>The question to put before a merge or a detach; empty for the other actions.</summary>
        public static string Question(BarcodeActionKind action, BarcodeOwnerInfo info)
        {
            switch (action)
            {
                case BarcodeActionKind.ConfirmMerge:
                    return $"«{info.ProductName}» صنفٌ مستقل في المخزون (الكمية: {info.Quantity:0.##} · السعر: {info.SalePrice:0.##}). "
                           + "ضمُّه هنا يجعله نوعاً في هذا الصنف، وتنتقل كميته إليه، ويختفي من المخزون كصنفٍ مستقل. "
                           + "الفواتير القديمة لا تتأثّر. أضُمّه؟";
                case BarcodeActionKind.ConfirmDetach:
                    var variant = string.IsNullOrWhiteSpace(info.VariantName) ? "" : $" (النوع: {info.VariantName})";
                    return $"هذا الباركود{variant} يتبع مجموعة «{info.ProductName}». فصلُه عنها وضمُّه إلى هذا الصنف؟";
                default:
                    return string.Empty;
            }
        }
    }
}
