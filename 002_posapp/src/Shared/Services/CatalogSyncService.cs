/*
 * Where the product catalogue file lives and how it is opened. The catalogue ships with the
 * program (Assets/Catalog/catalog.db, LicenseDatabase.CatalogPath); no download source exists in
 * this program, so the synced copy is the shipped one. LoadCatalog reads the whole file into a
 * CatalogIndex (LicenseDatabase.LoadIndex) and throws InvalidDataException for a file of another
 * kind or format.
 */
using pos_app.Shared.Catalog;

namespace pos_app.Shared.Services
{
    /// <summary>ملف الكتالوج: مساره وقراءته إلى فهرسٍ في الذاكرة.</summary>
    public static class CatalogSyncService
    {
        /// <summary>مسار ملف الكتالوج على هذا الجهاز.</summary>
        public static string CatalogPath => LicenseDatabase.CatalogPath;

        /// <summary>يحمّل ملف الكتالوج كله في فهرس.</summary>
        public static CatalogIndex LoadCatalog(string path) => LicenseDatabase.LoadIndex(path);
    }
}
