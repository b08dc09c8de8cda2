using System;
using System.IO;
using System.ServiceProcess;

namespace Torromex.RemoteSupport
{
    /// <summary>
    /// "install" and "uninstall", run by the POS setup as an administrator. The service starts on
    /// demand; the signed-in user may start it and send it commands, but not stop, reconfigure or
    /// delete it.
    /// </summary>
    static class Registrar
    {
        public const string ServiceName = "TorromexRemoteSupport";

        /// <summary>SYSTEM and Administrators run it; the interactive user starts it, queries it and sends commands 128-131.</summary>
        public const string ServiceSddl =
            "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCSWRPLOCRRC;;;IU)(A;;CCLCSWLOCRRC;;;SU)";

        const string Description =
            "الواحة — مساعد الدعم عن بعد. لا يعمل إلا حين يفتح صاحب الجهاز جلسة دعم، ويمحو كل أثرها عند إغلاقها.";

        /// <summary>
        /// Everything a session may have left on the machine, screen host first. Each step goes
        /// through step, which decides what a failing step means.
        /// </summary>
        public static void Cleanup(ISystemOps ops, Paths p, Action<string, Action> step)
        {
            step("screen", delegate() { ops.KillScreenHost(p); ops.DeleteFile(p.ScreenReq); });
            step("firewall", ops.RemoveFirewall);
            step("sshd", delegate() { ops.StopAndDeleteSshd(p); });
            step("sessions", delegate() { ops.KillSupportSessions(p); });
            step("account", ops.DeleteAccount);
        }

        public static int Install(TextWriter o)
        {
            Paths p = Paths.ForThisExe();
            try
            {
                new SystemOps(p).PrepareDirs(p);
                Scm.Ensure(ServiceName, "Torromex Remote Support", "\"" + p.AgentExe + "\"", Scm.DemandStart, Description, null);
                Scm.SetDacl(ServiceName, ServiceSddl);
                // A crash mid-session comes back and resumes the saved session.
                Scm.SetRestartOnFailure(ServiceName, 5000, 60000);
                o.WriteLine("installed " + ServiceName);
                return 0;
            }
            catch (Exception e)
            {
                o.WriteLine("install failed: " + e.Message);
                return 1;
            }
        }

        public static int Uninstall(TextWriter o)
        {
            Paths p = Paths.ForThisExe();
            int failed = 0;
            try
            {
                // A running session closes through the service itself first.
                using (var sc = new ServiceController(ServiceName))
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(90));
                    }
            }
            catch (InvalidOperationException) { /* not installed */ }
            catch (System.ServiceProcess.TimeoutException) { o.WriteLine("service did not stop in 90 s"); }
            var ops = new SystemOps(p);
            Cleanup(ops, p, delegate(string name, Action a)
            {
                try { a(); o.WriteLine("  ok " + name); }
                catch (Exception e) { failed++; o.WriteLine("  failed " + name + ": " + e.Message); }
            });
            try { ops.DeleteFile(p.Session); ops.DeleteFile(p.State); }
            catch (Exception e) { failed++; o.WriteLine("  failed files: " + e.Message); }
            try { Scm.Delete(ServiceName); }
            catch (Exception e) { failed++; o.WriteLine("  failed service: " + e.Message); }
            o.WriteLine(failed == 0 ? "uninstalled " + ServiceName : "uninstall incomplete");
            return failed == 0 ? 0 : 1;
        }
    }
}
