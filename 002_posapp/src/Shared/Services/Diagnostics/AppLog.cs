/*
 * Queues formatted log lines from any thread into a bounded queue, and a single background thread
 * writes them to diagnostics.log beside the executable, rotating the file to a .1 copy at the size
 * limit. Info, Warn and Error format a line and enqueue it. Breadcrumb only adds to a short ring
 * of recent steps, which Error appends after its own entry. Start must run before anything reaches
 * disk; lines logged earlier wait in the queue up to its capacity, and lines beyond that are
 * counted as dropped and reported after the writer's next write.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace pos_app.Shared.Services.Diagnostics;

/// <summary>
/// سجل تشخيص موحّد للتطبيق كلّه. كل خطأ يُجمع هنا يُكتب إلى
/// <c>diagnostics.log</c> في مجلد البرنامج، ويُدوَّر إلى <c>.1</c> عند بلوغ الحد.
///
/// لماذا ملف سجل موحّد بدل سجلات متفرقة:
///   • عرض يحكي قصة واحدة مرتبة زمنياً بدل أن يستنطق المستخدم عن ملفات لا يعرف وجودها.
///   • لا تداخل: عدة سجلات تكتب كل واحدة إلى ملفها فيخسر المطور ترتيب الأحداث عبر الوحدات.
///
/// ميزة الخيط الخلفي: الكتابة على القرص تتم من <see cref="_writer"/> بأولوية أدنى من العادية،
/// فلا تتجمد الواجهة حتى لو شُلّ القرص، وما يأتي قبل بدء الخيط ينتظر في الطابور.
/// </summary>
public static class AppLog
{
    private static readonly string LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "diagnostics.log");
    /// <summary>
    /// The queue is bounded so a stalled disk cannot grow memory without limit; TryAdd rejects a
    /// line instead of blocking when the queue is full.
    /// </summary>
    private static readonly BlockingCollection<string> _queue = new(new ConcurrentQueue<string>(), QueueCapacity);
    private static readonly ConcurrentQueue<string> _crumbs = new();
    private static readonly DateTime _started = DateTime.Now;
    private static Thread? _writer;
    /// <summary>
    /// Lines rejected by a full queue since the last report; Enqueue increments it and WriterLoop
    /// swaps it back to zero.
    /// </summary>
    private static int _dropped;
    /// <summary>
    /// Stays 0 until the first Start flips it to 1 atomically, so only one writer thread is ever
    /// created, even if that creation fails.
    /// </summary>
    private static int _started_flag;

    private const long MaxBytes = 5_242_880;      // 5 MB ثم تدوير إلى .1
    private const int QueueCapacity = 4000;       // يحفظ ذروة بدء التشغيل دون إسقاط
    private const int BreadcrumbCapacity = 60;    // يُضمّن في كل خطأ لأن آخر الخطوات هي مفتاحه

    /// <summary>يشغّل خيط الكتابة. قابل للاستدعاء المتكرر بأمان (تسخين → تشغيل معاً بلا سباق).</summary>
    public static void Start()
    {
        if (Interlocked.Exchange(ref _started_flag, 1) == 1) return;
        try
        {
            _writer = new Thread(WriterLoop) { IsBackground = true, Name = "AppLogWriter", Priority = ThreadPriority.BelowNormal };
            _writer.Start();
            Info(nameof(AppLog), $"بدأ السجل — {DateTime.Now:yyyy-MM-dd HH:mm:ss} | {(Environment.Is64BitProcess ? "x64" : "x86")} | .NET {Environment.Version}");
        }
        catch { /* تعذّر بدء الخيط: لا نُفشل التطبيق لأجل السجل */ }
    }

    public static void Info(string category, string message) => Enqueue("INFO ", category, message, null);
    public static void Warn(string category, string message, Exception? ex = null) => Enqueue("WARN ", category, message, ex);
    public static void Error(string category, string message, Exception? ex = null)
    {
        Enqueue("ERROR", category, message, ex);
        // The crumbs are a separate queued entry, so another thread's line can land between the
        // error and its steps. The ring is not cleared, so a later error repeats steps that are
        // still in it.
        DumpCrumbs();
    }

    /// <summary>
    /// خطوة اعتيادية: لا تكتب بنفسها (لا تفيض السجل عند الضغط المتكرر)، بل تُحفظ في نطاق قصير
    /// يُضمّن مع الخطأ التالي، فيأتي كل خطأ مع سياقه بدل رسالة بلا سياق.
    /// </summary>
    public static void Breadcrumb(string what, string? detail = null)
    {
        try
        {
            var line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + what + (string.IsNullOrEmpty(detail) ? "" : " — " + detail);
            _crumbs.Enqueue(line);
            // Trims from the front after each add so the newest 60 remain; TryDequeue ends the
            // loop if another thread already emptied the ring.
            while (_crumbs.Count > BreadcrumbCapacity && _crumbs.TryDequeue(out _)) { }
        }
        catch { }
    }

    /// <summary>ينتظر تفريغ ما في الطابور قبل الإغلاق كي لا تضيع آخر أسطر الجلسة.</summary>
    public static void Flush(int timeoutMs = 1500)
    {
        try
        {
            // TickCount64 is monotonic, so a clock change during shutdown cannot stretch or cut
            // the wait.
            var until = Environment.TickCount64 + timeoutMs;
            while (_queue.Count > 0 && Environment.TickCount64 < until) Thread.Sleep(25);
        }
        catch { }
    }

    private static void Enqueue(string level, string category, string message, Exception? ex)
    {
        try
        {
            var sb = new StringBuilder(160);
            // The levels are padded to five characters so columns line up, for example
            // "[14:03:07.412] WARN  [Sales] message".
            sb.Append('[').Append(DateTime.Now.ToString("HH:mm:ss.fff")).Append("] ")
              .Append(level).Append(" [").Append(category).Append("] ").Append(message);
            // Walks the InnerException chain so each wrapped cause gets its own indented line and
            // up to three frames.
            for (var e = ex; e != null; e = e.InnerException)
            {
                sb.Append(Environment.NewLine).Append("      ↳ ")
                  .Append(e.GetType().Name).Append(": ").Append(e.Message);
                if (!string.IsNullOrEmpty(e.StackTrace))
                {
                    // ثلاث طبقات تكفي للتشخيص وتُبقي السطر مقروءاً في فاحص السجل.
                    var trace = e.StackTrace.Split('\n');
                    for (int i = 0; i < Math.Min(3, trace.Length); i++)
                        sb.Append(Environment.NewLine).Append("        ").Append(trace[i].TrimEnd());
                }
            }

            // Without a timeout, TryAdd returns false at once when 4000 lines are waiting; that
            // line is lost and only counted.
            if (!_queue.TryAdd(sb.ToString())) Interlocked.Increment(ref _dropped);
        }
        catch { }
    }

    private static void DumpCrumbs()
    {
        try
        {
            var arr = _crumbs.ToArray();
            if (arr.Length == 0) return;
            var sb = new StringBuilder();
            sb.Append("      ── آخر ").Append(arr.Length).Append(" خطوة قبل الخطأ ──");
            foreach (var c in arr) sb.Append(Environment.NewLine).Append("        · ").Append(c);
            // The whole crumb block is one queued string with embedded newlines, so it is written
            // as a single entry.
            _queue.TryAdd(sb.ToString());
        }
        catch { }
    }

    private static void WriterLoop()
    {
        // Blocks while the queue is empty. CompleteAdding is never called, so the loop lasts as
        // long as the process and ends only with the background thread.
        foreach (var line in _queue.GetConsumingEnumerable())
        {
            try
            {
                // The size is checked before each line, so the file exceeds MaxBytes by at most
                // one entry before it rotates.
                RotateIfNeeded();
                File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);

                // Reading and resetting in one step means each dropped line is reported exactly
                // once.
                var dropped = Interlocked.Exchange(ref _dropped, 0);
                if (dropped > 0)
                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:HH:mm:ss.fff}] WARN  [AppLog] أُسقط {dropped} سطراً (الطابور ممتلئ){Environment.NewLine}",
                        Encoding.UTF8);
            }
            catch
            {
                // قرص مشغول/ممتلئ: لا نصرخ، ولا نخسر خيط الكتابة.
                try { Thread.Sleep(200); } catch { }
            }
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            var fi = new FileInfo(LogPath);
            // Only one older generation is kept: an existing .1 file is deleted before the current
            // log replaces it.
            if (!fi.Exists || fi.Length < MaxBytes) return;
            var old = LogPath + ".1";
            if (File.Exists(old)) File.Delete(old);
            File.Move(LogPath, old);
        }
        catch { }
    }
}
