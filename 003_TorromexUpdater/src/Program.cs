using System.Diagnostics;

namespace Torromex.Updater;

/// <summary>المحدّث: ينتظر خروج البرنامج، يشغّل المثبت، ثم يعيد فتح البرنامج.</summary>
internal static class Program
{
    static readonly string SelfDir = ResolveSelfDir();

    static string ResolveSelfDir()
    {
        try
        {
            var p = Path.GetDirectoryName(Environment.ProcessPath);
            if (!string.IsNullOrEmpty(p)) return p;
        }
        catch { }
        return Path.Combine(Path.GetTempPath(), "TorromexUpdate");
    }

    /// <summary>مسار السجل — يُبدَّل بالوسيط الرابع إن مُرِّر.</summary>
    private static string _log = Path.Combine(SelfDir, "updater.log");
    static void WriteLog(string m)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_log)!);
            // تدوير السجل عند تجاوزه 1MB
            try
            {
                var fi = new FileInfo(_log);
                if (fi.Exists && fi.Length > 1_000_000)
                {
                    var old = _log + ".old";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(_log, old);
                }
            }
            catch { }
            File.AppendAllText(_log, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {m}\n");
        }
        catch { }
    }

    /// <summary>
    /// وسائط المحدّث: (setup, app, appPid[, logPath]).
    /// إن مُرِّر الوسيط الرابع صار مسار السجل.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // علامة حياة قبل أي شيء.
        try { Directory.CreateDirectory(SelfDir); File.WriteAllText(Path.Combine(SelfDir, "updater-alive.flag"), DateTime.Now.ToString("o")); } catch { }
        if (args.Length >= 4 && !string.IsNullOrWhiteSpace(args[3])) _log = args[3];
        if (args.Length < 3)
        {
            WriteLog("وسائط ناقصة");
            return 87;
        }

        string setup = args[0];
        string app = args[1];
        int appPid = int.TryParse(args[2], out var p) ? p : -1;
        WriteLog($"بدء المحدث: setup=\"{setup}\" app=\"{app}\" pid={appPid}");

        var flow = new UpdaterFlow { Log = WriteLog };
        try
        {
            return flow.Run(setup, app, appPid, Path.Combine(SelfDir, "setup.log"));
        }
        catch (Exception ex)
        {
            WriteLog("خطأ غير متوقع: " + ex.Message);
            flow.Relaunch(app); // لا نترك الزبون عند الصفر
            return 1;
        }
    }
}

/// <summary>
/// تدفّق التحديث: انتظار الخروج، التثبيت، إعادة التشغيل، ثم إبلاغ الزبون.
/// الرسائل وأدوات النظام قابلة للحقن.
/// </summary>
internal sealed class UpdaterFlow
{
    /// <summary>مهلة انتظار خروج التطبيق.</summary>
    public int QuitWaitMs { get; } = 20_000;
    /// <summary>تهدئة بعد الخروج قبل المثبت.</summary>
    public int SettleMs { get; } = 1_500;
    /// <summary>سقف زمن المثبت.</summary>
    public int InstallLimitMs { get; } = 90 * 60_000;
    /// <summary>نافذة الحياة: لا خروج سريع = تم فتح نسخة جديدة فعلاً.</summary>
    public int AliveWatchMs { get; } = 20_000;

    public Action<string> Log { get; init; } = _ => { };
    public Func<string, uint, int> Show { get; } = ShowBox;
    /// <summary>تشغيل أداة نظام.</summary>
    public Action<string, string> RunTool { get; } = RunSystemTool;

    static int ShowBox(string text, uint type)
    {
        try
        {
            return MessageBoxW(IntPtr.Zero, text, "المنارة365 — التحديث",
                type | 0x10000u /*MB_SETFOREGROUND*/ | 0x40000u /*MB_TOPMOST*/ | 0x80000u | 0x100000u);
        }
        catch { return 0; }
    }

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr hWnd, string text, string caption, uint type);

    /// <summary>نمط نافذة العمليات التي يطلقها المحدث.</summary>
    public ProcessWindowStyle ChildWindow { get; }

    /// <summary>انتظار خروج التطبيق، ثم التثبيت، ثم إعادة التشغيل وإبلاغ الزبون.</summary>
    public int Run(string setup, string app, int appPid, string logPath)
    {
        WaitForAppExit(appPid);
        System.Threading.Thread.Sleep(SettleMs);
        int code = -1;
        if (File.Exists(setup)) code = Install(setup, logPath);
        else Log("المثبت غير موجود");
        bool relaunched = Relaunch(app);
        Report(setup, code, relaunched);
        return code;
    }

    /// <summary>
    /// الانتظار إلى الخروج الفعلي — إن كانت العملية باقية.
    /// </summary>
    void WaitForAppExit(int appPid)
    {
        if (appPid <= 0) return;
        try
        {
            using var proc = System.Diagnostics.Process.GetProcessById(appPid);
            Log(proc.WaitForExit(QuitWaitMs) ? "خرج التطبيق" : "لم يخرج التطبيق خلال المهلة — نتابع");
        }
        catch { Log("العملية غير موجودة (خرجت بالفعل)"); }
    }

    int Install(string setup, string logPath)
    {
        var psi = new ProcessStartInfo
        {
            FileName = setup,
            Arguments = "/SILENT /SUPPRESSMSGBOXES /NORESTART /NOCANCEL /LOG=\"" + logPath + "\"",
            UseShellExecute = false,
            WindowStyle = ChildWindow,
        };
        try
        {
            Log("تشغيل المثبت (/SILENT — مع شريط تقدم Inno)…");
            using var proc = Process.Start(psi);
            if (proc is null) { Log("تعذر تشغيل المثبت"); return -1; }
            if (proc.WaitForExit(InstallLimitMs))
            {
                Log($"انتهى المثبت — ExitCode={proc.ExitCode}");
                return proc.ExitCode;
            }
            Log("⚠ المثبت تجاوز السقف — إنهاؤه بأبنائه");
            Tool("taskkill.exe", $"/F /T /PID {proc.Id}");
            proc.WaitForExit(15_000);
            return 1460; // WAIT_TIMEOUT
        }
        catch (Exception ex)
        {
            Log("فشل تشغيل المثبت: " + ex.Message);
            return -1;
        }
        finally
        {
            // إعادة تفعيل مهمة المراقبة في كل الأحوال
            Tool("schtasks.exe", "/Change /TN \"Torromex-WhatsApp-Watchdog\" /ENABLE");
        }
    }

    /// <summary>إعادة تشغيل البرنامج حتى ثلاث محاولات؛ يُعدّ ناجحاً إن بقي حياً خلال نافذة الحياة أو خرج بالرمز 0.</summary>
    public bool Relaunch(string app)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                if (!File.Exists(app)) { Log("ملف التطبيق غير موجود لإعادة التشغيل"); return false; }
                var psi = new ProcessStartInfo
                {
                    FileName = app,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(app),
                    WindowStyle = ChildWindow,
                };
                using var proc = Process.Start(psi);
                Log("أعيد تشغيل التطبيق");
                if (proc is null || !proc.WaitForExit(AliveWatchMs)) return true;
                Log($"خرج التطبيق بعد فتحه — ExitCode={proc.ExitCode}");
                return proc.ExitCode == 0;
            }
            catch (Exception ex)
            {
                Log($"محاولة إعادة تشغيل {attempt + 1}/3 فشلت: {ex.Message}");
                System.Threading.Thread.Sleep(2_000);
            }
        }
        return false;
    }

    /// <summary>
    /// في حالة فشل المثبت والبرنامج لم يُطلق: رسالة صريحة، وزر اختياري لإعادة تشغيل المثبت مرة واحدة.
    /// </summary>
    void Report(string setup, int code, bool relaunched)
    {
        var text = MessageFor(code, relaunched);
        if (text is null) return; // لا رسالة: نبقى صامتين
        Log($"رسالة للزبون (رمز {code}، البرنامج يعمل: {relaunched})");

        // نعرض إعادة التثبيت فقط حين لمس التحديث الملفات ولم يفتح البرنامج.
        bool retryable = !relaunched && Touched(code);
        int answer = Show(text, (uint)(retryable ? 0x34 /*MB_YESNO|MB_ICONWARNING*/ : 0x40 /*MB_ICONINFORMATION*/));
        if (retryable && answer == 6 /*IDYES*/)
        {
            Retry(setup);
        }
    }

    /// <summary>إعادة تشغيل المثبت بطلب الزبون.</summary>
    void Retry(string setup)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = setup, UseShellExecute = true, WindowStyle = ChildWindow };
            using var p = Process.Start(psi);
            Log("أعيد تشغيل المثبت بطلب الزبون");
        }
        catch (Exception ex)
        {
            Log("تعذر إعادة تشغيل المثبت: " + ex.Message);
            Show("تعذّر تشغيل التثبيت. راسلنا على واتساب 0900000000 ونساعدك.", 0x40);
        }
    }

    /// <summary>
    /// هل لمس التحديث الملفات؟ -1 (لم يبدأ) و0..3 و7 تعني أنه لم يلمسها.
    /// </summary>
    internal static bool Touched(int code)
        => code is not ((>= -1 and <= 3) or 7);

    /// <summary>
    /// نص الرسالة للزبون بحسب رمز المثبت وحال البرنامج؛ null حين نجح كل شيء.
    /// </summary>
    internal static string? MessageFor(int code, bool relaunched)
    {
        if (code == 0)
            return relaunched ? null : "اكتمل التحديث، لكن البرنامج لم يفتح تلقائياً.\n\n"
                   + "افتحه من أيقونة المنارة365 على سطح المكتب. وإن لم يفتح فراسلنا على واتساب 0900000000.\n\n"
                   + "بياناتك سليمة.";

        string cause = code switch
        {
            7 => "لم يبدأ التحديث: المساحة لا تكفي على قرص البرنامج. فرّغ مساحة عليه ثم حاول من جديد.",
            1460 => "توقّف التحديث لأنه طال أكثر من اللازم. أعد تشغيل الجهاز ثم حاول من جديد.",
            _ => Touched(code) ? "لم يكتمل التحديث هذه المرة." : "لم يبدأ التحديث هذه المرة، ولم يتغيّر شيء في جهازك.",
        };

        return relaunched
            ? cause + "\n\nالبرنامج يعمل وبياناتك سليمة، وسيُعرض عليك التحديث من جديد."
            : Touched(code)
                ? $"{cause}\n\nوالبرنامج لم يفتح بعد هذا التوقّف، وبياناتك سليمة.\n\n"
                  + "هل تعيد التثبيت الآن؟\n"
                  + "وإن تكرّر هذا فراسلنا على واتساب 0900000000."
                : cause + "\n\nلكن البرنامج لم يفتح. افتحه من أيقونة المنارة365 على سطح المكتب. وإن لم يفتح فراسلنا على واتساب 0900000000.";
    }

    /// <summary>تشغيل أداة نظام وتسجيلها؛ الفشل يُسجَّل ولا يوقف التدفق.</summary>
    void Tool(string exe, string args)
    {
        try { RunTool(exe, args); Log($"{exe} {args}"); }
        catch (Exception ex) { Log($"تخطي {exe}: " + ex.Message); }
    }

    /// <summary>تشغيل أداة من مجلد النظام بلا نافذة، مع مهلة انتظار.</summary>
    internal static void RunSystemTool(string exe, string args)
    {
        // مسار مطلق لا بحث في PATH.
        var psi = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, exe),
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var proc = Process.Start(psi);
        if (proc is null) return;
        proc.WaitForExit(15_000); // لا ينتظر لانهاية الزمن
    }
}
