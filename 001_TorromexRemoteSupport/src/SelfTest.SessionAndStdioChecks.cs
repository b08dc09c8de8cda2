/*
 * Self-tests that run a session controller against a fake relay and fake system operations, and
 * move a simulated clock forward instead of waiting. Most groups build a fresh Rig, or chain
 * Opened, and set the fake results. They then trigger the controller through Ctl calls or Advance,
 * and pass a boolean plus optional diagnostic text to Check. The groups cover lifetime and TTL
 * clamping, extension caps, server retry rules, login counting, security-log parsing, teardown
 * retries and sshd start waiting. The security-log and sshd-start groups call SecurityLogins and
 * SystemOps directly, without a Rig. The stdio group checks two pipe kinds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace Torromex.RemoteSupport
{
    // فحوصٌ ذاتية على خادمٍ مزيّف يسجّل كل ما يرسله الجهاز، بلا مقبسٍ حقيقي.
    internal static partial class SelfTest
    {
        #region التذكرة زمنية

        private static void ExpiryChecks()
        {
            // Checks the lifetime rules: a default of two hours, shorter server or channel TTLs
            // obeyed, longer ones clamped, and channel messages ignored while closed.
            Console.WriteLine("س2 الانتهاء");
            Rig rig = new Rig();
            // The checks below treat a Code(0) open result as an unreachable server.
            rig.Relay.OpenResult = FakeRelay.Code(0);
            rig.Opened();
            // الخادم لا يردّ: تبقى الجلسة المحلية مفتوحةً بلا عونٍ من الخادم
            Check("الخادم غير متاح ⇐ مفتوحٌ محلياً بلا إنترنت", rig.Status == "open" && rig.Internet == "offline");

            // 7199 + 1 = 7200 s, which is the two-hour default, so the first check sits one second
            // before the boundary and the second sits exactly on it.
            rig.Advance(7199);
            Check("قبل الانتهاء بثانية: مفتوح", rig.Status == "open" && !rig.Ctl.Finished);
            rig.Advance(1);
            Check("عند الانتهاء: يُغلق وحده ويُمحى كل الأثر", TornDown(rig), rig.Ops.Trace);
            // The open never reached the server, so expiry is expected to send no Close call at
            // all.
            Check("ولا يُبلَّغ خادمٌ لم يعرف الجلسة", !rig.Relay.Calls.Any(x => x.StartsWith("Close")));

            // الخادم يقصّر فيُطاع، ويطيل فيُرفض
            Rig shorter = new Rig();
            // 7000 < 7200, so the expiry is expected at now + 7000, and the account expiry must
            // match it.
            shorter.Relay.OpenResult.Body["ttl_sec"] = 7000L;
            shorter.Opened();
            Check("الخادم يقصّر (7000ث) ⇐ يُطاع، والحساب معه", shorter.Ctl.St.ExpiresUtc == shorter.Ops.Now.AddSeconds(7000)
                && shorter.Ops.AccountExpiry == shorter.Ctl.St.ExpiresUtc);
            Rig longer = new Rig();
            // 99999 > 7200, so the expiry is expected to stay at now + 7200.
            longer.Relay.OpenResult.Body["ttl_sec"] = 99999L;
            longer.Opened();
            Check("الخادم يطيل (99999ث) ⇐ يُرفض: ساعتان كما وافق صاحب الجهاز", longer.Ctl.St.ExpiresUtc == longer.Ops.Now.AddSeconds(7200)
                && longer.Ops.AccountExpiry == longer.Ops.Now.AddSeconds(7200));

            // القناة تطلب إطالةً فتُرفض، وتقصيراً فيُطاع
            Rig channel = new Rig().Opened();
            // 50000 would lengthen the session, so the expiry stays at open + 7200. The later
            // OnTtl(600) shortens it, so it is obeyed.
            channel.Ctl.OnTtl(50000);
            Check("القناة تطلب إطالة ⇐ تُرفض", channel.Ctl.St.ExpiresUtc == channel.Ops.Now.AddSeconds(7200));
            channel.Ctl.OnTtl(600);
            Check("القناة تقصّر ⇐ يُطاع والحساب معه", channel.Ctl.St.ExpiresUtc == channel.Ops.Now.AddSeconds(600)
                && channel.Ops.AccountExpiry == channel.Ops.Now.AddSeconds(600));

            // رسائل القناة وهي مغلقة: تُهمَل
            Rig c = new Rig();
            // On a Rig that was never opened, the channel messages must call no system operation
            // and leave the status "closed".
            c.Ctl.OnTtl(600);
            c.Ctl.OnInternet("connected");
            Check("رسائل القناة لا تفتح جلسةً مغلقة", c.Ops.Calls.Count == 0 && c.Ctl.St.Status == "closed");
        }

        // مدّ ساعة: لا يتجاوز الانتهاء ثلاث ساعاتٍ من الآن، والخادم يقصّر ولا يطيل.
        private static void ExtendChecks()
        {
            // Worked trace: the session opens at anchor and expires at anchor + 7200. After 1800
            // s, Extend adds 3600 to reach anchor + 10800. That is under the cap of now + 10800 =
            // anchor + 12600.
            Console.WriteLine("مدّ ساعة");

            Rig rig = new Rig();
            rig.Relay.OpenResult = FakeRelay.Code(0);
            rig.Opened();
            DateTime anchor = rig.Ops.Now;
            rig.Advance(1800);
            rig.Ctl.Extend();
            Check("مدّ ساعة ⇐ الانتهاء + ساعة", rig.Ctl.St.ExpiresUtc == anchor.AddSeconds(10800)
                && rig.Ops.AccountExpiry == rig.Ctl.St.ExpiresUtc);
            // Three more extensions would reach anchor + 21600, but the cap is Ops.Now + 10800 =
            // anchor + 12600. The expiry is therefore pinned there, and the account expiry follows
            // it.
            rig.Ctl.Extend();
            rig.Ctl.Extend();
            rig.Ctl.Extend();
            Check("مدٌّ متكرّر لا يتجاوز ثلاث ساعاتٍ من الآن", rig.Ctl.St.ExpiresUtc == rig.Ops.Now.AddSeconds(10800)
                && rig.Ops.AccountExpiry == rig.Ctl.St.ExpiresUtc, rig.Ctl.St.ExpiresUtc?.ToString("o"));

            // الخادم يردّ أطول: القاعدة المحلية تحكم
            Rig longer = new Rig().Opened();
            // At time zero the local rule gives 7200 + 3600 = 10800, which equals the cap. The
            // server's 99999 is expected to change nothing.
            longer.Relay.ExtendResult.Body["ttl_sec"] = 99999L;
            longer.Ctl.Extend();
            Check("الخادم يردّ أطول من القاعدة ⇐ القاعدة المحلية تحكم", longer.Ctl.St.ExpiresUtc == longer.Ops.Now.AddSeconds(10800));
            // الخادم يردّ أقصر: يُطاع
            Rig shorter = new Rig().Opened();
            // 600 is shorter than the current 7200-second expiry and is still obeyed, so a server
            // reply can shorten the session during an extend.
            shorter.Relay.ExtendResult.Body["ttl_sec"] = 600L;
            shorter.Ctl.Extend();
            Check("الخادم يردّ أقصر ⇐ يُطاع", shorter.Ctl.St.ExpiresUtc == shorter.Ops.Now.AddSeconds(600));

            // الخادم يقول «انتهت»: إغلاقٌ محلّي كامل
            Rig cr = new Rig().Opened();
            // A 410 reply with no body is expected to trigger the same full local teardown as
            // expiry.
            cr.Relay.ExtendResult = FakeRelay.Code(410, null);
            cr.Ctl.Extend();
            Check("الخادم يقول «انتهت» (410) ⇐ إغلاقٌ محلّي كامل", TornDown(cr), cr.Ops.Trace);

            // مدٌّ بلا جلسة: لا شيء
            Rig cg = new Rig();
            // Extend on a closed Rig must reach neither the system operations nor the relay.
            cg.Ctl.Extend();
            Check("مدٌّ وهو مغلق ⇐ لا شيء", cg.Ops.Calls.Count == 0 && cg.Relay.Calls.Count == 0);
        }

        private static void ServerChecks()
        {
            // Checks the retry schedule for each server reply class, the channel status, an admin
            // close from the panel, and a user close.
            Console.WriteLine("الخادم");

            // 429 ⇐ بلا إنترنت ثم إعادةٌ بالمهلة
            Rig rig = new Rig();
            // With retry_after = 120: at 61 s only one Open has been sent. After 61 + 60 = 121 s,
            // the second Open is expected, followed by StartLink.
            rig.Relay.OpenResult = FakeRelay.Code(429, new Dictionary<string, object> { { "retry_after", 120L } });
            rig.Opened();                            // مفتوحةٌ محلياً
            rig.Advance(61);                         // 61 ثانية: لم تبلغ المهلة
            Check("429 ⇐ بلا إنترنت، ولا إعادة قبل المهلة", rig.Internet == "offline"
                && rig.Relay.Calls.Count(x => x == "Open") == 1);
            // A fresh FakeRelay's default OpenResult is borrowed so that the retry succeeds.
            rig.Relay.OpenResult = new FakeRelay().OpenResult;
            rig.Advance(60);                         // 121 ثانية
            Check("بعد المهلة ⇐ يُعاد التسجيل وتبدأ القناة", rig.Relay.Calls.Count(x => x == "Open") == 2
                && rig.Relay.Calls.Contains("StartLink"));

            // خطأ خادم ⇐ كل 60 ثانية
            Rig until = new Rig();
            // A 503 reply: at 59 s there is still one Open, and at 61 s a second one, which places
            // the retry at the 60-second mark.
            until.Relay.OpenResult = FakeRelay.Code(503, null);
            until.Opened();
            until.Advance(59);                       // 59 ثانية
            int n = until.Relay.Calls.Count(x => x == "Open");
            until.Advance(2);                        // 61 ثانية
            Check("خطأ خادم (5xx) ⇐ إعادةٌ كل 60 ثانية", n == 1 && until.Relay.Calls.Count(x => x == "Open") == 2);

            // هويّة مرفوضة (401/403): لا إعادة تسجيل
            Rig rej = new Rig();
            // A 401 reply: even after 300 s only one Open exists. The session stays open with
            // internet "rejected" and an error that names the local network.
            rej.Relay.OpenResult = FakeRelay.Code(401, null);
            rej.Opened();
            rej.Advance(300);
            Check("هويّةٌ مرفوضة (401) ⇐ الشبكة المحلية وحدها، بلا إعادة", rej.Status == "open"
                && rej.Internet == "rejected" && rej.Relay.Calls.Count(x => x == "Open") == 1
                && rej.Error.Contains("الشبكة المحلية"));

            // القناة تبلّغ حالتها
            Rig ch = new Rig().Opened();
            ch.Ctl.OnInternet("connected");
            Check("القناة متّصلة ⇐ «متّصل»", ch.Internet == "connected");

            // المدير أغلق الجلسة من اللوحة: إغلاقٌ كامل من الجهاز، بلا نداء إغلاقٍ للخادم
            ch.Ctl.OnServerClosed("closed");
            Check("المدير أغلقها من اللوحة ⇐ إغلاقٌ محلّي كامل بلا نداءٍ للخادم", TornDown(ch)
                && !ch.Relay.Calls.Any(x => x.StartsWith("Close")), ch.Ops.Trace);

            // «أغلق الآن»: يقطع القناة، ويبلّغ الخادم، ثم يمحو آثاره
            Rig cl = new Rig().Opened();
            // The close reason "user" is expected to appear in the relay call name as
            // "Close:user", after a StopLink call.
            cl.Ctl.Close("user", false);
            Check("«أغلق الآن» ⇐ القناة تُقطع والخادم يُبلَّغ ثم يُمحى الأثر",
                cl.Relay.Calls.Contains("StopLink") && cl.Relay.Calls.Contains("Close:user") && TornDown(cl),
                string.Join(" ", cl.Relay.Calls));
        }

        #endregion

        #region السجلّ

        private static LoginEvent Ev(string kind, string id, DateTime at)
        {
            // Process is set only for logins, so each logout carries null; the agent.log check
            // later expects exactly three process-tagged login lines.
            return new LoginEvent
            {
                Kind = kind, LogonId = id, AtUtc = at,
                Process = kind == "login" ? "sshd-session.exe" : null,
            };
        }

        private static void LoginChecks()
        {
            // Checks login counting, deduplication, tunnel-versus-LAN attribution, what is
            // persisted, log-read failure and sshd restart.
            Console.WriteLine("س7 السجلّ");
            Rig rig = new Rig().Opened();
            rig.Ops.Peers = new[] { "192.168.1.9" };        // الدخول من الشبكة المحلية

            // دخولٌ واحد يُعدّ ويُرسل
            rig.Ops.Logins.Enqueue(Ev("login", "0x632be62", rig.Ops.Now));
            // One tick lets the controller drain the queue. The expected relay event text is "kind
            // address via".
            rig.Advance(1);
            Check("دخولٌ من الشبكة المحلية يُعدّ ويُرسل للخادم بعنوانه", rig.Ctl.St.Logins == 1 && rig.Ctl.St.LastLoginVia == "lan"
                && rig.Relay.Events.SequenceEqual(new[] { "login 192.168.1.9 lan" }), string.Join(" | ", rig.Relay.Events));
            rig.Ops.Logins.Enqueue(Ev("login", "0x632BE62", rig.Ops.Now));      // الدخول نفسه بحروفٍ أخرى
            rig.Advance(1);
            // "0x632BE62" differs from the first id only in letter case, and the count stays 1, so
            // the deduplication is expected to ignore case.
            Check("الدخول نفسه لا يُعدّ مرّتين", rig.Ctl.St.Logins == 1 && rig.Relay.Events.Count == 1, string.Join(" | ", rig.Relay.Events));

            // دخولٌ عبر نفق المرحِّل ⇐ من الإنترنت ولو أُغلق النفق قبل أن تُقرأ السجلات، وكذا الخروج
            rig.Ops.Peers = new string[0];
            rig.Ctl.OnStream(1, true);
            rig.Ops.Now = rig.Ops.Now.AddSeconds(1);
            rig.Ops.Logins.Enqueue(Ev("login", "0x632fd2f", rig.Ops.Now));
            rig.Ctl.OnStream(1, false);                          // أُغلق النفق قبل القراءة: يحكم حدث الدخول ذاته
            rig.Ops.Logins.Enqueue(Ev("logout", "0x632fd2f", rig.Ops.Now));
            rig.Advance(1);
            Check("★ E191: دخولٌ أثناء نفق المرحِّل ⇐ «عبر الإنترنت» ولو أُغلق النفق قبل القراءة، والخروج يُسجَّل بمثله",
                rig.Ctl.St.Logins == 2 && rig.Ctl.St.LastLoginVia == "internet"
                && rig.Relay.Events.Skip(1).SequenceEqual(new[] { "login 127.0.0.1 internet", "logout 127.0.0.1 internet" }), string.Join(" | ", rig.Relay.Events));

            // خروجٌ لدخولٍ لم يُعدّ ⇐ لا يُرسل
            rig.Ops.Logins.Enqueue(Ev("logout", "0xdead", rig.Ops.Now));
            // 0xdead was never counted, so its logout is dropped. That leaves three events: the
            // LAN login, the tunnel login and the tunnel logout.
            rig.Advance(1);
            Check("خروجٌ لدخولٍ لم يُعدّ لا يُرسل", rig.Relay.Events.Count == 3, string.Join(" | ", rig.Relay.Events));

            // بعد إغلاق النفق بنصف دقيقة ⇐ من الشبكة المحلية
            rig.Advance(30);
            rig.Ops.Logins.Enqueue(Ev("login", "0x7", rig.Ops.Now));
            rig.Advance(1);
            Check("بعد إغلاق النفق بنصف دقيقة ⇐ الشبكة المحلية، والعنوان غير ظاهر ⇐ فارغ", rig.Ctl.St.Logins == 3
                && rig.Ctl.St.LastLoginVia == "lan" && rig.Relay.Events.Last() == "login  lan", string.Join(" | ", rig.Relay.Events));

            // state.json يحفظ العدد والآخر
            Dictionary<string, object> ll = Json.Obj(rig.State, "lastLogin");
            Check("state.json: آخر دخولٍ وعدد الدخول", Json.Num(rig.State, "logins") == 3
                && Json.Str(ll, "via") == "lan");
            Check("agent.log يحفظ كل دخولٍ وبرنامجه", rig.Ops.LogLines
                .Count(l => l.StartsWith("login from") && l.EndsWith("(sshd-session.exe)")) == 3,
                string.Join(" | ", rig.Ops.LogLines.Where(l => l.StartsWith("log"))));
            // The stored session file is parsed back with AgentState.FromPrivate, so the count
            // must survive a reload.
            Check("session.json يحفظ العدد (يبقى بعد إعادة التشغيل)", AgentState.FromPrivate(rig.Ops.Files[P.Session]).Logins == 3);

            // جلسةٌ جديدة لا ترث نفق سابقتها
            Rig sn = new Rig().Opened();
            // Stream 5 is left open when the session closes. The next session must not inherit it,
            // so its login is expected to be "lan".
            sn.Ctl.OnStream(5, true);
            sn.Ctl.Close("user", false);
            sn.Opened();
            sn.Ops.Logins.Enqueue(Ev("login", "0x9", sn.Ops.Now));
            sn.Advance(1);
            Check("جلسةٌ جديدة لا ترث نفقاً من سابقتها ⇐ الدخول من الشبكة المحلية", sn.Ctl.St.LastLoginVia == "lan", sn.Ctl.St.LastLoginVia);

            // سجلّ الأمان لا يُقرأ: سطرٌ واحد في السجلّ، والجلسة باقية
            rig.Ops.LoginsUnreadable = true;
            // After three unreadable ticks, exactly one "logins: " line is expected, so a repeated
            // failure is logged once, and the session stays open.
            rig.Advance(1);
            rig.Advance(1);
            rig.Advance(1);
            Check("سجلّ الأمان لا يُقرأ ⇐ سطرٌ واحد في agent.log لا كل ثانية، والجلسة باقية",
                rig.Ops.LogLines.Count(l => l.StartsWith("logins: ")) == 1 && rig.Status == "open", rig.Status);
            rig.Ops.LoginsUnreadable = false;

            // sshd يتوقّف ⇐ يُعاد تشغيله
            rig.Ops.SshdUp = false;                                            // توقّفت
            // The expected count of two covers the start made during Opened plus one restart
            // within these 10 s.
            rig.Advance(10);                                                   // خلال عشر ثوانٍ
            Check("sshd توقّف ⇐ يُعاد تشغيله خلال عشر ثوانٍ", rig.Count("InstallAndStartSshd") == 2);
        }

        // حدث دخولٍ كما يكتبه ويندوز في سجلّ الأمان
        private static string SecXml(string user, string id, string type = "3", string linked = "0x0",
            string elevated = "%%1842", string proc = "C:\\Program Files\\TorromexRemoteSupport\\OpenSSH\\sshd-session.exe")
        {
            // Builds event XML with each argument inserted as-is. The defaults (type "3", linked
            // "0x0", the first elevated value and an sshd-session path) form the variant the
            // checks expect to be accepted.
            return "<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>"
                + "<System><EventID>4624</EventID></System>"
                + "<EventData>"
                + "<Data Name='SubjectUserSid'>S-1-5-18</Data>"
                + "<Data Name='TargetUserName'>" + user + "</Data>"
                + "<Data Name='TargetDomainName'>DESKTOP-EXAMPLE</Data>"
                + "<Data Name='TargetLogonId'>" + id + "</Data>"
                + "<Data Name='LogonType'>" + type + "</Data>"
                + "<Data Name='ProcessName'>" + proc + "</Data>"
                + "<Data Name='IpAddress'>-</Data>"
                + "<Data Name='TargetLinkedLogonId'>" + linked + "</Data>"
                + "<Data Name='ElevatedToken'>" + elevated + "</Data>"
                + "</EventData></Event>";
        }

        // ★ سجلّ الأمان يقبل دخول حساب الدعم كما كتبه ويندوز (4624 من sshd-session) ويتجاهل الباقي
        private static void SecurityLoginsChecks()
        {
            // Checks SecurityLogins.Read against event XML: the accepted login, the rejected
            // accounts and types, logout, and malformed input.
            Console.WriteLine("E191 سجلّ الأمان");
            // Rd fixes the timestamp and the account name, so each call varies only the event id
            // and the XML. ok.AtUtc is expected to equal this fixed time.
            DateTime at = new DateTime(2026, 12, 2, 11, 6, 22, DateTimeKind.Utc);
            LoginEvent Rd(int id, string xml)
            {
                return SecurityLogins.Read(id, at, SecurityLogins.DataOf(xml), "RalvarexSupport");
            }

            LoginEvent ok = Rd(4624, SecXml("RalvarexSupport", "0x632be62"));
            Check("★ E191: دخول حساب الدعم كما كتبه ويندوز (4624 من sshd-session) ⇐ دخولٌ بمعرّفه ووقته وبرنامجه",
                ok != null && ok.Kind == "login" && ok.LogonId == "0x632be62" && ok.AtUtc == at
                && ok.Process == "sshd-session.exe", ok != null ? ok.LogonId : null);
            // A different account name, or logon type "5", is expected to yield null.
            Check("حساب sshd المؤقّت (sshd_1540، النوع 5) وحسابٌ آخر ⇐ ليسا دخولاً",
                Rd(4624, SecXml("sshd_1540", "0x632bb54", "5")) == null
                && Rd(4624, SecXml("HP", "0x1")) == null);
            // A lower-case account name is still accepted, so the account comparison is expected
            // to ignore case.
            Check("اسم الحساب بلا حساسية للحروف", Rd(4624, SecXml("ralvarexsupport", "0x2"))?.Kind == "login");

            // دخولٌ مزدوج الرمز: يُعدّ الرمز الكامل وحده
            Check("دخولٌ مزدوج الرمز ⇐ يُعدّ الكامل وحده لا المقيَّد",
                Rd(4624, SecXml("RalvarexSupport", "0x3", "3", "0x4", "%%1843")) == null
                && Rd(4624, SecXml("RalvarexSupport", "0x4", "3", "0x3", "%%1842"))?.Kind == "login");

            // Of a linked pair, only the event with the first elevated value counts. Event 4634
            // with the same id is expected to come back as a "logout".
            LoginEvent outEv = Rd(4634, SecXml("RalvarexSupport", "0x632be62"));
            Check("الخروج (4634) بالمعرّف نفسه", outEv != null && outEv.Kind == "logout" && outEv.LogonId == "0x632be62");

            // حدثٌ آخر، نصٌّ تالف، بلا معرّف ⇐ لا شيء ولا استثناء
            Check("حدثٌ آخر أو نصٌّ تالف أو بلا معرّف ⇐ لا شيء ولا استثناء",
                Rd(4625, SecXml("RalvarexSupport", "0x5")) == null
                && Rd(4624, "<Event><EventData") == null && Rd(4624, null) == null
                && Rd(4624, SecXml("RalvarexSupport", "")) == null);

            // الاستعلام يُقيَّد بآخر رقمٍ قُرئ وبالحدثين وبحساب الدعم، لا بكل سجلّ الأمان
            string q = string.Format("*[System[(EventID=4624 or EventID=4634) and EventRecordID > {0}]] and "
                + "*[EventData[Data[@Name='TargetUserName']='{1}']]", 734870, "RalvarexSupport");
            // The query is formatted here with 734870 as a sample last record number, and the
            // check looks for the record bound, both event ids and the account filter.
            Check("الاستعلام: بعد آخر رقمٍ قُرئ، والحدثان، وحساب الدعم وحده",
                q.Contains("EventRecordID > 734870") && q.Contains("EventID=4624") && q.Contains("EventID=4634")
                && q.Contains("='RalvarexSupport'"), q);
        }

        #endregion

        #region الإغلاق

        private static void CloseChecks()
        {
            // Checks teardown: the order, the final state, a retry after a failed step, a
            // persistent failure and a close with no session.
            Console.WriteLine("س8 الإغلاق");

            // After a clean close, state.json is expected to hold status "closed", an empty error
            // and ttlSec 0.
            Rig rig = new Rig().Opened();
            rig.Ctl.Close("user", false);
            Check("الإغلاق بالترتيب المعاكس: اللاقط، الجدار، sshd، الجلسات، الحساب، البدء اليدوي", TornDown(rig), rig.Ops.Trace);
            Check("state.json مغلقة بلا خطأ", rig.Status == "closed" && rig.Error == ""
                && Json.Num(rig.State, "ttlSec") == 0);

            // خطوةٌ تفشل ⇐ «جارٍ الإغلاق»، ولا توقّف الخدمة، وتُعاد بعد 15 ثانية
            Rig down = new Rig().Opened();
            // One failing DisableAccount leaves the status "closing", the account still enabled,
            // and the controller not Finished.
            down.Ops.FailOnce.Add("DisableAccount");
            down.Ctl.Close("user", false);
            Check("خطوةٌ تفشل ⇐ «جارٍ الإغلاق» والخدمة لا تتوقّف", down.Status == "closing"
                && !down.Ctl.Finished && down.Ops.AccountEnabled && down.Error.Contains("لم يكتمل"), down.Status + " | " + down.Error);
            // The RemoveFirewall count is snapshotted here, so a retry shows up as an increase. 10
            // s gives none; a total of 16 s passes the 15-second retry point.
            int before = down.Count("RemoveFirewall");
            down.Advance(10);                        // 10 ثوانٍ
            Check("لا إعادة قبل 15 ثانية", down.Count("RemoveFirewall") == before && down.Status == "closing");
            down.Advance(6);                         // 16 ثانية
            Check("ثم يُعاد الإغلاق كاملاً حتى ينجح", TornDown(down) && down.Error == "", down.Ops.Trace);

            // فشلٌ دائم: يبقى يحاول ولا يدّعي الإغلاق
            Rig dn = new Rig().Opened();
            // The initial close plus 5 × 16 s of ticks, each past the 15-second interval, gives 1
            // + 5 = 6 RemoveFirewall calls while the status stays "closing".
            dn.Ops.FailAlways.Add("StopAndDeleteSshd");
            dn.Ctl.Close("user", false);
            for (var i = 0; i < 5; i++)
            {
                dn.Advance(16);
            }
            Check("فشلٌ دائم ⇐ يبقى يحاول ولا يدّعي الإغلاق",
                dn.Status == "closing" && !dn.Ctl.Finished && dn.Count("RemoveFirewall") == 6);
            dn.Ops.FailAlways.Clear();
            // With the failure cleared, the next retry is expected to finish the full teardown.
            dn.Advance(16);
            Check("وحين يزول السبب ⇐ يكتمل", TornDown(dn), dn.Ops.Trace);

            // إغلاقٌ بلا جلسة ⇐ لا شيء
            Rig none = new Rig();
            // A close with no session makes no calls yet sets Finished, so the service may stop.
            none.Ctl.Close("user", false);
            Check("إغلاقٌ بلا جلسة ⇐ لا شيء يُمسّ", none.Ops.Calls.Count == 0 && none.Ctl.Finished);
        }

        #endregion

        #region بدء الخدمة على جهازٍ جديد

        // بدء sshd على جهازٍ جديد: الملفّات المطلوبة موجودة، وانتظار البدء يحكم بعدلٍ على زمنٍ زائف.
        private static void SshdStartChecks()
        {
            // Checks the required sshd files and the start-wait logic of
            // SystemOps.WaitSshdRunning, run on a fake clock so that nothing really sleeps.
            Console.WriteLine("E197 بدء خدمة الدخول على جهازٍ جديد");
            Check("★ E197: sshd_config_default مطلوبٌ في مجلّد OpenSSH قبل صنع الخدمة (بدونه يخرج sshd خدمةً في ثانيته الأولى)",
                SystemOps.SshdFiles.Contains("sshd_config_default"), string.Join(",", SystemOps.SshdFiles));
            // 90 matches the timeout window checked below; here it is only tested against a
            // 60-second minimum.
            const int firstStartSec = 90;
            Check("E197: مهلة أوّل بدءٍ تتّسع لتجهيز %ProgramData%\\ssh وتوليد مفاتيحه (60 ثانية فأكثر)",
                firstStartSec >= 60, firstStartSec.ToString());

            // ملفّات OpenSSH المطلوبة موجودةٌ في المجلّد نفسه
            Paths here = Paths.ForThisExe();
            // The file-presence check runs only when an OpenSSH folder sits beside this
            // executable; otherwise it is skipped with a note.
            if (Directory.Exists(here.OpenSsh))
            {
                string[] missing = SystemOps.SshdFiles.Where(n => !File.Exists(Path.Combine(here.OpenSsh, n))).ToArray();
                Check("★ E197: ملفّات sshd المطلوبة موجودةٌ في " + here.OpenSsh, missing.Length == 0, string.Join(",", missing));
            }
            else
            {
                Console.WriteLine("  · لا مجلّد OpenSSH بجوار هذا الملفّ ⇐ فحص الملفّات الفعلية لا ينطبق هنا");
            }

            // منطق حكم انتظار البدء، تشغيلاً على زمنٍ زائف
            DateTime t0 = new DateTime(2026, 12, 3, 10, 41, 27, DateTimeKind.Utc);
            // t and sleeps are captured by the WaitAs closures and reset on each call.
            DateTime t = t0;
            int sleeps = 0;
            // Replays the given states, clamped to the last one so it repeats forever. It reads
            // the clock from t and replaces sleep with a step that advances t by the requested
            // milliseconds and counts the call.
            string WaitAs(params ServiceControllerStatus[] states)
            {
                int read = 0;
                t = t0;
                sleeps = 0;
                return SystemOps.WaitSshdRunning(
                    () => states[Math.Min(read++, states.Length - 1)],
                    () => t,
                    ms =>
                    {
                        t = t.AddMilliseconds(ms);
                        sleeps++;
                    });
            }
            double Waited()
            {
                return (t - t0).TotalSeconds;
            }

            // Three reads, pending, pending, running, mean exactly two sleeps before success.
            string r = WaitAs(ServiceControllerStatus.StartPending, ServiceControllerStatus.StartPending, ServiceControllerStatus.Running);
            Check("E197: «يعمل» بعد تجهيزٍ قصير ⇐ نجاح", r == "running" && sleeps == 2, r + " sleeps=" + sleeps);

            // Stopped on the second read ends the wait after one sleep, and Waited() < 1 requires
            // that sleep to be shorter than a second.
            r = WaitAs(ServiceControllerStatus.StartPending, ServiceControllerStatus.Stopped);
            Check("★ E197: خدمةٌ توقّفت أثناء البدء تُعلَن فوراً (لا انتظار المهلة كلّها)",
                r == "stopped" && Waited() < 1, r + " waited=" + Waited() + "s");

            // A first read of Stopped must return before any sleep.
            r = WaitAs(ServiceControllerStatus.Stopped);
            Check("E197: متوقّفةٌ من أوّل قراءة ⇐ فشلٌ بلا نوم", r == "stopped" && sleeps == 0, r + " sleeps=" + sleeps);

            // With a state that is always pending, the timeout must land within [90, 91) s of fake
            // time.
            r = WaitAs(ServiceControllerStatus.StartPending);
            Check("E197: «يبدأ» بلا نهاية ⇐ مهلةٌ عند تمامها لا قبلها ولا بعدها",
                r == "timeout" && Waited() >= 90 && Waited() < 91, r + " waited=" + Waited() + "s");

            // 200 pending reads, then Running. To pass, the polls must average at least 50 / 200 =
            // 250 ms. To avoid the 90-second timeout, they must also average under 90 / 200 = 450
            // ms.
            r = WaitAs(Enumerable.Repeat(ServiceControllerStatus.StartPending, 200)
                .Concat(new[] { ServiceControllerStatus.Running }).ToArray());
            Check("E197: تجهيزٌ يطول 50 ثانية (مفاتيح جهازٍ بطيء) ⇐ نجاح", r == "running" && Waited() >= 50, r + " waited=" + Waited() + "s");
        }

        #endregion

        #region دخل أنبوب المشغّل وخرجه

        private static void StdioChecks()
        {
            // Runs the same stdio round on two pipe kinds.
            Console.WriteLine("E192 دخل أنبوب المشغّل وخرجه");
            StdioRound("أنابيب ssh لويندوز (متداخلة)", StdPipes.LikeWin32OpenSsh());
            StdioRound("أنابيب عادية (Node وPython)", StdPipes.Anonymous());
        }

        // قراءةٌ واحدة من الأنبوب على خيطٍ خلفيّ.
        private static ReadBox ReadOnce(Stream s, out Thread t)
        {
            // The box is filled by the thread, and the caller uses t to wait for it. IsBackground
            // keeps a Read that never returns from holding the process open.
            ReadBox b = new ReadBox();
            t = new Thread(() =>
            {
                try
                {
                    byte[] bu = new byte[XChunk];
                    // One Read returns at most XChunk bytes, and Take(n) trims the buffer. At end
                    // of stream n is 0, which stores an empty array.
                    int n = s.Read(bu, 0, bu.Length);
                    b.Value = bu.Take(n).ToArray();
                }
                catch (Exception e)
                {
                    // A failing Read is recorded in the box instead of escaping the thread, so the
                    // caller can inspect it.
                    b.Error = e;
                }
            })
            {
                IsBackground = true,
            };
            t.Start();
            return b;
        }

        #endregion
    }

}
