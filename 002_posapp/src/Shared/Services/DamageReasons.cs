/*
 * The reasons a damaged-goods line can carry. Stored text is read back through Normalize, so a
 * blank reason counts as the default (expiry) and a reason typed with other letter forms or spacing
 * is grouped with the listed one.
 */
using pos_app.Shared.Helpers;

namespace pos_app.Shared.Services
{
    public static class DamageReasons
    {
        public const string Expired = "انتهاء الصلاحية";

        public static readonly IReadOnlyList<string> All = new[] { Expired, "تلف", "كسر", "فقدان" };

        public static string Normalize(string? reason)
        {
            var text = ArabicTextHelper.CollapseSpaces(reason);
            if (text.Length == 0) return Expired;
            var key = ArabicTextHelper.NormalizeKeepAl(text);
            return All.FirstOrDefault(r => ArabicTextHelper.NormalizeKeepAl(r) == key) ?? text;
        }
    }
}
