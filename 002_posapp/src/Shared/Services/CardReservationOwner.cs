/*
 * Builds the owner string stamped on card reservations, in the form machine|session. The machine
 * part is the machine name plus a per-install id kept in a file beside the program, computed
 * lazily once per process. The session part is random for each process start. Prefix matching on
 * the machine part therefore finds every reservation from this install, while the full token
 * singles out the current run.
 */
using System.IO;

namespace pos_app.Shared.Services
{
    /// <summary>
    /// هوية صاحب حجز الكروت حسب الآلة — بيانات الكروت مشتركة؛ الحجز شأن هذه الآلة.
    /// الهوية = اسم الجهاز + معرّف التثبيت المحلي + معرّف الجلسة.</summary>
    public static class CardReservationOwner
    {
        public const int MaxLength = 100;
        public const char Separator = '|';
        /// <summary>ملف معرّف التثبيت — يُقرأ أو يُكتب في مجلد البرنامج.</summary>
        public const string InstallIdFileName = "cards-install-id.txt";
        /// <summary>
        /// Because of Lazy, the install-id file is read or written at most once per process. A test
        /// override on the machine bypasses this cached value.
        /// </summary>
        private static readonly Lazy<string> _machine = new(() => SanitizeMachine(ComposeMachine()));
        private static string? _overrideMachine;
        private static string? _overrideSession;

        public static string MachineName => _overrideMachine == null ? _machine.Value : SanitizeMachine(_overrideMachine);
        public static string MachinePrefix => Prefix(MachineName);
        public static readonly string SessionId = Guid.NewGuid().ToString("N")[..8];
        public static string Token => Build(MachineName, _overrideSession ?? SessionId);

        public static string Build(string machine, string session) => Prefix(SanitizeMachine(machine)) + session;
        public static string Prefix(string machine) => SanitizeMachine(machine) + Separator;
        /// <summary>
        /// This is a case-insensitive prefix check. Null or empty owners never match; IsLegacy
        /// covers them separately.
        /// </summary>
        public static bool BelongsToMachine(string? owner, string machinePrefix)
            => !string.IsNullOrEmpty(owner) && owner.StartsWith(machinePrefix, StringComparison.OrdinalIgnoreCase);
        /// <summary>حجوز بلا صاحب مسجّل (من قبل هذا التصميم).</summary>
        public static bool IsLegacy(string? owner) => string.IsNullOrWhiteSpace(owner);

        private static string ComposeMachine()
        {
            var name = SafeMachineName();
            var installId = InstallId();
            // If the file cannot be read or written, InstallId returns empty and the identity
            // falls back to the bare machine name.
            return string.IsNullOrEmpty(installId) ? name : $"{name}-{installId}";
        }

        private static string SafeMachineName()
        { try { return Environment.MachineName; } catch { return "PC"; } }

        /// <summary>مُعرّف تثبيت مستقر في مجلد البرنامج: تثبيت جديد = هوية جديدة.</summary>
        internal static string InstallId()
        {
            try
            {
                var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, InstallIdFileName);
                if (File.Exists(path))
                {
                    var existing = File.ReadAllText(path).Trim();
                    // Only exactly eight hex characters are accepted. Missing, empty or altered
                    // content is replaced with a fresh id, which gives this install a new
                    // identity.
                    if (existing.Length == 8 && IsHex(existing)) return existing;
                }
                var fresh = Guid.NewGuid().ToString("N")[..8];
                File.WriteAllText(path, fresh);
                return fresh;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static bool IsHex(string s) { foreach (var c in s) if (!Uri.IsHexDigit(c)) return false; return true; }

        internal static string SanitizeMachine(string machine)
        {
            // Replacing the separator keeps the machine part free of '|'; for example, "A|B"
            // becomes "A_B". The first '|' in a token therefore always ends the machine part.
            var safe = (machine ?? string.Empty).Trim().Replace(Separator, '_');
            if (safe.Length == 0) safe = "PC";
            // 100 - 1 - 8 leaves 91 characters for the machine name, so with an eight-character
            // session the token is at most 100 characters. A 120-character name is cut to its
            // first 91.
            var maxMachine = MaxLength - 1 - 8; // فاصل + معرّف جلسة؛ مقطوع الاسم لا الجلسة
            return safe.Length <= maxMachine ? safe : safe[..maxMachine];
        }

        internal static void OverrideForTest(string? machine, string? session)
        { _overrideMachine = machine; _overrideSession = session; }
    }
}
