/*
 * Turns a startup failure into a four-digit code, an Arabic meaning and advice. KindOf walks an
 * exception and its inner exceptions, and checks each level by exception type, SQLite base code,
 * SQL Server error number or Win32 code. Code then joins the stage and kind numbers, each padded
 * to two digits. Table pairs every stage with every kind and looks up the text in two
 * dictionaries. Any missing entry gives an empty string.
 */
using System.IO;

namespace pos_app.Shared.Services;

/// <summary>
/// ترقيم مراحل الإقلاع وأنواع فشله: كل رمز خانتان للمرحلة ثم خانتان للنوع،
/// ولكل مرحلة ونوع معنى بالعربية ونصيحة تظهر بجانب الرمز.
/// </summary>
public static class StartupCodes
{
    /// <summary>الرمز المنسّق المخصّص في السجل: المرحلة ثم النوع، خانتان لكل منهما.</summary>
    public static string Code(StartupStage stage, StartupFailure kind)
        => $"{(int)stage:00}{(int)kind:00}";

    /// <summary>
    /// Holds every declared stage, so Table lists a stage even when StageMeaning has no text for
    /// it; that row's Stage column is then empty.
    /// </summary>
    internal static IEnumerable<StartupStage> AllStages => Enum.GetValues<StartupStage>();

    /// <summary>
    /// Every declared failure kind, Other included, so each stage also gets a row for the
    /// unknown-cause advice.
    /// </summary>
    internal static IEnumerable<StartupFailure> AllKinds => Enum.GetValues<StartupFailure>();

    /// <summary>
    /// Keyed by enum value; a stage with no entry here comes back as "" from MeaningOf rather than
    /// failing.
    /// </summary>
    private static readonly Dictionary<StartupStage, string> StageMeaning = new()
    {
        [StartupStage.Environment] = "فحص ملفات البرنامج ومجلده",
        [StartupStage.SystemDate] = "فحص تاريخ الجهاز",
        [StartupStage.SecondCopy] = "إغلاق نسخة معلّقة",
        [StartupStage.Setup] = "تجهيز إعدادات قاعدة البيانات",
        [StartupStage.Server] = "الوصول إلى جهاز السيرفر",
        [StartupStage.DatabaseUpgrade] = "تحديث قاعدة البيانات",
        [StartupStage.DatabaseCreate] = "إنشاء قاعدة البيانات على السيرفر",
        [StartupStage.DatabaseOpen] = "فتح قاعدة البيانات",
        [StartupStage.DatabaseRecovery] = "نافذة استرجاع البيانات",
        [StartupStage.Services] = "تشغيل خدمات البرنامج",
        [StartupStage.License] = "شاشة الترخيص",
        [StartupStage.Login] = "تسجيل الدخول",
    };

    /// <summary>
    /// Each kind holds its meaning and its advice together, so the two lookups can never disagree
    /// about which kinds are present.
    /// </summary>
    private static readonly Dictionary<StartupFailure, (string Meaning, string Advice)> KindMeaning = new()
    {
        [StartupFailure.DiskFull] = ("القرص ممتلئ",
            "افسح مساحة على القرص بحذف ملفات لا يحتاجها، ثم افتح البرنامج. بياناته سليمة."),
        [StartupFailure.AccessDenied] = ("ويندوز يمنع البرنامج من ملفاته",
            "أعد تشغيل الجهاز. إن تكرّر فبرنامج الحماية أو صلاحيات المستخدم تمنعه: افتح جلسة دعم."),
        [StartupFailure.FileLocked] = ("ملفٌ يمسكه برنامج آخر",
            "أعد تشغيل الجهاز وافتح البرنامج. إن تكرّر فأوقف برنامج الحماية مؤقتاً."),
        [StartupFailure.DamagedDatabase] = ("ملف البيانات تالف",
            "لا تحذف شيئاً. استرجع آخر نسخة من الفلاشة أو من نافذة الاسترجاع، وانقل الجهاز للفحص فقد يكون قرصه ضعيفاً."),
        [StartupFailure.WrongKey] = ("مفتاح البيانات غائب أو لا يطابق",
            "ملف المفتاح بجوار قاعدة البيانات مفقود أو لمحلٍّ آخر: أعد التفعيل، أو استرجع من الفلاشة."),
        [StartupFailure.ServerUnreachable] = ("جهاز السيرفر لا يجيب",
            "شغّل جهاز السيرفر وتأكد من سلك الشبكة، ثم اضغط إعادة المحاولة."),
        [StartupFailure.ServerLogin] = ("السيرفر رفض الدخول",
            "إعدادات السيرفر تغيّرت. لا يُصلحها صاحب المحل: افتح جلسة دعم."),
        [StartupFailure.MissingFile] = ("ملفٌ ناقص",
            "شغّل ملف تثبيت المنارة365 من جديد على المكان نفسه، وبياناته تبقى كما هي."),
        [StartupFailure.OutOfMemory] = ("ذاكرة الجهاز لا تكفي",
            "أغلق البرامج المفتوحة أو أعد تشغيل الجهاز ثم افتح البرنامج."),
        [StartupFailure.WrongDate] = ("تاريخ الجهاز خاطئ",
            "صحّح الوقت والتاريخ من إعدادات ويندوز ثم افتح البرنامج."),
        [StartupFailure.WrongFiles] = ("ملفات البرنامج لا تناسب هذا الجهاز",
            "ثبّت النسخة المناسبة لجهازه، أو أعد التثبيت على المكان نفسه."),
        [StartupFailure.Other] = ("سببٌ غير معروف",
            "اطلب من الزبون ملف سجلّ الإقلاع من مجلد البرنامج، ففيه السبب كاملاً بجانب الرمز نفسه."),
    };

    /// <summary>معنى المرحلة بالعربية، أو نص فارغ إن لم يكن لها معنى في الجدول.</summary>
    internal static string MeaningOf(StartupStage stage)
        => StageMeaning.TryGetValue(stage, out var meaning) ? meaning : "";

    /// <summary>معنى نوع الفشل بالعربية، أو نص فارغ إن لم يكن له معنى في الجدول.</summary>
    internal static string MeaningOf(StartupFailure kind)
        => KindMeaning.TryGetValue(kind, out var pair) ? pair.Meaning : "";

    /// <summary>النصيحة التي تظهر بجانب الرمز.</summary>
    internal static string AdviceFor(StartupFailure kind)
        => KindMeaning.TryGetValue(kind, out var pair) ? pair.Advice : "";

    /// <summary>صفّ تشخيص واحد: الرمز ومرحلته ونوع فشله ونصيحته.</summary>
    internal sealed record CodeRow(string Code, string Stage, string Kind, string Advice);

    /// <summary>
    /// الجدول الكامل: كل مرحلة × كل نوع فشل، مرتّب بالرمز.
    /// </summary>
    internal static List<CodeRow> Table() =>
        AllStages.SelectMany(stage => AllKinds.Select(kind =>
                new CodeRow(Code(stage, kind), MeaningOf(stage), MeaningOf(kind), AdviceFor(kind))))
            .OrderBy(r => r.Code, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// نوع الفشل من الاستثناء نفسه، متقصّياً السلسلة الداخلية كلها: السبب الصريح قد يكون
    /// في InnerException، فلا يُكتفى بالمستوى الخارجي.
    /// </summary>
    public static StartupFailure KindOf(Exception ex)
    {
        // Goes from the outermost exception inward and stops at the first level that gives a
        // specific kind. A wrapper that can be classified therefore wins over its cause, while an
        // unclassified wrapper defers to its inner exceptions; a null argument yields Other.
        for (var e = ex; e != null; e = e.InnerException)
            if (KindOfOne(e) is var k && k != StartupFailure.Other) return k;
        // Reached when no level matched, including when the chain ends in exceptions this class
        // does not recognise.
        return StartupFailure.Other;
    }

    /// <summary>
    /// Arms are tried top to bottom, so the specific IOException subclasses above must stay ahead
    /// of the general IOException arm. For a plain IOException the low 16 bits of HResult are taken
    /// as a Win32 code; for example 0x80070020 masks to 32, which gives FileLocked.
    /// </summary>
    private static StartupFailure KindOfOne(Exception e) => e switch
    {
        OutOfMemoryException => StartupFailure.OutOfMemory,

        BadImageFormatException or DllNotFoundException or EntryPointNotFoundException
            => StartupFailure.WrongFiles,

        FileNotFoundException or DirectoryNotFoundException or DriveNotFoundException
            => StartupFailure.MissingFile,

        UnauthorizedAccessException => StartupFailure.AccessDenied,

        Microsoft.Data.Sqlite.SqliteException sq => OfSqlite(sq.SqliteErrorCode),
        Microsoft.Data.SqlClient.SqlException ss => OfSqlServer(ss),

        System.ComponentModel.Win32Exception wx => OfWindows(wx.NativeErrorCode),
        IOException io => OfWindows(io.HResult & 0xFFFF),

        _ => StartupFailure.Other,
    };

    /// <summary>
    /// رمز SQLite القاعدي — رمز SqliteException قد يكون مركَّباً بامتداده الثانوي
    /// فيُحجب بالقناع 0xFF. الرمز 26 هو SQLITE_NOTADB: الملف ليس قاعدة SQLite مقروءة،
    /// فإن بدا مشفَّراً فالمفتاح هو المشكلة.
    /// </summary>
    private static StartupFailure OfSqlite(int code) => (code & 0xFF) switch
    {
        13 => StartupFailure.DiskFull,
        5 or 6 => StartupFailure.FileLocked,
        8 => StartupFailure.AccessDenied,
        14 => StartupFailure.MissingFile,
        11 => StartupFailure.DamagedDatabase,
        26 => DatabaseFileLooksEncrypted() ? StartupFailure.WrongKey : StartupFailure.DamagedDatabase,
        _ => StartupFailure.Other,
    };

    /// <summary>هل يبدو الملف مشفَّراً: غائب، أو لا يحمل عنوان SQLite العادي.</summary>
    private static bool DatabaseFileLooksEncrypted()
    {
        // Any failure while checking the file counts as not encrypted-looking, so the
        // classification itself never throws.
        try
        {
            // Looks at the database file whose path CloudBackupService provides.
            var path = CloudBackupService.DbPath;
            // A missing file is treated the same as one without a plain SQLite header, so both
            // lead to WrongKey.
            return !File.Exists(path) || !PosDeviceKey.IsPlaintext(path);
        }
        catch { return false; }
    }

    /// <summary>
    /// Only the error numbers listed below are recognised; anything else, including an empty Errors
    /// collection, is reported as ServerUnreachable.
    /// </summary>
    private static StartupFailure OfSqlServer(Microsoft.Data.SqlClient.SqlException ex)
    {
        // Errors are checked in collection order, and the first recognised number decides the
        // kind, even if a later error would map differently.
        foreach (Microsoft.Data.SqlClient.SqlError e in ex.Errors)
        {
            switch (e.Number)
            {
                case 18456:                     // Login failed: كلمة مرور تغيّرت من الخارج
                    return StartupFailure.ServerLogin;
                case 1105 or 9002:              // امتلأ الملف أو السجل
                    return StartupFailure.DiskFull;
                case 823 or 824 or 825:         // عطب الملف أو عطب في القرص
                    return StartupFailure.DamagedDatabase;
                case 4060:                      // قاعدة البيانات غير موجودة
                    return StartupFailure.MissingFile;
                case 1205 or 1222:              // تعارض القفل أو انتهاء مهلته
                    return StartupFailure.FileLocked;
            }
        }
        return StartupFailure.ServerUnreachable;   // الأغلب شبكةٌ أو خدمةٌ موقوفة
    }

    /// <summary>أخطاء Win32 التي تظهر خاماً عند فتح الملفات وقت الإقلاع.</summary>
    private static StartupFailure OfWindows(int code) => code switch
    {
        39 or 112 => StartupFailure.DiskFull,
        5 => StartupFailure.AccessDenied,
        32 or 33 => StartupFailure.FileLocked,
        2 or 3 or 15 => StartupFailure.MissingFile,
        8 or 14 => StartupFailure.OutOfMemory,
        _ => StartupFailure.Other,
    };
}
