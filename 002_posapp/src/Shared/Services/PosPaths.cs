/*
 * Where the licence files sit: license.lic, db.key and db-escrow.pem are kept in the program's own
 * folder (LicenseStateStore.AppFolder, the same folder AppPaths.DataFolder names).
 */
namespace pos_app.Shared.Services;

public static class PosPaths
{
    /// <summary>مجلد ملفات الترخيص ومفتاح القاعدة.</summary>
    public static string LicensingDirectory => LicenseStateStore.AppFolder;

    /// <summary>ملف الترخيص المفعَّل (license.lic).</summary>
    public static string LicenseFile => LicenseStateStore.ClientLicensePath;
}
