/*
 * Sends a print job to the right queue without freezing the app, and reports the outcome as a
 * user-facing message with the next step to take. PrintAsync runs one job at a time. Execute picks
 * and checks the queue, then hands a PrintTarget to the job, on a fresh STA thread watched against
 * a movable deadline (Beat). A job that touches UI-owned objects is rerun on the dispatcher
 * instead. Threads that miss their deadline are counted in Stuck until they finish, and that count
 * blocks later jobs and queries to the same printer or, past a total, to all printers. RealSpool,
 * RealQueue and RealTarget wrap System.Printing and WPF's PrintDialog behind the PrintSpool
 * abstractions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Printing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using pos_app.Shared.Components;
using pos_app.Shared.Helpers.Printing;
using pos_app.Shared.Services;
using pos_app.Shared.Services.Diagnostics;

namespace pos_app.Shared.Helpers;

public static class PrintDoor
{
    internal static Func<int?, int?>? SelfTestAskCopies;

    /// <summary>
    /// Deadline shared between a print thread and its watcher. The worker pushes it forward as each
    /// stage starts, and OnPrintThread polls Left to decide when to give up.
    /// </summary>
    internal sealed class Beat
    {
        /// <summary>
        /// long.MaxValue means no deadline has been set yet, so Left reports unlimited time.
        /// </summary>
        private long _due = long.MaxValue;
        /// <summary>
        /// Move is ignored on the shared None instance, so None always reports unlimited time and
        /// is never timed out. Interlocked is used because writer and reader run on different
        /// threads.
        /// </summary>
        public void Move(int ms) { if (!ReferenceEquals(this, None)) Interlocked.Exchange(ref _due, Environment.TickCount64 + ms); }
        /// <summary>
        /// Returns the milliseconds remaining, negative once the deadline has passed. Example:
        /// Move(5000) at tick 1000 gives Left 3000 at tick 3000.
        /// </summary>
        public long Left => Interlocked.Read(in _due) is var d && d == long.MaxValue ? long.MaxValue : d - Environment.TickCount64;
        /// <summary>
        /// Passed when nothing watches the work, namely UI-thread reruns and Query, which waits on
        /// its own limit.
        /// </summary>
        internal static readonly Beat None = new();
    }

    /// <summary>
    /// A single hung thread on a printer blocks that printer, and three hung threads in total block
    /// every printer.
    /// </summary>
    internal const int MaxStuckPerPrinter = 1;
    internal const int MaxStuckTotal = 3;
    internal static Func<PrintSpool>? SelfTestSpool;
    internal static Func<string, string?>? SelfTestAsk;
    /// <summary>
    /// Counts jobs that had to be rerun on the UI thread. Incremented atomically because PrintAsync
    /// continues on pool threads.
    /// </summary>
    internal static int NeedsUiCount;

    /// <summary>
    /// Decides the copy count to send from the job's request, what the dialog showed and the
    /// driver's maximum. When the dialog shows only the driver-capped value, that cap is treated as
    /// the driver's limit, not as the user's choice. Example: asked 5, driver max 3, dialog shows
    /// 3, result 5. Asked 5, dialog 2, max 3, result 2.
    /// </summary>
    internal static int ResolveCopies(int asked, int? dialog, Func<int?> driverMax)
    {
        asked = LabelCopies.Clamp(asked);
        // No dialog value, a value of 1 or less, or the same value as asked all keep the requested
        // count.
        if (dialog is not int typed || typed <= 1 || typed == asked)
            return asked;
        if (asked > 1 && typed < asked)
        {
            // A throwing capability query is ignored, and the typed value is then used.
            try { if (driverMax() is int max && max >= 1 && typed == Math.Min(asked, max)) return asked; }
            catch { }
        }
        return LabelCopies.Clamp(typed);
    }

    /// <summary>
    /// Lets only one print job run at a time across the app.
    /// </summary>
    private static readonly SemaphoreSlim Turn = new(1, 1);
    /// <summary>
    /// Maps a lowercased, trimmed printer name to the number of its print threads that timed out
    /// and are still running. Reads and writes always happen under lock (Stuck).
    /// </summary>
    private static readonly Dictionary<string, int> Stuck = [];

    /// <summary>
    /// CheckLimitMs covers opening the spool and checking the queue, and BuildLimitMs covers the
    /// job's send. PatientLimitMs replaces the target's send limit for queues that prompt before
    /// printing.
    /// </summary>
    internal static int CheckLimitMs = 5000, SendLimitMs = 25000, PageLimitMs = 5000, BuildLimitMs = 60000, PatientLimitMs = 600000;

    /// <summary>
    /// Never throws. Every path, including exceptions, returns a PrintResult and releases Turn.
    /// </summary>
    public static async Task<PrintResult> PrintAsync(PrintJob job)
    {
        if (DialogHelper.SelfTestSilence && SelfTestSpool is null)
            return new PrintResult(PrintOutcome.Cancelled);
        var wanted = (job.Printer ?? "").Trim();
        var key = wanted.ToLowerInvariant();
        if (IsStuck(key))
            return new PrintResult(PrintOutcome.NoResponse, wanted);
        // Stuck is checked again after waiting, because a job queued behind this one may have hung
        // the printer in the meantime.
        await Turn.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsStuck(key))
                return new PrintResult(PrintOutcome.NoResponse, wanted);
            string? preselect = null;
            byte[]? ticket = null;
            int? dialogCopies = null;
            // The first pass resolves the printer by rule. If the rule asks the cashier, the
            // choice from the dialog (printer, ticket, copies) feeds a second pass, which has a
            // chosen printer and so prints directly.
            for (var hop = 0; hop < 2; hop++)
            {
                var (spoke, step) = await OnPrintThread(beat => Execute(job, preselect, ticket, dialogCopies, beat), key).ConfigureAwait(false);
                if (!spoke || step is null)
                {
                    AppLog.Warn("Print", $"«{job.DocumentName}»: قائمة الطباعة لم تُجب في الحدّ الزمني (الطابعة «{wanted}»)");
                    return new PrintResult(PrintOutcome.NoResponse, wanted);
                }
                // Execute reports NeedsUi only when nothing was sent yet, so the rerun on the
                // dispatcher cannot print twice. It uses Beat.None, so it has no time limit.
                if (step.NeedsUi)
                {
                    Interlocked.Increment(ref NeedsUiCount);
                    AppLog.Warn("Print", "«" + job.DocumentName + "»: المستند يحمل عنصراً مملوكاً لخيط الواجهة — طُبع منه");
                    step = await OnUiThread(() => Execute(job, preselect, ticket, dialogCopies, Beat.None)).ConfigureAwait(false);
                }
                if (!step.Ask)
                    return step.Result ?? new PrintResult(PrintOutcome.Failed, wanted);
                // Pre-fills the dialog with the queue that loosely matched the job's printer name,
                // if any.
                var picked = await AskAsync(step.Preselect, job.Copies).ConfigureAwait(false);
                if (picked is null)
                    return new PrintResult(PrintOutcome.Cancelled);
                preselect = picked.Value.Printer;
                ticket = picked.Value.Ticket;
                dialogCopies = picked.Value.Copies;
            }
            return new PrintResult(PrintOutcome.Failed, wanted);
        }
        catch (Exception ex)
        {
            // The exception's type and message become the result's reason, so the failure text
            // carries them.
            AppLog.Error("Print", "تعذّرت طباعة «" + job.DocumentName + "»", ex);
            return new PrintResult(PrintOutcome.Failed, wanted, ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            Turn.Release();
        }
    }

    private sealed record Step(PrintResult? Result, bool Ask = false, string? Preselect = null, bool NeedsUi = false);

    /// <summary>
    /// Runs on the print thread (or the UI thread on a rerun). It opens a spool, resolves the
    /// queue, checks readiness, sets copies and limits on the target, then calls the job's Send. A
    /// null chosen means the printer still has to be found from job.Rule.
    /// </summary>
    private static Step Execute(PrintJob job, string? chosen, byte[]? ticket, int? dialogCopies, Beat beat)
    {
        // Allows CheckLimitMs for spool enumeration and queue checks before the longer build limit
        // takes over.
        beat.Move(CheckLimitMs);
        using var spool = OpenSpool();
        var wanted = (job.Printer ?? "").Trim();
        if (chosen is null)
        {
            var names = spool.Names();
            // Ask never matches, so it always goes to the dialog. CardThermal ignores the job's
            // printer name and searches by name patterns.
            var match = job.Rule switch { PrinterRule.Ask => null, PrinterRule.CardThermal => CardThermalName(names), _ => Match(names, wanted) };
            if (match is null)
            {
                // These rules fall back to asking the cashier rather than silently using the
                // default printer.
                if (job.Rule is PrinterRule.Ask or PrinterRule.NamedOrAsk)
                    return new Step(null, Ask: true, Preselect: Match(names, wanted));
                // A Named rule with a named printer fails outright. With an empty name it falls
                // through to the default printer.
                if (job.Rule == PrinterRule.Named && wanted.Length > 0)
                    return Done(PrintOutcome.NoPrinter, wanted);
                match = spool.DefaultName();
                if (match is null)
                    return Done(PrintOutcome.NoPrinter, "");
            }
            chosen = match;
        }
        var queue = spool.Open(chosen);
        if (queue is null)
            return Done(PrintOutcome.NoPrinter, chosen);
        var why = WhyNotReady(queue.Status, queue.Attributes);
        if (why is not null)
            return Done(PrintOutcome.NotReady, queue.Name, why);
        // The dialog's ticket, when present, carries the cashier's settings into the real send.
        var target = queue.Target(ticket);
        target.Beat = beat;
        if (queue.Patient)
            target.SendLimitMs = PatientLimitMs;
        // Jobs with Copies of 0 or less are sent as a single copy and report Copies 0.
        var copies = job.Copies > 0 ? ResolveCopies(job.Copies, dialogCopies, () => queue.MaxCopies) : 1;
        target.Copies = copies;
        // Building and sending the document may take up to BuildLimitMs from this point.
        beat.Move(BuildLimitMs);
        try
        {
            job.Send(target);
        }
        catch (Exception ex) when (!target.SentAnything && !ReferenceEquals(beat, Beat.None) && IsThreadAffinity(ex))
        {
            // Only a thread-affinity error caught on the print thread before any output is retried
            // on the UI thread. Other exceptions propagate to PrintAsync.
            return new Step(null, NeedsUi: true);
        }
        // Success depends on whether anything reached the queue, not on Send returning normally.
        return new Step(new PrintResult(target.SentAnything ? PrintOutcome.Printed : PrintOutcome.Failed, queue.Name) { Copies = job.Copies > 0 ? copies : 0 });
    }

    private static Step Done(PrintOutcome outcome, string printer, string reason = "") => new(new PrintResult(outcome, printer, reason));

    /// <summary>
    /// Recognises WPF cross-thread access errors anywhere in the inner-exception chain, by the
    /// dispatcher checks in the stack trace or by the wording of the message.
    /// </summary>
    private static bool IsThreadAffinity(Exception ex)
    {
        for (Exception? cur = ex; cur is not null; cur = cur.InnerException)
        {
            if (cur is InvalidOperationException or ArgumentException)
            {
                var trace = cur.StackTrace ?? "";
                if (trace.Contains("VerifyAccess", StringComparison.Ordinal)
                    || trace.Contains("EnsureConsistentDispatchers", StringComparison.Ordinal)
                    || cur.Message.Contains("different thread", StringComparison.OrdinalIgnoreCase)
                    || cur.Message.Contains("same Thread", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The thread is STA because WPF visuals and PrintDialog require it, and it is a background
    /// thread so a hung print cannot keep the process alive.
    /// </summary>
    private static Thread StartPrintThread<T>(Func<Beat, T> work, Beat beat, TaskCompletionSource<T> done)
    {
        var thread = new Thread(() =>
        {
            try
            {
                done.TrySetResult(work(beat));
            }
            catch (Exception ex)
            {
                done.TrySetException(ex);
            }
            finally
            {
                try
                {
                    // Shuts down any dispatcher that WPF objects created on this thread, so the
                    // thread can end. Failures here are ignored.
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                }
                catch
                {
                }
            }
        })
        { IsBackground = true, Name = "PrintDoor" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return thread;
    }

    /// <summary>
    /// Returns (false, default) once the Beat deadline passes. The thread is left running and its
    /// printer is marked stuck until it finishes.
    /// </summary>
    private static async Task<(bool Spoke, T? Value)> OnPrintThread<T>(Func<Beat, T> work, string key)
    {
        var beat = new Beat();
        beat.Move(CheckLimitMs);
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = StartPrintThread(work, beat, done);
        // Polls at most every 200 ms, so a deadline moved forward by the worker is seen promptly.
        // Example: after Execute moves the Beat to 60000 ms, the loop keeps waiting that long.
        while (!done.Task.IsCompleted)
        {
            var left = beat.Left;
            if (left <= 0)
            {
                MarkStuck(key, done.Task);
                return (false, default);
            }
            await Task.WhenAny(done.Task, Task.Delay((int)Math.Min(left, 200))).ConfigureAwait(false);
        }
        return (true, await done.Task.ConfigureAwait(false));
    }

    /// <summary>
    /// Without a WPF application there is no dispatcher, so the rerun reports Failed.
    /// </summary>
    private static Task<Step> OnUiThread(Func<Step> work) =>
        Application.Current is { } app ? app.Dispatcher.InvokeAsync(work).Task : Task.FromResult(new Step(new PrintResult(PrintOutcome.Failed)));

    /// <summary>
    /// Blocked if this printer has a hung thread or the total across all printers reaches
    /// MaxStuckTotal. &amp;&amp; binds tighter than ||, so either condition alone blocks.
    /// </summary>
    private static bool IsStuck(string key)
    {
        lock (Stuck)
            return Stuck.TryGetValue(key, out var count) && count >= MaxStuckPerPrinter || Stuck.Values.Sum() >= MaxStuckTotal;
    }

    /// <summary>
    /// Counts a hung thread against the printer and schedules its release: when the abandoned task
    /// finally completes, the count drops and the key is removed at zero.
    /// </summary>
    private static void MarkStuck(string key, Task done)
    {
        lock (Stuck)
            Stuck[key] = Stuck.GetValueOrDefault(key) + 1;
        _ = done.ContinueWith(t =>
        {
            // Reading Exception marks a faulted task as observed, so it does not surface as an
            // unobserved task exception.
            _ = t.Exception;
            lock (Stuck)
            {
                var count = Stuck.GetValueOrDefault(key) - 1;
                if (count <= 0)
                    Stuck.Remove(key);
                else
                    Stuck[key] = count;
            }
        }, TaskScheduler.Default);
    }

    internal static int StuckCount { get { lock (Stuck) return Stuck.Values.Sum(); } }

    /// <summary>
    /// Runs a short spool read on its own STA thread and blocks the caller for up to limitMs. A
    /// timeout marks the key stuck, and a timeout, a throw or a blocked printer all return
    /// fallback.
    /// </summary>
    private static T Query<T>(Func<PrintSpool, T> read, T fallback, int limitMs, string key)
    {
        if (DialogHelper.SelfTestSilence && SelfTestSpool is null)
            return fallback;
        if (IsStuck(key))
            return fallback;
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        _ = StartPrintThread(_ =>
        {
            using var spool = OpenSpool();
            return read(spool);
        }, Beat.None, result);
        try
        {
            // If read throws, Wait rethrows it wrapped, and the catch turns it into the fallback.
            if (result.Task.Wait(limitMs))
                return result.Task.Result;
        }
        catch
        {
            return fallback;
        }
        MarkStuck(key, result.Task);
        AppLog.Warn("Print", "قائمة الطباعة لم تُجب سؤالاً قصيراً في الحدّ الزمني");
        return fallback;
    }

    /// <summary>
    /// Uses the empty key, so a hung enumeration also blocks jobs whose printer name is empty.
    /// </summary>
    public static List<string> PrinterNames(int limitMs = 2000) =>
        Query(spool => spool.Names().OrderBy(n => n).ToList(), [], limitMs, "");

    /// <summary>
    /// Looks up the printer by the same loose Match as jobs, falling back to the default printer,
    /// and returns fallback when neither exists.
    /// </summary>
    public static double MaxPageHeight(string printer, double fallback, int limitMs = 1500) =>
        Query(spool =>
        {
            var name = Match(spool.Names(), printer) ?? spool.DefaultName();
            var queue = name is null ? null : spool.Open(name);
            return queue?.Target(null).MaxPageHeight() ?? fallback;
        }, fallback, limitMs, (printer ?? "").Trim().ToLowerInvariant());

    /// <summary>
    /// Builds one diagnostic line per queue: the not-ready reason or state, the raw status and
    /// attribute values, and whether the queue prompts or is the default.
    /// </summary>
    internal static List<string> DescribePrinters(int limitMs = 3000) =>
        Query(spool =>
        {
            var lines = new List<string>();
            var def = spool.DefaultName();
            foreach (var name in spool.Names())
            {
                var queue = spool.Open(name);
                if (queue is null)
                    continue;
                // A queue whose status has the Offline bit is still described as printable,
                // because WhyNotReady does not check that bit.
                var state = (queue.Status & PrintQueueStatus.Offline) != 0 ? "تُرسل إليها (حالتها تقول غير متصلة)" : "جاهزة";
                lines.Add(name + ": " + (WhyNotReady(queue.Status, queue.Attributes) ?? state)
                    + " (الحالة " + (int)queue.Status + " · السمات 0x" + queue.Attributes.ToString("X") + ")"
                    + (queue.Patient ? " · تسأل قبل أن تطبع" : "")
                    + (string.Equals(def, name, StringComparison.OrdinalIgnoreCase) ? " · الافتراضية" : ""));
            }
            return lines;
        }, [], limitMs, "");

    /// <summary>
    /// Joins an outcome sentence and a next-step sentence as "outcome: next". Saved sales and returns
    /// always say the record was saved and can be reprinted from the invoices, with printer-setup
    /// advice added when no printer was found.
    /// </summary>
    public static string Message(PrintResult result, PrintContext context)
    {
        var outcome = result.Outcome switch
        {
            PrintOutcome.NoResponse => "الطابعة لا تستجيب",
            PrintOutcome.NotReady => "الطابعة «" + result.Printer + "» " + (result.Reason.Length > 0 ? result.Reason : "غير جاهزة"),
            PrintOutcome.NoPrinter => result.Printer.Length > 0 ? "لم يُعثر على الطابعة «" + result.Printer + "»" : "لا توجد طابعة معرّفة في هذا الجهاز",
            _ => "تعذّرت الطباعة",
        };
        var noPrinter = result.Outcome == PrintOutcome.NoPrinter;
        var nextStep = context switch
        {
            PrintContext.SavedSale => noPrinter ? "حُفظت الفاتورة. حدّد الطابعة من إعدادات الطباعة ثم أعد طباعتها من الفواتير" : "حُفظت الفاتورة ويمكن إعادة طباعتها من الفواتير",
            PrintContext.SavedReturn => noPrinter ? "حُفظ المرتجع. حدّد الطابعة من إعدادات الطباعة ثم أعد طباعته من الفواتير" : "حُفظ المرتجع ويمكن إعادة طباعته من الفواتير",
            _ => result.Outcome switch
            {
                PrintOutcome.NoPrinter => "حدّد الطابعة من إعدادات الطباعة ثم أعد الطباعة",
                PrintOutcome.NoResponse => "تحقّق من تشغيلها ووصلها ثم أعد الطباعة، وإن استمرّ فأغلق البرنامج وافتحه",
                PrintOutcome.NotReady => "تحقّق من تشغيلها ووصلها ثم أعد الطباعة",
                _ => "أعد المحاولة، وإن تكرّر راسل الدعم",
            },
        };
        return outcome + ": " + nextStep;
    }

    /// <summary>
    /// U+200E left-to-right marks around the number keep its characters in order inside
    /// right-to-left text.
    /// </summary>
    public static string SaleLabel(string number) => "فاتورة رقم \u200E" + number + "\u200E";

    public static string ReturnLabel(string number) => "مرتجع رقم \u200E" + number + "\u200E";

    /// <summary>
    /// Returns true only when printed. A cancel is silent. Saved sales get an error dialog, and
    /// other failures play a warning and post to the print-failure bar of the returns or sales
    /// report.
    /// </summary>
    public static bool Announce(PrintResult result, PrintContext context, string? successText = null, string? document = null)
    {
        if (result.Printed)
        {
            if (!string.IsNullOrEmpty(successText))
                DialogHelper.ShowSuccess(successText, "نجح");
            return true;
        }
        if (result.Outcome == PrintOutcome.Cancelled)
            return false;
        var message = Message(result, context);
        if (context == PrintContext.SavedSale)
            DialogHelper.ShowError(message, "الطباعة");
        else
        {
            SoundManager.PlayWarning();
            DialogHelper.ShowPrintFailure(
                (context == PrintContext.SavedReturn ? PrintFailureBarViewModel.Returns : PrintFailureBarViewModel.Sales).ReportDocument,
                string.IsNullOrEmpty(document) ? message : document + " — " + message);
        }
        return false;
    }

    /// <summary>
    /// The self-test spool factory, when set, replaces the real print server everywhere.
    /// </summary>
    private static PrintSpool OpenSpool() => SelfTestSpool?.Invoke() ?? new RealSpool();

    internal static PrintSpool NewRealSpool() => new RealSpool();

    /// <summary>
    /// Exact name first, then the first name containing the wanted text, both case-insensitive.
    /// Example: "xp" against ["XP-80C", "Label"] gives "XP-80C". An empty name matches nothing.
    /// </summary>
    internal static string? Match(IReadOnlyList<string> names, string wanted)
    {
        var w = (wanted ?? "").Trim();
        if (w.Length == 0)
            return null;
        return names.FirstOrDefault(n => n.Equals(w, StringComparison.OrdinalIgnoreCase))
            ?? names.FirstOrDefault(n => n.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Drops names containing "365" or "label", then prefers one containing "xp-80", then any with
    /// "xprinter", "pos" or "thermal". Returns null if none fit.
    /// </summary>
    internal static string? CardThermalName(IReadOnlyList<string> names)
    {
        var thermals = names.Where(n => { var l = n.ToLower(); return !l.Contains("365") && !l.Contains("label"); }).ToList();
        return thermals.FirstOrDefault(n => n.ToLower().Contains("xp-80"))
            ?? thermals.FirstOrDefault(n => { var l = n.ToLower(); return l.Contains("xprinter") || l.Contains("pos") || l.Contains("thermal"); });
    }

    internal const int WorkOfflineAttribute = 0x400;

    /// <summary>
    /// The attribute flag is checked before Paused and PendingDeletion, so it wins when several
    /// apply. Null means ready.
    /// </summary>
    internal static string? WhyNotReady(PrintQueueStatus status, int attributes)
    {
        if ((attributes & WorkOfflineAttribute) != 0)
            return "غير متصلة";
        if ((status & PrintQueueStatus.Paused) != 0)
            return "متوقفة مؤقتاً";
        if ((status & PrintQueueStatus.PendingDeletion) != 0)
            return "تُحذف من ويندوز";
        return null;
    }

    /// <summary>
    /// Returns null when the cashier cancels or there is no WPF application, and PrintAsync treats
    /// null as a cancel.
    /// </summary>
    private static async Task<(string Printer, byte[]? Ticket, int? Copies)?> AskAsync(string? preselect, int copies)
    {
        if (SelfTestSpool is not null)
        {
            var name = SelfTestAsk?.Invoke(preselect);
            // In self-test, the copies callback is used only when the job counts copies, and it
            // receives the requested count only when it is above one.
            return name is null ? null : (name, null, copies > 0 ? SelfTestAskCopies?.Invoke(copies > 1 ? copies : null) : null);
        }
        if (Application.Current is not { } app)
            return null;
        return await app.Dispatcher.InvokeAsync(() => AskOnUi(preselect, copies)).Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Shows the system print dialog with the preselected queue and copy count, and returns the
    /// chosen queue's full name, the ticket as XML bytes, and the copy count when the job counts
    /// copies.
    /// </summary>
    private static (string Printer, byte[]? Ticket, int? Copies)? AskOnUi(string? preselect, int copies)
    {
        var dialog = new PrintDialog();
        LocalPrintServer? preselectServer = null;
        try
        {
            // If the preselected queue cannot be opened, the dialog keeps its own default queue.
            if (!string.IsNullOrEmpty(preselect))
            {
                try
                {
                    preselectServer = new LocalPrintServer();
                    dialog.PrintQueue = preselectServer.GetPrintQueue(preselect);
                }
                catch
                {
                }
            }
            if (copies > 1)
            {
                try
                {
                    var ticket = dialog.PrintTicket;
                    ticket.CopyCount = copies;
                    dialog.PrintTicket = ticket;
                }
                catch
                {
                }
            }
            if (dialog.ShowDialog() != true)
                return null;
            var chosen = dialog.PrintQueue.FullName;
            byte[]? xml = null;
            int? asked = null;
            // Each read is guarded separately, so a failure leaves that part null without losing
            // the chosen printer.
            try { if (copies > 0) asked = dialog.PrintTicket.CopyCount; } catch { }
            try
            {
                using var s = dialog.PrintTicket.GetXmlStream();
                xml = s.ToArray();
            }
            catch
            {
            }
            return (chosen, xml, asked);
        }
        finally
        {
            try
            {
                preselectServer?.Dispose();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Enumerates local queues once when built, and connection queues only when a lookup misses
    /// locally. Owns every PrintQueue it enumerated and disposes them with the server.
    /// </summary>
    private sealed class RealSpool : PrintSpool
    {
        private readonly LocalPrintServer _server;
        private readonly List<PrintQueue> _local;
        private List<PrintQueue>? _connections;

        public RealSpool()
        {
            _server = new LocalPrintServer();
            // If enumeration throws, the server is disposed before rethrowing, because the object
            // is never returned to be disposed.
            try
            {
                _local = _server.GetPrintQueues().ToList();
            }
            catch
            {
                _server.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns short names, while DefaultName returns a full name. Open and Find accept either
        /// form.
        /// </summary>
        public override IReadOnlyList<string> Names() => _local.Select(q => q.Name).ToList();

        public override string? DefaultName()
        {
            try
            {
                using var q = _server.DefaultPrintQueue;
                return q?.FullName;
            }
            catch
            {
                return null;
            }
        }

        public override PrintSpoolQueue? Open(string name)
        {
            var q = Find(_local, name);
            if (q is null)
            {
                try
                {
                    // Connection queues are enumerated at most once per spool, and a failure
                    // leaves an empty list so later lookups do not retry.
                    _connections ??= _server.GetPrintQueues(new[] { EnumeratedPrintQueueTypes.Connections }).ToList();
                }
                catch
                {
                    _connections = [];
                }
                q = Find(_connections, name);
            }
            return q is null ? null : new RealQueue(q);
        }

        /// <summary>
        /// A full-name match is preferred over a short-name match.
        /// </summary>
        private static PrintQueue? Find(List<PrintQueue> queues, string name) =>
            queues.FirstOrDefault(q => string.Equals(q.FullName, name, StringComparison.OrdinalIgnoreCase))
            ?? queues.FirstOrDefault(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase));

        public override void Dispose()
        {
            foreach (var q in _local)
            {
                try
                {
                    q.Dispose();
                }
                catch
                {
                }
            }
            if (_connections is not null)
                foreach (var q in _connections)
                {
                    try
                    {
                        q.Dispose();
                    }
                    catch
                    {
                    }
                }
            try
            {
                _server.Dispose();
            }
            catch
            {
            }
        }
    }

    private sealed class RealQueue : PrintSpoolQueue
    {
        private readonly PrintQueue _queue;

        /// <summary>
        /// Refresh loads current status before readiness is checked. Refresh failures are ignored,
        /// and the status getters then fall back to None and 0, which WhyNotReady treats as ready.
        /// </summary>
        public RealQueue(PrintQueue queue)
        {
            _queue = queue;
            try
            {
                queue.Refresh();
            }
            catch
            {
            }
        }

        public override string Name => _queue.Name;
        public override PrintQueueStatus Status { get { try { return _queue.QueueStatus; } catch { return PrintQueueStatus.None; } } }
        public override int Attributes { get { try { return (int)_queue.QueueAttributes; } catch { return 0; } } }

        /// <summary>
        /// True for ports starting with PORTPROMPT or FILE, which ask for an output file before
        /// writing. Execute gives these queues PatientLimitMs for sending.
        /// </summary>
        public override bool Patient
        {
            get
            {
                try
                {
                    var port = _queue.QueuePort?.Name ?? "";
                    return port.StartsWith("PORTPROMPT", StringComparison.OrdinalIgnoreCase)
                        || port.StartsWith("FILE", StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return false;
                }
            }
        }

        public override PrintTarget Target(byte[]? ticketXml) => new RealTarget(_queue, ticketXml);

        /// <summary>
        /// The driver's maximum copy count, or null when capabilities cannot be read.
        /// </summary>
        public override int? MaxCopies
        {
            get
            {
                try
                {
                    return _queue.GetPrintCapabilities()?.MaxCopyCount;
                }
                catch
                {
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Prints through a PrintDialog bound to the queue that is never shown. The dialog only carries
    /// the ticket and reports the printable area.
    /// </summary>
    private sealed class RealTarget : PrintTarget
    {
        private readonly PrintDialog _dialog;

        public RealTarget(PrintQueue queue, byte[]? ticketXml)
        {
            // A ticket captured from the cashier's dialog replaces the queue's default ticket.
            _dialog = new PrintDialog { PrintQueue = queue };
            if (ticketXml is not null)
                using (MemoryStream stream = new(ticketXml))
                    _dialog.PrintTicket = new PrintTicket(stream);
            PrinterName = queue.Name;
        }

        protected override void WriteVisual(Visual visual, string documentName) => _dialog.PrintVisual(visual, documentName);

        protected override void WriteDocument(DocumentPaginator paginator, string documentName) => _dialog.PrintDocument(paginator, documentName);

        /// <summary>
        /// The ticket is read, changed and set back on the dialog.
        /// </summary>
        protected override void ApplyPageSize(double width, double height)
        {
            var ticket = _dialog.PrintTicket;
            ticket.PageMediaSize = new PageMediaSize(width, height);
            _dialog.PrintTicket = ticket;
        }

        protected override double ReadPrintableAreaHeight() => _dialog.PrintableAreaHeight;

        protected override void ForceSingleCopy()
        {
            var ticket = _dialog.PrintTicket;
            ticket.CopyCount = 1;
            _dialog.PrintTicket = ticket;
        }

        /// <summary>
        /// Finds the tallest page the driver will accept: it validates a very tall page at the
        /// current width and keeps the larger of that and the printable height. Exceptions
        /// propagate, and Query turns them into its fallback.
        /// </summary>
        protected override double ReadMaxPageHeight()
        {
            // Printable heights below 60 or NaN are not trusted, and A4Height is used instead.
            var d = _dialog.PrintableAreaHeight is double h && !double.IsNaN(h) && h >= 60 ? h : A4Height;
            var queue = _dialog.PrintQueue;
            if (queue is null)
                return d;
            // Widths below 20 or NaN fall back to the thermal paper width.
            var width = _dialog.PrintTicket?.PageMediaSize?.Width is { } w && !double.IsNaN(w) && w >= 20 ? w : Printing.Theme.ThermalPaper.Width;
            var probe = new PrintTicket { PageMediaSize = new PageMediaSize(width, 12000) };
            var validated = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket, probe);
            return Math.Max(d, validated.ValidatedPrintTicket?.PageMediaSize?.Height ?? 0);
        }

        /// <summary>
        /// Tries to make the printable area at least need tall by applying a driver-validated
        /// ticket of that height. A ticket that still falls short is undone, and any exception
        /// returns false.
        /// </summary>
        protected override bool Stretch(double mediaWidth, double need)
        {
            try
            {
                // The +1 absorbs rounding. Example: need 900 with printable 899.5 is accepted
                // without changing the ticket.
                if (_dialog.PrintableAreaHeight + 1 >= need) return true;
                var queue = _dialog.PrintQueue;
                if (queue is null) return false;
                var width = _dialog.PrintTicket?.PageMediaSize?.Width is { } w && !double.IsNaN(w) && w >= 20 ? w : (mediaWidth > 20 ? mediaWidth : Printing.Theme.ThermalPaper.Width);
                var probe = new PrintTicket { PageMediaSize = new PageMediaSize(width, need) };
                var validated = queue.MergeAndValidatePrintTicket(queue.UserPrintTicket, probe);
                if (validated.ValidatedPrintTicket is null) return false;
                // The previous ticket is kept so it can be restored when the validated one still
                // falls short of need.
                var saved = _dialog.PrintTicket;
                _dialog.PrintTicket = validated.ValidatedPrintTicket;
                if (_dialog.PrintableAreaHeight + 1 >= need) return true;
                _dialog.PrintTicket = saved;
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
