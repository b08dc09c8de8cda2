/*
 * Manages a Windows service through the Service Control Manager: it creates or updates the
 * service's configuration, changes its start type, recovery actions and access control, and
 * deletes it. Public methods open the SCM through With, and those that need an existing service
 * then open it through WithService. Both helpers close their handles in finally blocks, so a
 * lambda only ever works on a live handle. Failures go through Err, which reads the thread's last
 * Win32 error, so no other native call may run between a failing call and Err. Ensure and Delete
 * open the service themselves because a missing service is an expected case there.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace Torromex.RemoteSupport {

    /// <summary>Just the Service Control Manager calls installation needs.</summary>
    internal static class Scm {
        /// <summary>
        /// SetLastError keeps each call's error code for Marshal.GetLastWin32Error, which Err and
        /// the explicit checks read.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machine, string db, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scm, string name, uint access);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scm, string name, string display,
            uint access, uint type, uint start, uint error, string binPath, string group,
            IntPtr tag, string deps, string account, string password);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig(IntPtr svc, uint type, uint start,
            uint error, string binPath, string group, IntPtr tag, string deps, string account, string password, string display);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr svc, int level, ref ServiceDescription info);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr svc, int level, ref ServiceFailureActions info);

        /// <summary>
        /// Failure-actions record: a reset period in seconds, an optional reboot message and
        /// command, then a count and a pointer to an array of ScAction entries.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceFailureActions {
            public uint ResetPeriod;
            public string RebootMsg;
            public string Command;
            public uint Count;
            public IntPtr Actions;
        }

        /// <summary>
        /// One recovery step: an action type and the delay in milliseconds before it runs.
        /// </summary>
        private struct ScAction { public int Type; public uint Delay; }

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool ChangeServiceConfig2(IntPtr svc, int level, ref RequiredPrivileges info);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DeleteService(IntPtr svc);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr h);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool SetServiceObjectSecurity(IntPtr svc, uint info, byte[] sd);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct ServiceDescription { public string Text; }

        /// <summary>
        /// Privileges are passed as one string of names, each ending in a null, with an extra null
        /// closing the list; Ensure builds it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct RequiredPrivileges { public string MultiSz; }

        public const uint AutoStart = 0x2;
        public const uint DemandStart = 0x3;

        /// <summary>
        /// Full access rights requested for the manager and for each opened service.
        /// </summary>
        private const uint ScManagerAll = 0xF003F;
        private const uint ServiceAll = 0xF01FF;
        private const uint OwnProcess = 0x10;
        private const uint ErrorNormal = 0x1;
        /// "No change" to the start type in ChangeServiceConfig.
        private const uint NoChange = 0xFFFFFFFF;
        /// <summary>
        /// Info levels that tell ChangeServiceConfig2 which structure it is reading.
        /// </summary>
        private const int CfgDescription = 1;
        private const int CfgFailureActions = 2;
        private const int CfgRequiredPrivileges = 6;
        /// <summary>
        /// Codes treated as normal by Ensure and Delete: the service does not exist, or it is
        /// already marked for deletion.
        /// </summary>
        public const int ErrNotExist = 1060;
        public const int ErrMarkedForDelete = 1072;
        private const uint DaclSecurityInformation = 0x4;

        /// <summary>
        /// The inner exception is built only to get the system message for the code. The returned
        /// exception keeps that code and puts the operation name in front of the message.
        /// </summary>
        private static System.ComponentModel.Win32Exception Err(string what) {
            var code = Marshal.GetLastWin32Error();
            var inner = new System.ComponentModel.Win32Exception(code);
            return new System.ComponentModel.Win32Exception(inner.NativeErrorCode, what + ": " + inner.Message);
        }

        private static T With<T>(Func<IntPtr, T> f) {
            // A null machine and a null database open the local SCM's active database.
            var scm = OpenSCManager(null, null, ScManagerAll);
            if (scm == IntPtr.Zero) throw Err("OpenSCManager");
            try { return f(scm); } finally { CloseServiceHandle(scm); }
        }

        private static T WithService<T>(string name, Func<IntPtr, T> f) {
            return With(scm => {
                // A missing service throws here. Callers that must tolerate absence open the
                // service themselves.
                var svc = OpenService(scm, name, ServiceAll);
                if (svc == IntPtr.Zero) throw Err("OpenService " + name);
                try { return f(svc); } finally { CloseServiceHandle(svc); }
            });
        }

        /// <summary>Replaces the configuration of the named service, creating it when absent.</summary>
        public static void Ensure(string name, string display, string binPath, uint? start,
                                  string description, string[] privileges) {
            With(scm => {
                var svc = OpenService(scm, name, ServiceAll);
                // Only "does not exist" leads to creation. Any other open failure throws with the
                // code read before any further native call.
                if (svc == IntPtr.Zero) {
                    int gone = Marshal.GetLastWin32Error();
                    if (gone != ErrNotExist) throw new System.ComponentModel.Win32Exception(gone, "OpenService " + name);
                    // A new service gets the requested start type, or demand start by default. It
                    // runs in its own process, and the null account makes it run as LocalSystem.
                    svc = CreateService(scm, name, display, ServiceAll, OwnProcess,
                        start ?? DemandStart, ErrorNormal, binPath, null, IntPtr.Zero, null, null, null);
                    if (svc == IntPtr.Zero) throw Err("CreateService " + name);
                } else if (!ChangeServiceConfig(svc, OwnProcess, start ?? NoChange,
                        ErrorNormal, binPath, null, IntPtr.Zero, null, "LocalSystem", null, display)) {
                    // The update path rewrites the type, error control, binary path, display name
                    // and account (LocalSystem), and keeps the start type when start is null. The
                    // error is captured before the handle is closed, so the close cannot overwrite
                    // it.
                    var e = Err("ChangeServiceConfig " + name);
                    CloseServiceHandle(svc);
                    throw e;
                }
                // The description is set on both new and existing services. Privileges are changed
                // only when an array is given.
                try {
                    var desc = new ServiceDescription { Text = description };
                    if (!ChangeServiceConfig2(svc, CfgDescription, ref desc)) throw Err("description");
                    if (privileges != null) {
                        // Example: { "SeA", "SeB" } becomes "SeA\0SeB\0", and marshalling adds the
                        // final terminator, which closes the list with a double null.
                        var p = new RequiredPrivileges { MultiSz = string.Join("\0", privileges) + "\0" };
                        if (!ChangeServiceConfig2(svc, CfgRequiredPrivileges, ref p)) throw Err("privileges");
                    }
                } finally {
                    CloseServiceHandle(svc);
                }
                // Returns a dummy value only because With needs a result type.
                return 0;
            });
        }

        public static void SetStartType(string name, uint start) {
            // Only the start type changes; every other setting is passed as "no change" or null.
            WithService(name, h => ChangeServiceConfig(h, NoChange, start, NoChange, null, null, IntPtr.Zero, null, null, null, null) ? 0 : throw Err("start type"));
        }

        /// <summary>Restarts the service after each of the given delays, then takes no action.</summary>
        public static void SetRestartOnFailure(string name, params uint[] delaysMs) {
            WithService(name, h => {
                // The buffer holds one restart entry per delay plus a final "none" entry, back to
                // back. Example: delays 5000 and 60000 give three entries: restart after 5 s,
                // restart after 60 s, then no action on later failures.
                int size = Marshal.SizeOf(typeof(ScAction));
                IntPtr buf = Marshal.AllocHGlobal(size * (delaysMs.Length + 1));
                try {
                    for (int i = 0; i < delaysMs.Length; i++)
                        Marshal.StructureToPtr(new ScAction { Type = 1 /*restart*/, Delay = delaysMs[i] }, buf + i * size, false);
                    Marshal.StructureToPtr(new ScAction { Type = 0 /*none*/, Delay = 0 }, buf + delaysMs.Length * size, false);
                    // The failure count resets after 86400 seconds, one day, without failures.
                    var fail = new ServiceFailureActions { ResetPeriod = 86400, Count = (uint)(delaysMs.Length + 1), Actions = buf };
                    if (!ChangeServiceConfig2(h, CfgFailureActions, ref fail)) throw Err("failure actions");
                } finally {
                    // The buffer is freed after the call whether or not the call succeeded.
                    Marshal.FreeHGlobal(buf);
                }
                return 0;
            });
        }

        /// <summary>Replaces the service's DACL with the one given in SDDL.</summary>
        public static void SetDacl(string name, string sddl) {
            WithService(name, h => {
                // Invalid SDDL throws here, after the service is already open. Only the DACL part
                // is applied, because only the DACL flag is passed.
                var sd = new RawSecurityDescriptor(sddl);
                var raw = new byte[sd.BinaryLength];
                sd.GetBinaryForm(raw, 0);
                return SetServiceObjectSecurity(h, DaclSecurityInformation, raw) ? 0 : throw Err("service security");
            });
        }

        public static void Delete(string name) {
            With(scm => {
                // A missing service returns without error, and one already marked for deletion
                // counts as done, so Delete can be repeated.
                var svc = OpenService(scm, name, ServiceAll);
                if (svc == IntPtr.Zero) {
                    int code = Marshal.GetLastWin32Error();
                    if (code == ErrNotExist) return 0;
                    throw new System.ComponentModel.Win32Exception(code, "OpenService " + name);
                }
                try {
                    if (!DeleteService(svc)) {
                        int code = Marshal.GetLastWin32Error();
                        if (code != ErrMarkedForDelete)
                            throw new System.ComponentModel.Win32Exception(code, "DeleteService " + name);
                    }
                } finally {
                    CloseServiceHandle(svc);
                }
                return 0;
            });
        }
    }
}
