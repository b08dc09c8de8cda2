/*
 * Decides whether the database being opened, or a backup about to be restored, belongs to this
 * machine, and writes a machine binding into the first CompanySettings row when it may. Validation
 * reads the stored binding hash and salt, checks them against the live hardware through
 * BindingMatches, reads the installed license state, and passes these facts to DecideBinding. That
 * decision then drives a rebind, a first binding, a first-run stamp, an open or a refusal. CLIENT
 * licenses take a separate path that compares the server database hash carried in the license with
 * this database's fingerprint. Two internal static hooks, probeSource and activationWindowShower,
 * replace the backup probe and the activation dialog when they are set.
 */
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using pos_app.Models;
using pos_app.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Management;
using System.Windows;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// خدمة ربط قاعدة البيانات بالسيريال نومبر الخاص بالجهاز
    /// كل قاعدة بيانات مرتبطة بجهاز واحد فقط ولا يمكن استخدامها على جهاز آخر
    /// </summary>
    public static class DatabaseBindingService
    {
        /// <summary>
        /// رسالة الرفض الثابتة لقاعدة لا تخص هذا الجهاز
        /// </summary>
        internal const string deniedMessage =
            "هذه البيانات من جهازٍ آخر، ولا تُفتح هنا قبل تفعيل النسخة.\n\n" +
            "اكتب كود بطاقتك، أو اتصل بالدعم الفني.";

        /// <summary>
        /// رسالة الرفض الثابتة للنسخة الاحتياطية
        /// </summary>
        internal const string restoreDeniedMessage =
            "هذه النسخة من جهازٍ آخر، ولا تُسترجع هنا قبل تفعيل النسخة.\n\n" +
            "فعّل البرنامج بكود بطاقتك ثم أعد المحاولة.";

        /// <summary>
        /// مصدر فحص ربط النسخة الاحتياطية قبل استرجاعها
        /// خاصة اختبار، تبقى null في الإنتاج فيفتح الملف على القرص
        /// </summary>
        internal static Func<string, string?>? probeSource;

        /// <summary>
        /// عرض نافذة كود التفعيل عند الإقلاع
        /// خاصة اختبار، تبقى null في الإنتاج فيفتح على سطح المكتب
        /// </summary>
        internal static Action<string>? activationWindowShower;

        /// <summary>
        /// أقصر صورة لهاش الربط: أوله وآخره
        /// </summary>
        private static string? ShortenHash(string bindingHash)
        {
            // Null, empty and short hashes of 16 characters or fewer come back unchanged.
            if (string.IsNullOrEmpty(bindingHash) || bindingHash.Length <= 16)
                return bindingHash;
            // Example: a 64-character hash becomes its first 8 characters, "...", and its last 8,
            // which is 19 characters in all.
            return bindingHash.Substring(0, 8) + "..." + bindingHash.Substring(bindingHash.Length - 8);
        }

        /// <summary>
        /// بصمة قاعدة البيانات الحالية: هاش من ربطها وملحها وتاريخ إنشائها
        /// </summary>
        public static async Task<string?> GetDatabaseFingerprintAsync(AppDbContext db)
        {
            try
            {
                // Only the first CompanySettings row is read, and the binding is taken from that
                // row alone.
                var settings = await db.CompanySettings.FirstOrDefaultAsync();
                // Without both a binding hash and a salt there is no fingerprint, and callers
                // treat null as an unbound database.
                if (settings == null || string.IsNullOrEmpty(settings.MachineBindingHash) ||
                    string.IsNullOrEmpty(settings.BindingSalt))
                    return null;
                // The hashed input is the binding hash, the salt and the creation time to the
                // second, joined by "|". A rebind that rewrites MachineBindingHash therefore
                // changes the input, and so does a new salt or a different CreatedAt.
                return LicenseBindingService.HashString(
                    $"{settings.MachineBindingHash}|{settings.BindingSalt}|{settings.CreatedAt:yyyyMMddHHmmss}");
            }
            catch (Exception)
            {
                // Any read failure is reported the same way as an unbound database.
                return null;
            }
        }

        /// <summary>
        /// فحص العميل: الترخيص يحمل هاش قاعدة السيرفر ويُقارن بهاش القاعدة المتصلة
        /// </summary>
        public static async Task<ClientServerValidationResult> ValidateClientDatabaseBindingAsync(AppDbContext db)
        {
            try
            {
                // Licenses of any type other than CLIENT pass this check outright, because
                // ValidateBeforeStartupAsync sends them to ValidateDatabaseBindingAsync instead.
                if (LicenseManager.GetLicenseType() != "CLIENT")
                {
                    return new ClientServerValidationResult
                    {
                        IsValid = true,
                        Message = "ليس ترخيص CLIENT"
                    };
                }

                var licenseState = LicenseManager.GetStoredLicenseState();
                // A CLIENT license that is invalid, or that has no license data, cannot supply the
                // expected server hash.
                if (!licenseState.IsValid || licenseState.LicenseData == null)
                {
                    return new ClientServerValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "الترخيص غير صالح"
                    };
                }

                // This value is expected to equal what GetDatabaseFingerprintAsync computes on the
                // database this client is connected to.
                var serverHash = licenseState.LicenseData.ServerDatabaseHash;
                if (string.IsNullOrEmpty(serverHash))
                {
                    return new ClientServerValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "ترخيص CLIENT لا يحتوي على hash السيرفر"
                    };
                }

                var databaseHash = await GetDatabaseFingerprintAsync(db);
                // A null fingerprint means the connected database has no usable binding hash or
                // salt, or that it could not be read.
                if (string.IsNullOrEmpty(databaseHash))
                {
                    return new ClientServerValidationResult
                    {
                        IsValid = false,
                        ErrorMessage = "السيرفر غير مربوط بقاعدة بيانات"
                    };
                }

                // The comparison ignores case, so hex strings that differ only in letter case
                // still match.
                if (serverHash.Equals(databaseHash, StringComparison.OrdinalIgnoreCase))
                {
                    return new ClientServerValidationResult
                    {
                        IsValid = true,
                        Message = "CLIENT متصل بالسيرفر الصحيح"
                    };
                }

                return new ClientServerValidationResult
                {
                    IsValid = false,
                    ErrorMessage = "هذا الجهاز مرخص للاتصال بسيرفر مختلف!\n\n" +
                                   "يُرجى التأكد من الاتصال بالسيرفر الصحيح أو الاتصال بالدعم الفني."
                };
            }
            catch (Exception ex)
            {
                // Exceptions become an invalid result that carries the exception message, and
                // nothing is thrown to the caller.
                return new ClientServerValidationResult
                {
                    IsValid = false,
                    ErrorMessage = $"خطأ في التحقق: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// التحقق الشامل قبل فتح البرنامج: العميل يُفحص على سيرفره، وغيره على ربط قاعدته
        /// </summary>
        public static async Task<DatabaseBindingValidationResult> ValidateBeforeStartupAsync(AppDbContext db)
        {
            try
            {
                // CLIENT licenses are judged only by the server-hash comparison, and
                // IsFirstTimeUse is always false for them.
                if (LicenseManager.GetLicenseType() == "CLIENT")
                {
                    var clientCheck = await ValidateClientDatabaseBindingAsync(db);
                    return new DatabaseBindingValidationResult
                    {
                        IsValid = clientCheck.IsValid,
                        IsFirstTimeUse = false,
                        ErrorMessage = clientCheck.ErrorMessage,
                        Message = clientCheck.Message
                    };
                }

                // Every other license type goes through the hardware binding decision, which may
                // also write to the database.
                return await ValidateDatabaseBindingAsync(db);
            }
            catch (Exception ex)
            {
                return new DatabaseBindingValidationResult
                {
                    IsValid = false,
                    IsFirstTimeUse = false,
                    ErrorMessage = $"خطأ في التحقق الشامل: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// أول ستة عشر حرفاً من بصمة القاعدة بأحرف كبيرة
        /// </summary>
        public static async Task<string?> GetDatabaseShortCodeAsync(AppDbContext db)
        {
            // This returns null whenever the fingerprint is null, for an unbound or unreadable
            // database.
            var fingerprint = await GetDatabaseFingerprintAsync(db);
            if (string.IsNullOrEmpty(fingerprint))
                return null;
            // The short code is the first 16 characters of the fingerprint in upper case.
            // Substring needs a fingerprint of at least 16 characters.
            return fingerprint.Substring(0, 16).ToUpper();
        }

        /// <summary>
        /// هاش قاعدة السيرفر الذي يُكتب في ترخيص العميل
        /// </summary>
        public static async Task<string?> GetServerDatabaseHashAsync(AppDbContext db)
        {
            // This is the same fingerprint as above. The client check compares against it.
            return await GetDatabaseFingerprintAsync(db);
        }

        /// <summary>
        /// This is a pure decision table shared by startup validation and backup restore. For a
        /// bound database, a live hardware match opens it; no valid license refuses it; an
        /// incomplete hardware reading on a non-token binding opens it without judging. A Legacy
        /// license whose recorded hardware does not match refuses, and anything else rebinds. For
        /// an unbound database, Signed binds now, or opens if the reading is incomplete; Legacy
        /// refuses; None opens as first use. Example: bound, hardware mismatch, Signed, not
        /// deferring → Rebind.
        /// </summary>
        internal static BindingDecision DecideBinding(
            bool bindingUsable, bool hardwareMatchesBinding, bool deferToIncompleteIdentity,
            LicenseOnThisPc customerLicense, bool candidateMatchesBinding)
        {
            // قاعدة مربوطة بعتاد
            if (bindingUsable)
            {
                // Once the live hardware matches, the license state and the candidate hardware are
                // never looked at.
                if (hardwareMatchesBinding) return BindingDecision.Open;

                // لا ترخيص على هذا الجهاز يشهد له
                if (customerLicense == LicenseOnThisPc.None) return BindingDecision.Refuse;

                // قراءة العتاد ناقصة: لا يُحكم عليها
                if (deferToIncompleteIdentity) return BindingDecision.Open;

                // A Signed license vouches for a rebind on its own, while a Legacy license needs
                // the hardware recorded in it to match the existing binding.
                if (customerLicense != LicenseOnThisPc.Signed && !candidateMatchesBinding) return BindingDecision.Refuse;

                return BindingDecision.Rebind;
            }

            // قاعدة غير مربوطة
            return customerLicense switch
            {
                LicenseOnThisPc.Signed => deferToIncompleteIdentity ? BindingDecision.Open : BindingDecision.BindNow,
                LicenseOnThisPc.Legacy => BindingDecision.Refuse,
                _ => BindingDecision.OpenFirstUse
            };
        }

        /// <summary>
        /// القاعدة تحمل هاش ربط وملحاً صالحين
        /// </summary>
        private static bool IsBindingUsable(CompanySettings? settings)
        {
            // A binding needs both parts, because the salt is an input to every match and every
            // reseal.
            return settings != null && !string.IsNullOrEmpty(settings.MachineBindingHash) &&
                   !string.IsNullOrEmpty(settings.BindingSalt);
        }

        /// <summary>
        /// القاعدة مختومة بهذا العتاد
        /// </summary>
        private static bool HardwareMatchesBinding(CompanySettings settings, HardwareInfo liveHardware)
        {
            return BindingMatches(settings.MachineBindingHash, settings.BindingSalt, liveHardware);
        }

        private static bool BindingMatches(string bindingHash, string salt, HardwareInfo hardware)
        {
            // Two binding formats exist. A HardwareToken, written by StampFirstRunBindingAsync, is
            // checked by HardwareToken.Matches. Any other value is treated as a sealed hash,
            // recomputed with SealHash from the stored salt, and compared ignoring case.
            if (!HardwareToken.IsToken(bindingHash))
                return LicenseBindingService.SealHash(hardware, salt).Equals(bindingHash, StringComparison.OrdinalIgnoreCase);
            return HardwareToken.Matches(bindingHash, salt, hardware);
        }

        private static bool ShouldDeferToIncompleteIdentity(string? bindingHash, HardwareInfo hardware)
        {
            // Deferral applies only to sealed-hash bindings. A token binding is still judged when
            // the hardware reading is incomplete.
            return HardwareFingerprint.IsIncomplete(hardware) && !HardwareToken.IsToken(bindingHash);
        }

        /// <summary>
        /// حالة الترخيص المثبت هنا: لا شيء، موقَّع، أو قديم مع عتاده
        /// </summary>
        internal static (LicenseOnThisPc state, HardwareInfo? candidateHardware) ReadInstalledCustomerLicense()
        {
            // An invalid stored license counts as no license, with no candidate hardware.
            var state = LicenseManager.GetStoredLicenseState();
            if (!state.IsValid)
                return (LicenseOnThisPc.None, null);

            // A valid license with no stored server hash is Legacy and brings the hardware
            // recorded in its data, which may be null. Any other valid license is Signed.
            if (LicenseManager.GetStoredServerHash() == null)
                return (LicenseOnThisPc.Legacy, state.LicenseData?.HardwareInfo);

            return (LicenseOnThisPc.Signed, null);
        }

        /// <summary>
        /// تنفذ الربط مع معالجة الأخطاء
        /// </summary>
        public static async Task<DatabaseBindingResult> EnsureDatabaseBoundSafelyAsync(AppDbContext db)
        {
            try
            {
                // This method writes only sealed-hash bindings, never tokens.
                var existing = await db.CompanySettings.FirstOrDefaultAsync();
                var hardware = FingerprintService.GetHardware();
                // An existing token binding never takes the early return below, so it is rewritten
                // as a sealed hash even when it matches this machine.
                bool bindingUsable = IsBindingUsable(existing);

                // مربوطة بهذا الجهاز فعلاً: لا شيء لفعله
                if (bindingUsable && !HardwareToken.IsToken(existing!.MachineBindingHash) && HardwareMatchesBinding(existing!, hardware))
                    return new DatabaseBindingResult { Success = true, Message = "قاعدة البيانات مربوطة بهذا الجهاز بالفعل" };

                // قراءة ناقصة: يؤجَّل الربط إلى تشغيل لاحق
                if (HardwareFingerprint.IsIncomplete(hardware))
                {
                    // Nothing is written while the hardware reading is incomplete. The result
                    // still reports success, so the caller carries on and a later run binds.
                    LogBindingDiagnostic("الربط أُجّل: قراءة العتاد ناقصة، ويُربط في تشغيلٍ لاحق");
                    return new DatabaseBindingResult { Success = true, Message = "الربط مؤجّل حتى تكتمل قراءة العتاد" };
                }

                // A usable binding that reaches this point is either a token or a hash sealed for
                // other hardware. It is resealed for this hardware and keeps its salt, and
                // CreatedAt is left unchanged.
                if (bindingUsable)
                {
                    // إعادة الختم بالملح المحفوظ
                    existing!.MachineBindingHash = LicenseBindingService.SealHash(hardware, existing.BindingSalt!);
                    existing.UpdatedAt = DateTime.Now;
                    LogBindingDiagnostic("أُعيد ربط القاعدة بهذا الجهاز بعد التفعيل");
                }
                else
                {
                    // أول ربط: ملح عشوائي جديد
                    var salt = LicenseBindingService.RandomSalt(32);
                    // A fresh 32-character random salt, passed to RandomSalt as 32, is used to
                    // seal the current hardware.
                    var bindingHash = LicenseBindingService.SealHash(hardware, salt);
                    // With no settings row, one is created that holds only the binding and its
                    // timestamps.
                    if (existing == null)
                    {
                        existing = new CompanySettings
                        {
                            CreatedAt = DateTime.Now,
                            UpdatedAt = DateTime.Now,
                            MachineBindingHash = bindingHash,
                            BindingSalt = salt
                        };
                        db.CompanySettings.Add(existing);
                    }
                    else
                    {
                        existing.MachineBindingHash = bindingHash;
                        existing.BindingSalt = salt;
                        existing.UpdatedAt = DateTime.Now;
                    }
                }

                // One save commits whichever path ran above.
                await db.SaveChangesAsync();
                return new DatabaseBindingResult { Success = true, Message = "تم ربط قاعدة البيانات بالجهاز بنجاح" };
            }
            catch (Exception ex)
            {
                // Failures are logged and returned as an unsuccessful result rather than thrown.
                LogBindingDiagnostic($"تعذّر الربط: {ex.Message}");
                return new DatabaseBindingResult
                {
                    Success = false,
                    ErrorMessage = $"فشل ربط القاعدة بالجهاز: {ex.Message}"
                };
            }
        }

        /// <summary>
        /// التحقق من ربط قاعدة البيانات بهذا الجهاز قبل فتح البرنامج
        /// </summary>
        public static async Task<DatabaseBindingValidationResult> ValidateDatabaseBindingAsync(AppDbContext db)
        {
            try
            {
                // The steps here mirror CheckRestoreBinding, except that this method reads through
                // EF and can write the binding back.
                var settings = await db.CompanySettings.FirstOrDefaultAsync();
                var hardware = FingerprintService.GetHardware();
                bool bindingUsable = IsBindingUsable(settings);
                bool bindingMatches = bindingUsable && HardwareMatchesBinding(settings!, hardware);

                // The installed license is read only when the live hardware does not match. On a
                // match, DecideBinding returns Open before it looks at the license.
                var (customerState, candidateHardware) = bindingMatches
                    ? (LicenseOnThisPc.None, (HardwareInfo?)null)
                    : ReadInstalledCustomerLicense();
                // candidateMatches can be true only for a Legacy license that carries hardware,
                // since the other states return null hardware.
                bool candidateMatches = bindingUsable && candidateHardware != null &&
                    HardwareMatchesBinding(settings!, candidateHardware);

                switch (DecideBinding(bindingUsable, bindingMatches,
                    ShouldDeferToIncompleteIdentity(settings?.MachineBindingHash, hardware),
                    customerState, candidateMatches))
                {
                    case BindingDecision.Rebind:
                        // The existing salt is kept, and a failed save is only logged, so the open
                        // goes ahead either way.
                        await RebindToHardwareAsync(db, settings!, hardware,
                            "الترخيص يقبل هذا الجهاز والقاعدة مربوطة بعتادٍ سابق: أُعيد الربط بهدوء");
                        return ValidResult("أُعيد ربط القاعدة بهذا الجهاز");

                    case BindingDecision.BindNow:
                        // BindNow hands off to EnsureDatabaseBoundSafelyAsync, and this method
                        // reports the database as valid whatever that call returns.
                        await EnsureDatabaseBoundSafelyAsync(db);
                        return ValidResult("رُبطت القاعدة بهذا الجهاز");

                    // Only Refuse produces an invalid result that is not damage.
                    // ResolveMachineMismatch then shows the activation screen.
                    case BindingDecision.Refuse:
                        LogBindingDiagnostic("رُفض فتح القاعدة: لا ترخيص هنا يطابق ربطها");
                        return new DatabaseBindingValidationResult
                        {
                            IsValid = false,
                            ErrorMessage = deniedMessage
                        };

                    case BindingDecision.OpenFirstUse:
                        // أول فتح على هذا الجهاز بلا ترخيص: يُختم الجهاز الآن
                        await StampFirstRunBindingAsync(db, settings, hardware);
                        return new DatabaseBindingValidationResult
                        {
                            IsValid = true,
                            IsFirstTimeUse = true,
                            Message = "قاعدة البيانات جديدة - أول استخدام"
                        };

                    // The default case covers BindingDecision.Open, including the deferral for an
                    // incomplete hardware reading.
                    default:
                        return ValidResult("قاعدة البيانات مفتوحة على هذا الجهاز");
                }
            }
            catch (Exception ex) when (DatabaseRecovery.IsDamage(ex))
            {
                // القاعدة نفسها لا تُقرأ: تلك طبقة الاستعادة، لا طبقة الرخصة
                LogBindingDiagnostic($"القاعدة لا تُقرأ: {ex.Message}");
                // IsDamage sends ResolveMachineMismatch to database recovery instead of the
                // activation screen.
                return new DatabaseBindingValidationResult
                {
                    IsValid = false,
                    IsDamage = true,
                    ErrorMessage = ex.Message
                };
            }
            catch (Exception ex)
            {
                // تعذّر الفحص لا يُقفل البرنامج على عطل قراءة
                LogBindingDiagnostic($"تعذّر فحص الربط، والبرنامج يتابع: {ex.Message}");
                // Any other failure lets the program open, so a transient read error does not lock
                // the user out.
                return ValidResult("تخطٍّ مؤقّت لتحقّق الربط");
            }
        }

        private static DatabaseBindingValidationResult ValidResult(string message)
        {
            return new DatabaseBindingValidationResult { IsValid = true, Message = message };
        }

        /// <summary>
        /// ختم الجهاز في أول تشغيل بلا رخصة، ويُؤجَّل إن كانت قراءة العتاد ناقصة
        /// </summary>
        private static async Task StampFirstRunBindingAsync(AppDbContext db,
            CompanySettings? existing, HardwareInfo hardware)
        {
            // While the hardware reading is incomplete nothing is stamped, and the next first-use
            // open tries again.
            if (HardwareFingerprint.IsIncomplete(hardware))
                return;

            try
            {
                var salt = LicenseBindingService.RandomSalt(32);
                // This path writes a HardwareToken where the other write paths use SealHash, and
                // BindingMatches tells the two apart with HardwareToken.IsToken.
                var bindingHash = HardwareToken.Create(hardware, salt);

                if (existing == null)
                {
                    db.CompanySettings.Add(new CompanySettings
                    {
                        CreatedAt = DateTime.Now,
                        UpdatedAt = DateTime.Now,
                        MachineBindingHash = bindingHash,
                        BindingSalt = salt
                    });
                }
                else
                {
                    existing.MachineBindingHash = bindingHash;
                    existing.BindingSalt = salt;
                    existing.UpdatedAt = DateTime.Now;
                }

                // A failed save is only logged, and the first-use open still succeeds.
                await db.SaveChangesAsync();
                LogBindingDiagnostic("رُبطت القاعدة بهذا الجهاز من أوّل تشغيل");
            }
            catch (Exception ex)
            {
                LogBindingDiagnostic("تعذّرت كتابة ربط التجربة، ويُعاد في التشغيل التالي: " + ex.Message);
            }
        }

        /// <summary>
        /// يفحص ملكية نسخة احتياطية قبل استرجاعها: يعيد رسالة الرفض أو null إن كانت تخص هذا الجهاز
        /// </summary>
        internal static string? CheckRestoreBinding(string backupPath)
        {
            // When the test hook is set, it alone supplies the answer and the file is never
            // opened.
            if (probeSource != null)
                return probeSource(backupPath);

            try
            {
                // The backup is opened read-only, and with pooling off the file is released when
                // the connection is disposed.
                var connectionString = new SqliteConnectionStringBuilder
                {
                    DataSource = backupPath,
                    Mode = SqliteOpenMode.ReadOnly,
                    Pooling = false
                }.ToString();

                using (var connection = new SqliteConnection(connectionString))
                {
                    connection.Open();
                    using (var command = connection.CreateCommand())
                    {
                        // Like the EF path, this reads only the first CompanySettings row. A
                        // backup with no row leaves both values null, which makes the binding
                        // unusable.
                        command.CommandText = "SELECT MachineBindingHash, BindingSalt FROM CompanySettings LIMIT 1";
                        string? bindingHash = null;
                        string? salt = null;
                        using (var reader = command.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                bindingHash = reader.IsDBNull(0) ? null : reader.GetString(0);
                                salt = reader.IsDBNull(1) ? null : reader.GetString(1);
                            }
                        }

                        var hardware = FingerprintService.GetHardware();
                        // The same facts and the same DecideBinding table are used as at startup,
                        // but nothing is written here.
                        bool bindingUsable = !string.IsNullOrEmpty(bindingHash) && !string.IsNullOrEmpty(salt);
                        bool bindingMatches = bindingUsable && BindingMatches(bindingHash!, salt!, hardware);
                        var (customerState, candidateHardware) = bindingMatches
                            ? (LicenseOnThisPc.None, (HardwareInfo?)null)
                            : ReadInstalledCustomerLicense();
                        bool candidateMatches = bindingUsable && candidateHardware != null &&
                            BindingMatches(bindingHash!, salt!, candidateHardware);

                        var decision = DecideBinding(bindingUsable, bindingMatches,
                            ShouldDeferToIncompleteIdentity(bindingHash, hardware), customerState, candidateMatches);
                        // A refusal blocks the restore. Rebind, BindNow and Open all allow it,
                        // because the restored database is validated again when it is opened.
                        if (decision == BindingDecision.Refuse)
                            return restoreDeniedMessage;
                        // An unbound backup on an unlicensed machine is still refused if its sales
                        // are older than this machine's first run.
                        if (decision == BindingDecision.OpenFirstUse && SalesPredateFirstRun(connection))
                            return restoreDeniedMessage;
                        return null;
                    }
                }
            }
            catch (Exception ex)
            {
                LogBindingDiagnostic("تعذّر فحص ملكية النسخة: " + ex.Message);
                // Any failure to read the backup counts as a refusal.
                return restoreDeniedMessage;
            }
        }

        /// <summary>
        /// مبيعات النسخة أقدم من أول تشغيل على هذا الجهاز
        /// </summary>
        private static bool SalesPredateFirstRun(SqliteConnection connection)
        {
            // The first run time comes from TrialStore. When none is recorded, the build date
            // converted to UTC is used instead.
            DateTime firstRunUtc = TrialStore.Read().FirstRunUtc ?? BuildInfo.BuildDate.ToUniversalTime();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT MIN(CreatedAt) FROM Sales";
                // MIN over an empty table gives NULL, and `as string` turns NULL or a non-text
                // value into null, which leads to false below.
                var earliest = command.ExecuteScalar() as string;
                if (earliest != null &&
                    DateTime.TryParse(earliest, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    // The stored time is taken as local and converted to UTC before the
                    // comparison. A sale stamped one hour before firstRunUtc gives true.
                    return DateTime.SpecifyKind(parsed, DateTimeKind.Local).ToUniversalTime() < firstRunUtc;
                }
                return false;
            }
        }

        /// <summary>
        /// إعادة ختم القاعدة بعتاد هذا الجهاز بملحها المحفوظ
        /// </summary>
        private static async Task RebindToHardwareAsync(AppDbContext db,
            CompanySettings existing, HardwareInfo hardware, string diagnostic)
        {
            try
            {
                // The saved salt is reused, so only the hash changes, and it is always a sealed
                // hash even if a token was stored before.
                existing.MachineBindingHash = LicenseBindingService.SealHash(hardware, existing.BindingSalt!);
                existing.UpdatedAt = DateTime.Now;
                await db.SaveChangesAsync();
                LogBindingDiagnostic(diagnostic);
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the next startup will decide again.
                LogBindingDiagnostic("تعذّرت كتابة الربط، ويُعاد في التشغيل التالي: " + ex.Message);
            }
        }

        /// <summary>
        /// منع الفتح: تُعرض شاشة التفعيل ثم يُعاد فحص الربط
        /// </summary>
        internal static bool ResolveMachineMismatch(DatabaseBindingValidationResult check)
        {
            // تالفة: الخروج الوحيد هو الاستعادة
            if (check.IsDamage)
                return DatabaseRecovery.OfferAtStartup(DatabaseRecovery.Trouble.Corrupt);

            // Damage skips activation completely, and the recovery offer decides whether startup
            // continues.
            try
            {
                try
                {
                    // The splash is closed so that it cannot cover the modal activation dialog. A
                    // failure to close it is ignored.
                    SplashHost.Instance.Close();
                }
                catch
                {
                }

                // This call blocks until the activation dialog is closed, whatever the outcome.
                ShowBindingActivationPopup(check.ErrorMessage);

                using (var scope = App.ServiceProvider.CreateScope())
                {
                    var scopedDb = scope.ServiceProvider.GetRequiredService<AppDbContext>();
                    // Validation runs again with a fresh scoped DbContext, because activation may
                    // have installed a license. Task.Run(...).Result blocks this thread until the
                    // check finishes.
                    bool activated = Task.Run(() => ValidateDatabaseBindingAsync(scopedDb)).Result.IsValid;
                    if (activated)
                    {
                        try
                        {
                            // The splash comes back only when startup will continue.
                            SplashHost.Instance.Show();
                        }
                        catch
                        {
                        }
                    }
                    // False means the binding is still refused after the dialog, and the caller is
                    // expected to stop startup.
                    return activated;
                }
            }
            catch (Exception ex)
            {
                // Any failure in this sequence is logged and treated as not activated.
                LogBindingDiagnostic($"تعذّرت إعادة التفعيل عند الإقلاع: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// يفتح شاشة كود التفعيل عند الإقلاع
        /// </summary>
        private static void ShowBindingActivationPopup(string error)
        {
            if (activationWindowShower != null)
            {
                // The test hook receives the error text in place of the real window.
                activationWindowShower(error);
                return;
            }

            // The view model receives the refusal message so that the dialog can show why
            // activation is being asked for.
            var vm = new ActivationDialogViewModel(true, error);
            var win = new ActivationDialog(vm)
            {
                ShowInTaskbar = true,
                Topmost = true,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            // ShowDialog is modal, which is what lets ResolveMachineMismatch re-check only after
            // the user has finished.
            win.ShowDialog();
        }

        private static void LogBindingDiagnostic(string message)
        {
            try
            {
                // A failed log write is swallowed, so diagnostics never change a binding outcome.
                StartupLog.Write("DatabaseBinding", message);
            }
            catch
            {
                // تشخيص فقط — لا يُفشل الربط
            }
        }
    }
}
