/*
 * Runs startup environment checks in a fixed order and decides whether the program may continue.
 * Run calls each check through StartupLog.RunWithTimeout, appends each CheckResult's TechnicalLog
 * to one buffer, and appends that buffer to self_check.log in the program folder. The architecture
 * check runs first, and when it fails the write-access check is skipped. The whatsapp-service
 * check runs whether or not the earlier checks failed and never blocks. A blocking failure is not
 * shown at once: Run stores its title, message, kind and log in static properties and returns
 * false, and ShowPendingFatalDialog must be called afterwards to display them through StartupUi.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// فحص بيئة التشغيل قبل تحميل النظام.
    ///
    /// يكشف 3 أنواع من الأعطال الصامتة التي تظهر للعميل على أنها "الميزة لا تعمل":
    ///
    ///   1. عدم توافق بنية الملفات الأصلية:
    ///      ملف x64 مع عملية x86 (أو العكس) → BadImageFormatException مع الاسم
    ///      الصامت "wpfgfx_cor3.dll".
    ///
    ///   2. تعذّر الكتابة في مجلد البرنامج أو امتلاء القرص.
    ///
    ///   3. whatsapp-service غير مكتمل (تحذيري فقط):
    ///      ملفات ناقصة → ميزة واتساب لن تعمل.
    ///
    /// الفحص يكتب self_check.log، وعند فشل فحص حاسم يحفظ العنوان والنص
    /// ليعرضهما ShowPendingFatalDialog لاحقاً.
    /// </summary>
    public static class EnvironmentSelfCheck
    {
        /// <summary>
        /// Resolved once from the base directory, the same folder the architecture and write checks
        /// probe. ShowFatalDialog mentions this path only when the file exists, so a failed append
        /// leaves it out of the message.
        /// </summary>
        private static readonly string LOG_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "self_check.log");

        /// <summary>
        /// The defaults describe a passing check, so a check only sets fields when it fails. Run
        /// reads Passed, Title, Message, FailureKind and TechnicalLog; AllowContinue is set but not
        /// read in this class.
        /// </summary>
        public class CheckResult
        {
            public bool Passed { get; set; } = true;
            public string Title { get; set; } = "";
            public string Message { get; set; } = "";
            public string TechnicalLog { get; set; } = "";
            public bool AllowContinue { get; set; } = true;

            // نوع الفشل الحاسم، ليُعرض بالرمز والخطوة الصحيحين.
            public StartupFailure FailureKind { get; set; } = StartupFailure.Other;
        }
        
        // النص الذي يعطيه فحص البيئة عند فشل حاسم. يُحفظ في Run()
        // ويُعرض لاحقاً عبر ShowPendingFatalDialog.
        public static string PendingFatalTitle { get; private set; }
        /// <summary>
        /// These stay null until Run records a blocking failure.
        /// </summary>
        public static string PendingFatalMessage { get; private set; }
        public static string PendingFatalLog { get; private set; }

        // نوع الفشل الحاسم من الفحص، يوجّه العرض إلى الخطوة الصحيحة.
        public static StartupFailure PendingFatalKind { get; private set; } = StartupFailure.Other;


        /// <summary>يعرض الفشل الحاسم الذي حفظه Run().</summary>
        public static void ShowPendingFatalDialog()
        {
            // Falls back to generic text when no title or message was stored, so calling this
            // before Run, or after a passing Run, still shows a dialog.
            var title = PendingFatalTitle ?? "فشل فحص بيئة النظام";
            var message = PendingFatalMessage ?? "تعذّر إكمال فحص بيئة النظام. أعد تشغيل البرنامج، وإن تكرّرت المشكلة تواصل مع الدعم.";
            ShowFatalDialog(title, message, PendingFatalLog ?? "", PendingFatalKind);
        }

        /// <summary>
        /// يجري الفحص. يُرجع true إن سُمح بالمتابعة.
        /// </summary>
        public static bool Run()
        {
            // One buffer collects the header and every check's TechnicalLog. The same text goes to
            // the log file and, on failure, to PendingFatalLog.
            var log = new StringBuilder();
            log.AppendLine($"=== Environment Self-Check @ {DateTime.Now:yyyy-MM-dd HH:mm:ss} ===");

            // Only the first blocking failure is kept. Once fatalIssue is set the write check is
            // skipped, so its values cannot overwrite the architecture failure.
            bool fatalIssue = false;
            string fatalTitle = "";
            string fatalMsg = "";
            var fatalKind = StartupFailure.Other;

            try
            {
                // كل فحص يجري بمهلة زمنية؛ عند انتهائها يُعتبر الفحص ناجحاً ويُتجاوز.
                // ─── 0) اتساق البنية (WOW64) — أولاً لأنه يجعل البقية مضللة ───
                StartupLog.Write("[SelfCheck] arch consistency", "");
                // A null result, the value passed as the last argument, is replaced by a passing
                // result with a skip note, so a check that yields nothing does not block startup.
                var archR = StartupLog.RunWithTimeout<CheckResult>("SelfCheck.Arch", CheckArchitectureConsistency, 5000, null)
                            ?? new CheckResult { Passed = true, TechnicalLog = "(arch check timed out — skipped)" };
                log.AppendLine(archR.TechnicalLog);
                // The failure details are copied into locals, so the remaining checks and the log
                // write still run before anything is stored.
                if (!archR.Passed) { fatalIssue = true; fatalTitle = archR.Title; fatalMsg = archR.Message; fatalKind = archR.FailureKind; }

                // ─── 1) هل يمكن الكتابة في مجلد البرنامج؟ ───
                if (!fatalIssue)
                {
                    StartupLog.Write("[SelfCheck] write access", "");
                    // Reached only when the architecture check passed, which keeps an architecture
                    // failure as the one reported.
                    var wr = StartupLog.RunWithTimeout<CheckResult>("SelfCheck.Write", CheckWriteAccess, 3000, null)
                             ?? new CheckResult { Passed = true, TechnicalLog = "(write check timed out — skipped)" };
                    log.AppendLine(wr.TechnicalLog);
                    if (!wr.Passed) { fatalIssue = true; fatalTitle = wr.Title; fatalMsg = wr.Message; fatalKind = wr.FailureKind; }
                }

                // ─── 2) whatsapp-service availability (warning only) ───
                StartupLog.Write("[SelfCheck] whatsapp service", "");
                // Passed is not read here: missing whatsapp-service files only add lines to the
                // log.
                var waR = StartupLog.RunWithTimeout<CheckResult>("SelfCheck.WA", CheckWhatsAppService, 3000, null)
                          ?? new CheckResult { Passed = true, TechnicalLog = "(wa check timed out — skipped)" };
                log.AppendLine(waR.TechnicalLog);
            }
            catch (Exception ex)
            {
                // An exception from any check is logged with its stack trace but does not set
                // fatalIssue. Unless a failure was recorded before it, Run still returns true.
                log.AppendLine($"!! Self-check threw exception: {ex.Message}");
                log.AppendLine(ex.StackTrace);
                StartupLog.Write("[SelfCheck] exception (continuing)", ex.Message);
            }

            // احفظ السجل دائماً
            try { File.AppendAllText(LOG_PATH, log.ToString() + Environment.NewLine); } catch { }

            // On failure, the whole log gathered so far becomes PendingFatalLog for the dialog's
            // details.
            if (fatalIssue)
            {
                // لا نعرض الآن؛ نحفظ بيانات الفشل ليعرضها ShowPendingFatalDialog لاحقاً.
                PendingFatalTitle = fatalTitle;
                PendingFatalMessage = fatalMsg;
                PendingFatalKind = fatalKind;
                PendingFatalLog = log.ToString();
                return false;
            }

            return true;
        }

        // ─────────────────────────────────────────────────────────────
        // 0) اتساق البنية — يمنع BadImageFormatException عند إقلاع البرنامج
        // ─────────────────────────────────────────────────────────────
        private static CheckResult CheckArchitectureConsistency()
        {
            var result = new CheckResult();
            var sb = new StringBuilder();
            sb.AppendLine("[1] Architecture consistency check");

            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            // Pointer size gives the process bitness: 8 bytes is labeled x64, anything else x86.
            string processArch = IntPtr.Size == 8 ? "x64" : "x86";
            sb.AppendLine($"   Process architecture: {processArch}");

            // فحص الملفات الحساسة للبنية
            var critical = new[] {
                "wpfgfx_cor3.dll",   // WPF graphics
                "PresentationNative_cor3.dll",
                "PenImc_cor3.dll",
                "D3DCompiler_47_cor3.dll",
                "vcruntime140_cor3.dll",
                "e_sqlite3.dll",
                "Microsoft.Data.SqlClient.SNI.dll",
            };

            // missing is filled but only logged. An absent file does not fail the check, since the
            // log line allows for it being bundled into a single-file build.
            var mismatch = new List<string>();
            var missing = new List<string>();

            foreach (var f in critical)
            {
                var path = Path.Combine(appDir, f);
                if (!File.Exists(path)) { missing.Add(f); sb.AppendLine($"   {f,-40} → MISSING (قد يكون مدمج في single-file)"); continue; }

                // Only x86 and x64 results are compared; arm64, unknown machine codes and read
                // errors are logged but never count as a mismatch. Example: in a 64-bit process,
                // e_sqlite3.dll reading x86 adds "e_sqlite3.dll: x86".
                string arch = ReadPeArchitecture(path);
                sb.AppendLine($"   {f,-40} → {arch}");

                if (arch == "x86" || arch == "x64")
                {
                    if (arch != processArch) mismatch.Add($"{f}: {arch}");
                }
            }

            // One mismatch is enough to fail with kind WrongFiles and the text from
            // ArchMismatchMessage. The mismatched file names go only to the technical log.
            if (mismatch.Count > 0)
            {
                result.Passed = false;
                result.Title = "ملفات البرنامج لا تناسب هذا الجهاز";
                result.FailureKind = StartupFailure.WrongFiles;   // ليس حالة صلاحيات
                result.Message = ArchMismatchMessage();
                sb.AppendLine($"   ✘ FATAL: arch mismatch — {string.Join(", ", mismatch)}");
            }
            else
            {
                sb.AppendLine($"   ✓ All architecture-sensitive files match {processArch}");
            }

            result.TechnicalLog = sb.ToString();
            return result;
        }

        /// <summary>
        /// Reads the PE machine field directly. The 32-bit value at offset 0x3C is the offset of
        /// the PE signature, which must equal 0x00004550, and the next 16-bit value is the machine
        /// type. Problems come back as labels such as too_small, bad_offset, not_pe, or error_ plus
        /// the exception type name, never as an exception.
        /// </summary>
        private static string ReadPeArchitecture(string path)
        {
            try
            {
                // PE header reading (no System.Reflection.Metadata needed)
                using var fs = File.OpenRead(path);
                // 64 bytes guarantees the 4-byte header offset at 0x3C can be read.
                if (fs.Length < 64) return "too_small";
                using var br = new BinaryReader(fs);
                fs.Seek(0x3C, SeekOrigin.Begin);
                int peOffset = br.ReadInt32();
                // Four signature bytes plus two machine bytes must fit after peOffset. Example: a
                // 1000-byte file with peOffset 995 gives 1001 > 1000 and returns bad_offset.
                if (peOffset < 0 || peOffset + 6 > fs.Length) return "bad_offset";
                fs.Seek(peOffset, SeekOrigin.Begin);
                uint sig = br.ReadUInt32();
                if (sig != 0x00004550) return "not_pe";
                ushort machine = br.ReadUInt16();
                return machine switch
                {
                    0x014C => "x86",   // IMAGE_FILE_MACHINE_I386
                    0x8664 => "x64",   // IMAGE_FILE_MACHINE_AMD64
                    0xAA64 => "arm64", // ARM64
                    _ => $"machine_0x{machine:X4}",
                };
            }
            catch (Exception ex) { return "error_" + ex.GetType().Name; }
        }

        // ─────────────────────────────────────────────────────────────
        // A) فحص الكتابة في مجلد البرنامج + الأقراص الممتلئة
        // ─────────────────────────────────────────────────────────────
        private static CheckResult CheckWriteAccess()
        {
            var result = new CheckResult();
            var sb = new StringBuilder();
            sb.AppendLine("[2] Write-access check");

            var appDir = AppDomain.CurrentDomain.BaseDirectory;

            // A null result means the probe file was written. Otherwise the exception drives the
            // user text and, through StartupCodes.KindOf, the failure kind.
            var writeError = ProbeWriteAccess(appDir);
            if (writeError == null)
            {
                sb.AppendLine($"   ✓ {appDir}");
            }
            else
            {
                result.Passed = false;
                var (title, message) = ExplainWriteFailure(writeError, appDir);
                result.Title = title;
                result.Message = message;
                result.FailureKind = StartupCodes.KindOf(writeError);
                sb.AppendLine($"   ✘ FATAL: {writeError.Message}");
            }

            result.TechnicalLog = sb.ToString();
            return result;
        }

        /// <summary>
        /// يحاول إنشاء ملف مؤقت في المجلد، ويُرجع الاستثناء إن فشل.
        /// </summary>
        internal static Exception? ProbeWriteAccess(string dir)
        {
            // A random 8-hex-character suffix, such as .write_probe_3f9a1c02, keeps separate
            // probes from using the same file name.
            string probe = Path.Combine(dir, ".write_probe_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            try
            {
                File.WriteAllText(probe, "ok");
                return null;
            }
            catch (Exception ex)
            {
                return ex;
            }
            finally
            {
                // Deletion runs in finally and swallows its own errors, so cleanup never replaces
                // the write result. A file left by a failed write is also removed if it exists.
                try { if (File.Exists(probe)) File.Delete(probe); } catch { }
            }
        }

        // خط الدعم — الرقم مُجزَّأ في الشيفرة ويُركَّب عند الاستخدام.
        private static string SupportLine => "وإن احتجت مساعدة فراسلنا على واتساب 0" + "555500000000".Substring(3) + ".";

        /// <summary>نص عدم توافق البنية.</summary>
        internal static string ArchMismatchMessage() =>
            "بعض ملفات البرنامج في هذا المجلد لا تناسب هذا الجهاز، ولا يمكن فتحه بها.\n\n" +
            "شغّل ملف تثبيت المنارة365 من جديد على المكان نفسه، وبياناتك تبقى كما هي.\n" +
            SupportLine;

        /// <summary>
        /// يفسّر استثناء الكتابة إلى (عنوان، نص) يخاطب المستخدم بخطوة
        /// ملموسة.
        /// </summary>
        internal static (string title, string message) ExplainWriteFailure(Exception ex, string dir)
        {
            // The low 16 bits of HResult hold the Win32 error code. Example: 0x80070070 masks to
            // 0x70, so the user gets the disk-full text naming the drive.
            int code = ex.HResult & 0xFFFF;
            // ERROR_DISK_FULL = 0x70 / ERROR_HANDLE_DISK_FULL = 0x27
            if (code == 0x70 || code == 0x27)
            {
                // The path root loses its trailing backslash, so C:\ appears as C:. A null root
                // gives an empty drive name.
                string drive = (Path.GetPathRoot(dir) ?? "").TrimEnd('\\');
                return (
                    "القرص ممتلئ",
                    "لا توجد مساحة فارغة على القرص " + drive + "، فلا يستطيع البرنامج الحفظ.\n\n" +
                    "احذف من هذا القرص ملفاتٍ لا تحتاجها، ثم افتح البرنامج من جديد. بياناتك سليمة.\n" + SupportLine);
            }

            // Every other error, including access denied, gets the general cannot-save text that
            // names the folder.
            return (
                "تعذّر الحفظ في مجلد البرنامج",
                "البرنامج لا يستطيع الحفظ في مجلده، فلا يمكن فتحه الآن.\n\n" +
                "المجلد: " + dir + "\n\n" +
                "أعد تشغيل الجهاز وافتحه من جديد. بياناتك سليمة.\n" + SupportLine);
        }

        // ─────────────────────────────────────────────────────────────
        // B) فحص whatsapp-service — مطلوب لميزة واتساب
        // ─────────────────────────────────────────────────────────────
        private static CheckResult CheckWhatsAppService()
        {
            // This check never sets Passed to false, so it cannot block startup; it reports only
            // through TechnicalLog.
            var result = new CheckResult { AllowContinue = true };
            var sb = new StringBuilder();
            sb.AppendLine("[3] whatsapp-service availability (تحذيري)");

            var appDir = AppDomain.CurrentDomain.BaseDirectory;
            var folder = Path.Combine(appDir, "whatsapp-service");

            if (!Directory.Exists(folder))
            {
                sb.AppendLine($"   ⚠ غير موجود: {folder} — ميزة واتساب لن تعمل");
                result.TechnicalLog = sb.ToString();
                return result;
            }

            var required = new[] {
                "server.js", "whatsapp.js", "package.json",
                @"node-portable\node.exe",
                @"node_modules\@whiskeysockets\baileys",
                @"node_modules\express",
            };

            // An entry counts as present if it exists as either a file or a directory, since the
            // list mixes script files with package folders.
            var missing = required.Where(f => !File.Exists(Path.Combine(folder, f))
                                          && !Directory.Exists(Path.Combine(folder, f))).ToList();

            if (missing.Any())
            {
                sb.AppendLine("   ⚠ ملفات ناقصة في whatsapp-service:");
                foreach (var m in missing) sb.AppendLine($"      - {m}");
                sb.AppendLine("   → ميزة واتساب لن تعمل حتى تكتمل");
            }
            else
            {
                sb.AppendLine("   ✓ whatsapp-service مكتمل");
            }

            result.TechnicalLog = sb.ToString();
            return result;
        }

        // ─────────────────────────────────────────────────────────────
        // عرض رسالة الفشل مع مسار ملف السجل
        // ─────────────────────────────────────────────────────────────
        private static void ShowFatalDialog(string title, string message, string log, StartupFailure kind)
        {
            try
            {
                // The log path is added only when the file exists, so a failed append in Run does
                // not point the user to a missing file.
                string full = File.Exists(LOG_PATH)
                    ? message + "\n\n────────────────────────────\nتم حفظ تفاصيل التشخيص في:\n" + LOG_PATH
                    : message;
                StartupUi.ShowFatal(StartupStage.Environment, kind,
                    full, "⚠ " + title + " — منظومة المنارة 365",
                    log, MessageBoxImage.Error);
            }
            catch
            {
                // If the UI call throws, the title, message and log are written to standard error
                // instead.
                Console.Error.WriteLine("[FATAL] " + title + ": " + message);
                Console.Error.WriteLine(log);
            }
        }
    }
}
