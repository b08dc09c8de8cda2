/*
 * Works out one licence state for the whole program and turns it into the texts and colour tier
 * the screens show. Reevaluate calls Compute, which checks these in order: an activated licence
 * from the validator, the device clock against a stored marker, a signed trial, and a provisional
 * grace period counted from first run. The result goes into static properties that every window
 * reads. OnStateChanged fires only when a value it tracks has changed. SetMode, SetReach and
 * CleanState write the same state directly, and the display properties read whatever was written
 * last.
 */
using System;
using System.IO;
using pos_app.Licensing;

namespace pos_app.Shared.Services
{
    public static class LicenseManager
    {
        /// <summary>
        /// Length of the grace period in days. Reevaluate also uses it as DaysLeft when Compute
        /// throws. It is not readonly, so it can be changed at run time.
        /// </summary>
        internal static int TrialDaysDefault = 7;

        // أيام «الخادم مشغول» لا تُحسب من المهلة، بحدٍّ أقصى.
        internal const int BusyDaysMax = 30;

        // فرقٌ في الساعة لا يُعدّ تلاعباً.
        internal static TimeSpan ClockSkewTolerance = TimeSpan.FromDays(1);

        // تقدُّم ساعة الجهاز فوق هذا الحدّ يقفل النظام.
        internal static readonly TimeSpan DetectedForwardClockLimit = TimeSpan.FromDays(60);

        #region حالة واحدة

        /// <summary>الساعة المعتمدة.</summary>
        public static DateTime NowUtc => DateTime.UtcNow;

        /// <summary>
        /// Starts as Provisional. Until Initialized is true, ModeBadge shows nothing, but ModeTier
        /// and ModeHint still read this default.
        /// </summary>
        public static LicenseMode Mode { get; private set; } = LicenseMode.Provisional;
        /// <summary>
        /// Zero when the device is activated and in every locked mode.
        /// </summary>
        public static int DaysLeft { get; private set; }
        public static string BusinessName { get; private set; } = "";

        /// <summary>نوع الترخيص أو إصدار التجربة.</summary>
        public static string Edition { get; private set; } = "";
        /// <summary>
        /// Null unless a signed trial verified during the last evaluation.
        /// </summary>
        public static string TrialId { get; private set; }
        /// <summary>
        /// The effective trial end from TrialClock; null outside a valid trial.
        /// </summary>
        public static DateTime? ExpiresUtc { get; private set; }
        /// <summary>
        /// Holds the last error text. When an activated device survives a failed re-check, this is
        /// the only field that changes.
        /// </summary>
        public static string BindIssue { get; private set; } = "";

        /// <summary>ملفّ الترخيص موجودٌ لكنّه لم يُعتمد.</summary>
        public static bool BindIssueFatal { get; private set; }

        /// <summary>ساعة الجهاز متقدّمةٌ عن ساعة الخادم أثناء التجربة.</summary>
        public static bool TrialClockWarning { get; private set; }

        /// <summary>حالة الوصول إلى الخادم.</summary>
        public static ServerReach Reach { get; private set; } = ServerReach.Normal;

        /// <summary>تاريخ الجهاز خاطئٌ بحسب الخادم، والجهاز غير مفعّل.</summary>
        public static bool ClockForwardWarning =>
            Reach == ServerReach.WrongDate && Mode != LicenseMode.Activated;

        /// <summary>الجهاز مفعّل.</summary>
        public static bool IsActivated => Mode == LicenseMode.Activated;

        /// <summary>حالةٌ مقفولة لا يعمل فيها النظام.</summary>
        public static bool IsLocked =>
            Mode == LicenseMode.TrialExpired || Mode == LicenseMode.ProvisionalExpired
            || Mode == LicenseMode.ClockTampered || Mode == LicenseMode.LicensedElsewhere;

        /// <summary>
        /// Handlers run on the thread that called Reevaluate, SetMode or SetReach. An exception
        /// from one handler is swallowed, and handlers after it in the list are then not called.
        /// </summary>
        public static event Action OnStateChanged;
        /// <summary>
        /// Reevaluate uses this flag to raise OnStateChanged on its first run even when the values
        /// have not changed.
        /// </summary>
        public static bool Initialized { get; private set; }

        #endregion

        #region Initialize and Notify

        /// <summary>
        /// Resets every field without raising OnStateChanged, so listeners keep showing the old
        /// state until the next evaluation.
        /// </summary>
        internal static void CleanState()
        {
            Initialized = false;
            Mode = LicenseMode.Provisional;
            DaysLeft = 0;
            BusinessName = "";
            Edition = "";
            TrialId = null;
            ExpiresUtc = null;
            TrialClockWarning = false;
            BindIssue = "";
            BindIssueFatal = false;
            Reach = ServerReach.Normal;
        }

        /// <summary>
        /// Sets the mode directly and clears the bind issue and reach. It always raises
        /// OnStateChanged, even if nothing changed. Edition, TrialId and ExpiresUtc keep their
        /// previous values.
        /// </summary>
        internal static void SetMode(LicenseMode mode, int daysLeft, bool trialClockWarning = false, string businessName = "")
        {
            Mode = mode;
            DaysLeft = daysLeft;
            TrialClockWarning = trialClockWarning;
            BusinessName = businessName;
            BindIssue = "";
            BindIssueFatal = false;
            Reach = ServerReach.Normal;
            Initialized = true;
            try { OnStateChanged?.Invoke(); } catch { }
        }

        /// <summary>حالة الوصول إلى الخادم — لا الترخيص.</summary>
        internal static void SetReach(ServerReach reach)
        {
            // Returning early on an unchanged value stops repeated reach reports from raising the
            // event each time.
            if (reach == Reach) return;
            Reach = reach;
            try { OnStateChanged?.Invoke(); } catch { }
        }

        #endregion

        /// <summary>
        /// يحسب الحالة مرّةً واحدة، ويعرضها كلُّ نافذة كما هي.
        /// </summary>
        public static void Reevaluate()
            => Reevaluate(null);

        /// <summary>
        /// A non-null result replaces a fresh validation. It also bypasses the activated guard
        /// below, so a result passed in by a caller can move the device out of Activated.
        /// </summary>
        public static void Reevaluate(LicenseValidationResult result)
        {
            LicenseMode mode;
            int days;
            string bizName = "";
            string edition = "";
            string trialId = null;
            DateTime? expires = null;
            bool clockAhead = false;
            string error = "";
            bool bindFatal;

            try
            {
                Compute(result, out mode, out days, out bizName, out edition, out trialId,
                        out expires, out error, out clockAhead);
            }
            catch (Exception ex)
            {
                // Any exception from Compute falls back to Provisional with the full
                // TrialDaysDefault days, so a failing validator or marker store never locks the
                // program.
                mode = LicenseMode.Provisional;
                days = TrialDaysDefault;
                error = "خطأ: " + ex.Message;
            }

            // مفعّلٌ وملفّ الترخيص موجود: فشلُ تحقّقٍ لاحق لا ينقض التفعيل.
            if (Initialized && Mode == LicenseMode.Activated && mode != LicenseMode.Activated
                && result == null && HasLicenseFile())
            {
                // An activated device stays activated when a parameterless re-check fails while
                // license.lic still exists. Only BindIssue records the error, and no event is
                // raised.
                BindIssue = error;
                return;
            }

            // ملفّ ترخيص موجود لكنّه لم يُعتمد.
            bindFatal = mode != LicenseMode.Activated && HasLicenseFile();

            // Edition, ExpiresUtc and BindIssue are not compared here, so a change in only those
            // fields updates the properties without raising OnStateChanged.
            bool changed = !Initialized
                        || mode != Mode
                        || days != DaysLeft
                        || bizName != BusinessName
                        || trialId != TrialId
                        || clockAhead != TrialClockWarning
                        || bindFatal != BindIssueFatal;

            Mode = mode;
            DaysLeft = days;
            BusinessName = bizName;
            Edition = edition;
            TrialId = trialId;
            ExpiresUtc = expires;
            TrialClockWarning = clockAhead;
            BindIssue = error;
            BindIssueFatal = bindFatal;
            Initialized = true;

            if (changed)
                try { OnStateChanged?.Invoke(); } catch { }
        }

        /// <summary>
        /// Every out value gets a default first, so each early return below leaves all of them
        /// defined. The checks run in a fixed order: valid licence, a forward clock over the limit,
        /// a clock set back, signed trial, denial, server-reported expiry, then the grace period.
        /// </summary>
        private static void Compute(LicenseValidationResult result, out LicenseMode mode, out int days,
                                    out string businessName, out string edition, out string trialId,
                                    out DateTime? expires, out string error, out bool clockAhead)
        {
            businessName = "";
            edition = "";
            trialId = null;
            expires = null;
            error = "";
            clockAhead = false;

            DateTime now = NowUtc;
            LicenseValidationResult validation = result ?? LicenseValidator.ValidateLicense();

            if (validation.IsValid)
            {
                // The business name comes from the signed payload, which may be missing; it then
                // falls back to empty.
                SignedLicensePayload payload = LicenseValidator.LoadSignedPayload();
                businessName = payload?.BusinessName ?? "";
                edition = validation.LicenseData?.LicenseType ?? "";
                mode = LicenseMode.Activated;
                days = 0;
                return;
            }

            error = validation.ErrorMessage;
            TrialMarker marker = TrialClockStoreService.Load();
            // This is how far the device clock ran ahead of the server at the last contact. It is
            // already zero when within the one-day tolerance.
            TimeSpan skew = ClockSkew(marker);

            // Example: a skew of 61 days exceeds the 60-day limit, so the device is locked as
            // ClockTampered before any trial is read.
            if (skew > DetectedForwardClockLimit)
            {
                mode = LicenseMode.ClockTampered;
                days = 0;
                error = $"ساعة الجهاز متقدّمة {skew.TotalDays:0} يوماً";
                return;
            }

            // الساعة أقدم من أبعد وقتٍ رآه البرنامج.
            if (marker.MaxSeenUtc.HasValue && now < marker.MaxSeenUtc.Value - ClockSkewTolerance)
            {
                // كانت الساعة متقدّمة ثم صُحّحت: يُعاد الأساس إلى الوقت الحالي.
                if (skew > TimeSpan.Zero && marker.MaxSeenUtc.Value - now <= skew + ClockSkewTolerance)
                {
                    // Reached when the clock is more than a day behind the furthest time seen, but
                    // the gap fits within the recorded skew plus one day. That is read as an
                    // earlier forward clock having been corrected. Example: skew 10 days and
                    // MaxSeenUtc 10 days ahead of now gives a gap of 10, which is at most 11, so
                    // the baseline moves to now instead of locking.
                    marker.MaxSeenUtc = now;
                    marker.ClockSkewSec = 0d;
                    marker.LastRefreshUtc = null;
                    // A failed save is ignored. The reset still applies to this evaluation because
                    // the local skew is set to zero.
                    try { TrialClockStoreService.Save(marker); } catch { }
                    DeviceAnchorService.SetMaxSeen(now);
                    skew = TimeSpan.Zero;
                }
                else
                {
                    // A gap larger than the recorded skew can explain means the clock was set
                    // back. Example: skew 0 and now three days before MaxSeenUtc gives
                    // ClockTampered.
                    mode = LicenseMode.ClockTampered;
                    days = 0;
                    error = $"الساعة {now:u} وأبعد وقتٍ مرئي {marker.MaxSeenUtc:u}";
                    return;
                }
            }

            // The furthest seen time is written only when none is stored or when now is more than
            // an hour past it. This limits marker writes to about one per hour.
            if (!marker.MaxSeenUtc.HasValue || now - marker.MaxSeenUtc.Value > TimeSpan.FromHours(1))
            {
                try
                {
                    marker.MaxSeenUtc = now;
                    TrialClockStoreService.Save(marker);
                }
                catch { }
                DeviceAnchorService.SetMaxSeen(now);
            }

            // Only a trial whose signature verifies counts here. Otherwise the marker flags and
            // the grace period decide the mode.
            TrialVerifyResult trial = TrialLicenseFileService.Verify(TrialClockStoreService.Read());
            if (trial.IsValid && trial.Payload != null)
            {
                trialId = trial.Payload.TrialId;
                edition = trial.Payload.Edition;
                // The expiry used is what TrialClock.EffectiveExpiry returns for this trial id and
                // signed end, not the signed end itself.
                expires = DeviceAnchorService.GetEarliestTrialExpiry(trialId, trial.Payload.ExpiresUtc.Value);

                // A server-reported expiry overrides any days still left by the local clock.
                if (marker.ServerExpired)
                {
                    mode = LicenseMode.TrialExpired;
                    days = 0;
                    error = "الخادم: انتهت";
                    return;
                }

                clockAhead = skew > TimeSpan.Zero;
                // Time left is measured against now minus the skew, so it follows the server's
                // time. Example: expiry 5 days after server time, with the device 3 days ahead,
                // gives expires − (now − 3 days) = 5 days.
                TimeSpan left = expires.Value - (now - skew);
                if (left > TimeSpan.Zero)
                {
                    mode = LicenseMode.Trial;
                    // Partial days round up, so 2.1 days left shows as 3, and the count reaches
                    // zero only when no time is left.
                    days = (int)Math.Ceiling(left.TotalDays);
                    return;
                }

                mode = LicenseMode.TrialExpired;
                days = 0;
                return;
            }

            error = trial.ErrorMessage;

            // Reached only without a valid trial. A denial is checked before server expiry and
            // marks the device as licensed elsewhere.
            if (marker.Denied)
            {
                mode = LicenseMode.LicensedElsewhere;
                days = 0;
                return;
            }

            if (marker.ServerExpired)
            {
                mode = LicenseMode.TrialExpired;
                days = 0;
                error = "الخادم: انتهت";
                return;
            }

            // With no first-run time recorded, counting starts now, which gives the full
            // TrialDaysDefault.
            DateTime firstRun = marker.FirstRunUtc.GetValueOrDefault(now);
            // Busy days, capped at BusyDaysMax, are taken off the elapsed time, and the result
            // never drops below zero. Example: 9.5 days since first run with 4 busy days gives 5.5
            // used, floored to 5, so 7 − 5 = 2 days remain.
            double usedDays = Math.Max(0d, (now - firstRun).TotalDays - Math.Min(marker.BusyDays, BusyDaysMax));
            int remaining = TrialDaysDefault - (int)Math.Floor(usedDays);
            if (remaining > 0)
            {
                mode = LicenseMode.Provisional;
                days = remaining;
                return;
            }

            // Reached when remaining is zero or less, that is, after seven or more full used days
            // with the default length.
            mode = LicenseMode.ProvisionalExpired;
            days = 0;
        }

        /// <summary>مقدار تقدّم ساعة الجهاز عن ساعة الخادم، وصفرٌ إن كان ضمن المسموح.</summary>
        internal static TimeSpan ClockSkew(TrialMarker marker)
        {
            // A stored ClockSkewSec takes priority. Otherwise the gap between the last refresh and
            // the server time reported with it is used, or zero if either time is missing.
            double seconds = marker.ClockSkewSec
                ?? (marker.LastServerUtc.HasValue && marker.LastRefreshUtc.HasValue
                    ? (marker.LastRefreshUtc.Value - marker.LastServerUtc.Value).TotalSeconds
                    : 0d);

            // NaN, infinities, negative values and anything up to one day all count as no skew.
            if (!double.IsFinite(seconds) || seconds <= ClockSkewTolerance.TotalSeconds)
                return TimeSpan.Zero;

            // Capped at 36500 days, so TimeSpan.FromSeconds cannot overflow on a very large stored
            // value.
            return TimeSpan.FromSeconds(Math.Min(seconds, TimeSpan.FromDays(36500).TotalSeconds));
        }

        /// <summary>عدد الأيام بصيغته العربيّة: «يوم واحد» و«يومان» و«3 أيام» و«11 يوماً».</summary>
        public static string DayWord(int n)
            => n switch { 1 => "يوم واحد", 2 => "يومان", >= 3 and <= 10 => n + " أيام", _ => n + " يوماً" };

        #region واجهة العرض

        public static string ModeBadge
        {
            get
            {
                // Empty before the first evaluation, so screens show no badge until the state is
                // known.
                if (!Initialized) return "";
                if (Mode == LicenseMode.Activated) return "مفعّل";
                // For a trial, either clock warning replaces the ending-soon text. Without a
                // warning, five days or fewer switches to the ending-soon wording.
                if (Mode == LicenseMode.Trial)
                    return (TrialClockWarning || ClockForwardWarning)
                        ? "تاريخ الجهاز غير صحيح · باقٍ " + DayWord(DaysLeft)
                        : DaysLeft <= 5
                            ? "تنتهي التجربة بعد " + DayWord(DaysLeft)
                            : "تجريبي · باقٍ " + DayWord(DaysLeft);
                // Checked after the trial case, so for every other mode the server's wrong-date
                // report replaces the mode text.
                if (ClockForwardWarning) return "ساعة الجهاز غير صحيحة — صحّحها";

                // Provisional wording depends on reach. While the server is busy, the grace-day
                // count is not shown.
                return Mode switch
                {
                    LicenseMode.TrialExpired => "انتهت التجربة — أدخل كود التفعيل",
                    LicenseMode.Provisional
                        => Reach == ServerReach.Busy ? "تجريبي · خادمنا مشغول — نعيد المحاولة"
                                                     : "تجريبي · اتصل بالإنترنت خلال " + DayWord(DaysLeft),
                    LicenseMode.ProvisionalExpired => "اتصل بالإنترنت لتشغيل الشهر المجاني",
                    LicenseMode.ClockTampered => "ساعة الجهاز غير صحيحة — صحّحها",
                    LicenseMode.LicensedElsewhere => "الجهاز مفعّل سابقاً — أدخل كود البطاقة",
                    _ => "",
                };
            }
        }

        /// <summary>فئة اللون التي يطلبها هذا الوصف، ليلوّنه كلُّ من يعرضه.</summary>
        public static string ModeTier
        {
            get
            {
                // Unlike ModeBadge, this ignores Initialized, so before the first evaluation the
                // default Provisional gives warn.
                if (Mode == LicenseMode.Activated) return "ok";
                if (Mode == LicenseMode.Trial)
                    return (TrialClockWarning || ClockForwardWarning || DaysLeft <= 5) ? "warn" : "trial";
                if (Mode == LicenseMode.Provisional) return "warn";
                // Every remaining mode, including all four locked ones, maps to locked.
                return "locked";
            }
        }

        /// <summary>الشرح الذي يرافق الوصف.</summary>
        public static string ModeHint
        {
            get
            {
                // Activated comes first, so the wrong-date message never reaches an activated
                // device.
                if (Mode == LicenseMode.Activated)
                    return string.IsNullOrWhiteSpace(BusinessName)
                           ? "النظام مفعّل على هذا الجهاز."
                           : "النظام مفعّل — " + BusinessName;
                // For every mode other than Activated, the server's wrong-date report takes
                // priority over the mode text.
                if (ClockForwardWarning) return DateErrorMsg;

                return Mode switch
                {
                    LicenseMode.Trial
                        => TrialClockWarning
                           ? "تاريخ الكمبيوتر متقدّمٌ عن التاريخ الصحيح، فصحّحه من إعدادات الكمبيوتر. شهرك المجاني محسوبٌ بساعة خادمنا ولن ينقص، باقٍ " + DayWord(DaysLeft) + "."
                           : "أنت في الشهر المجاني، باقٍ " + DayWord(DaysLeft) + ". أدخل كود البطاقة متى اشتريتها.",
                    LicenseMode.TrialExpired => "انتهت الفترة التجريبية. أدخل كود بطاقة النسخة الأصلية لتفعيلها.",
                    LicenseMode.Provisional =>
                        Reach == ServerReach.Busy
                            ? "يعمل النظام مؤقّتاً. خادمنا مشغول الآن والبرنامج يعيد المحاولة وحده، وهذه الأيام لا تُحسب من مهلتك. ويمكنك إدخال كود البطاقة."
                            : "يعمل النظام مؤقّتاً. اتصل بالإنترنت خلال " + DayWord(DaysLeft) + " ليبدأ شهرك المجاني، أو أدخل كود البطاقة.",
                    LicenseMode.ProvisionalExpired => "اتصل بالإنترنت مرّةً واحدة ليبدأ الشهر المجاني، أو أدخل كود البطاقة.",
                    LicenseMode.ClockTampered => "ساعة الجهاز أُرجعت للخلف. صحّح التاريخ والوقت من إعدادات الكمبيوتر، وأبقِ الإنترنت متّصلاً دقيقةً ليؤكّدها خادمنا.",
                    LicenseMode.LicensedElsewhere => "هذا الجهاز مفعّل من قبل. أدخل كود بطاقتك لاستعادة التفعيل.",
                    _ => "",
                };
            }
        }

        /// <summary>عنوان شاشة القفل.</summary>
        public static string StateClockTitle
        {
            get
            {
                // The wrong-date report comes first, then a licence file that is present but not
                // accepted, and only then the mode.
                if (ClockForwardWarning) return DateErrorTitle;
                if (BindIssueFatal) return "تعذّر التحقّق من ترخيص هذا الجهاز";

                // Any mode not listed, including TrialExpired, falls back to the expired-trial
                // title.
                return Mode switch
                {
                    LicenseMode.ProvisionalExpired => "اتصل بالإنترنت مرّةً واحدة",
                    LicenseMode.ClockTampered => DateErrorTitle,
                    LicenseMode.LicensedElsewhere => "هذا الجهاز مفعّل من قبل",
                    _ => "انتهت الفترة التجريبية",
                };
            }
        }

        /// <summary>ما يفعله المستخدم على شاشة القفل.</summary>
        public static string StateClockMessage
        {
            get
            {
                if (ClockForwardWarning) return DateErrorAction;
                if (BindIssueFatal) return "أعد تشغيل الجهاز. إن بقيت هذه الرسالة فأدخل كود بطاقتك أو تواصل مع الدعم.";

                // Mirrors StateClockTitle case by case, so the title and message on the lock
                // screen always match.
                return Mode switch
                {
                    LicenseMode.ProvisionalExpired => "يبدأ الشهر المجاني باتصالٍ واحد بالإنترنت، أو فعّل نسختك الأصلية.",
                    LicenseMode.ClockTampered => DateErrorAction,
                    LicenseMode.LicensedElsewhere => "أدخل كود بطاقتك لاستعادة التفعيل.",
                    _ => "نرجو شراء النسخة الأصلية لمواصلة العمل.",
                };
            }
        }

        #endregion

        /// <summary>The stored licence's type ("CLIENT", …); empty without a licence that verifies.</summary>
        internal static string GetLicenseType() => GetStoredLicenseState().LicenseData?.LicenseType ?? "";

        /// <summary>The stored licence file checked as at start.</summary>
        internal static LicenseValidationResult GetStoredLicenseState() => LicenseValidator.ValidateLicense();

        /// <summary>The server database hash the stored licence is bound to; null without one.</summary>
        internal static string GetStoredServerHash() => GetStoredLicenseState().LicenseData?.ServerDatabaseHash;

        /// <summary>
        /// Any exception from the file check counts as no file, so it triggers neither the
        /// activated guard nor bindFatal.
        /// </summary>
        private static bool HasLicenseFile()
        {
            try
            {
                return File.Exists(LicenseStateStore.ClientLicensePath);
            }
            catch
            {
                return false;
            }
        }

        #region صيغٌ موحّدة للجمل التي لا تختلف باختلاف الحالة

        internal const string DateErrorMsg =
            "لا يمكن الاتصال بخادمنا لأن تاريخ الكمبيوتر غير صحيح. صحّح التاريخ والوقت من إعدادات الكمبيوتر ثم أعد المحاولة.";

        /// <summary>
        /// Used by StateClockTitle for both the wrong-date report and ClockTampered, so both cases
        /// show the same title.
        /// </summary>
        private const string DateErrorTitle = "تاريخ الجهاز غير صحيح";
        private const string DateErrorAction = "صحّح التاريخ والوقت من إعدادات الكمبيوتر وأبقِ الإنترنت متّصلاً، ويعود النظام وحده.";

        #endregion
    }
}
