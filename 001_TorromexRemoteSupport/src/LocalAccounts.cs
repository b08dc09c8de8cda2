/*
 * Wraps the netapi32 user and local-group calls that create, inspect, reconfigure and remove local
 * Windows accounts on this machine. Each call passes a null server, which targets the local
 * machine, and sends its status code through Check, which throws a Win32Exception on any nonzero
 * result. A few methods first test for the "not found" or "already a member / not a member" codes
 * and treat those as normal outcomes. Create adds the account disabled and sets its full name in a
 * second call. SetEnabled reads the current flags through Get and writes them back changed, and
 * SetAdmin takes the SID that Get returns.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Torromex.RemoteSupport {

    /// <summary>
    /// Local Windows accounts go through NetUserAdd/NetUserSetInfo rather than net.exe
    /// so the password and the generated text never appear in a process command line
    /// (which any Process Explorer can read while the PIN is on screen).
    /// </summary>
    internal static class LocalAccounts {

        /// <summary>
        /// Bit values in the user flags word that the UserInfo structs carry; EnabledFlags and
        /// Info.Disabled combine and test them.
        /// </summary>
        public const int UfScript = 0x0001;
        public const int UfAccountDisable = 0x0002;
        public const int UfPasswdCantChange = 0x0040;
        public const int UfNormalAccount = 0x0200;
        public const int UfDontExpirePasswd = 0x10000;
        /// <summary>New accounts are created disabled.</summary>
        public const int NewAccountFlags = UfScript | UfAccountDisable | UfNormalAccount | UfDontExpirePasswd | UfPasswdCantChange;

        /// <summary>
        /// Privilege level given to NetUserAdd, so a new account starts as an ordinary user;
        /// administrator membership comes only through SetAdmin.
        /// </summary>
        private const int UserPrivUser = 1;
        private const int NerrSuccess = 0;
        /// <summary>
        /// Status codes that some methods treat as outcomes rather than failures: a missing user in
        /// Get and Delete, and a redundant add or remove in SetAdmin.
        /// </summary>
        private const int NerrUserNotFound = 2221;
        private const int ErrMemberNotInAlias = 1377;
        private const int ErrMemberInAlias = 1378;

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserGetInfo(string server, string user, int level, out IntPtr buf);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserAdd(string server, int level, ref UserInfo1 buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserSetInfo(string server, string user, int level, ref UserInfo1003 buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserSetInfo(string server, string user, int level, ref UserInfo1008 buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserSetInfo(string server, string user, int level, ref UserInfo1011 buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserSetInfo(string server, string user, int level, ref UserInfo1017 buf, out int parmErr);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetUserDel(string server, string user);

        /// <summary>
        /// Level 1 layout for NetUserAdd. The field order must match the native structure because
        /// it is marshalled sequentially, with strings passed as Unicode pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfo1 {
            public string Name;
            public string Password;
            public int PasswordAge;
            public int Priv;
            public string HomeDir;
            public string Comment;
            public int Flags;
            public string ScriptPath;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfo1003 { public string Password; }

        /// <summary>
        /// The flags and expiry levels hold no strings, so they need no CharSet.
        /// </summary>
        private struct UserInfo1008 { public int Flags; }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfo1011 { public string FullName; }

        private struct UserInfo1017 { public uint AcctExpires; }

        /// <summary>
        /// Level 23 layout read back by Get. Sid points into the buffer that NetUserGetInfo
        /// allocated, so it must be copied before that buffer is freed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct UserInfo23 {
            public string Name;
            public string FullName;
            public string Comment;
            public int Flags;
            public IntPtr Sid;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupAddMembers(string server, string group, int level, ref LocalGroupMembersInfo0 buf, int count);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int NetLocalGroupDelMembers(string server, string group, int level, ref LocalGroupMembersInfo0 buf, int count);

        [DllImport("netapi32.dll")]
        private static extern int NetApiBufferFree(IntPtr buf);

        [StructLayout(LayoutKind.Sequential)]
        private struct LocalGroupMembersInfo0 { public IntPtr Sid; }

        /// <summary>UserFlags to store when the account should be enabled or disabled.</summary>
        public static int EnabledFlags(int current, bool enabled) {
            // Sets the script, no-expire and can't-change-password bits, clears the disable bit,
            // and sets that bit again only when disabling. Example: current 0x0202 with
            // enabled=true gives (0x0202|0x0001|0x0040|0x10000) & ~0x0002 = 0x10241, and with
            // enabled=false it gives 0x10243.
            int flags = (current | UfScript | UfDontExpirePasswd | UfPasswdCantChange) & ~UfAccountDisable;
            return enabled ? flags : flags | UfAccountDisable;
        }

        /// <summary>Null when the account does not exist.</summary>
        public static Info Get(string user) {
            int rc = NetUserGetInfo(null, user, 23, out var buf);
            if (rc == NerrUserNotFound) return null;
            // Any other nonzero code throws here before the try, so the finally below runs only
            // when a buffer was returned.
            Check(rc, "NetUserGetInfo");
            try {
                // Copies the strings and builds a SecurityIdentifier from the SID pointer while
                // the native buffer is still valid; the buffer is freed afterwards.
                var info = (UserInfo23)Marshal.PtrToStructure(buf, typeof(UserInfo23));
                return new Info {
                    Name = info.Name,
                    FullName = info.FullName,
                    Comment = info.Comment,
                    Flags = info.Flags,
                    Sid = info.Sid == IntPtr.Zero ? null : new SecurityIdentifier(info.Sid),
                };
            } finally {
                // Runs even if marshalling throws, so the netapi32 buffer is always released.
                NetApiBufferFree(buf);
            }
        }

        public static void Create(string user, string password, string fullName, string comment) {
            var info = new UserInfo1 {
                Name = user,
                Password = password,
                Priv = UserPrivUser,
                Comment = comment,
                Flags = NewAccountFlags,
            };
            // NetUserAdd at level 1 has no full-name field, so a second call sets it. If that
            // second call fails, the account already exists and is left in place.
            Check(NetUserAdd(null, 1, ref info, out _), "NetUserAdd");
            var display = new UserInfo1011 { FullName = fullName };
            Check(NetUserSetInfo(null, user, 1011, ref display, out _), "NetUserSetInfo 1011");
        }

        public static void SetPassword(string user, string password) {
            var info = new UserInfo1003 { Password = password };
            Check(NetUserSetInfo(null, user, 1003, ref info, out _), "NetUserSetInfo 1003");
        }

        public static void SetEnabled(string user, bool enabled) {
            // Reads the current flags so that bits EnabledFlags does not touch survive the write.
            // A missing account throws with the same code Get treats as not found.
            var info = Get(user) ?? throw new Win32Exception(NerrUserNotFound, "NetUserGetInfo " + NerrUserNotFound);
            var flags = new UserInfo1008 { Flags = EnabledFlags(info.Flags, enabled) };
            Check(NetUserSetInfo(null, user, 1008, ref flags, out _), "NetUserSetInfo 1008");
        }

        public static void SetExpiry(string user, DateTime utc) {
            // Expiry is written as whole seconds since the Unix epoch, floored and clamped by
            // AccountClock.SamSeconds.
            var info = new UserInfo1017 { AcctExpires = AccountClock.SamSeconds(utc) };
            Check(NetUserSetInfo(null, user, 1017, ref info, out _), "NetUserSetInfo 1017");
        }

        /// <summary>The local administrators group by SID, so the name is right on every locale.</summary>
        public static string AdminsGroup() {
            // Resolves the built-in administrators SID to its localized account name. A value of
            // the form DOMAIN\Name becomes Name, and a name without a backslash is returned whole.
            var nt = new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)).Value;
            int slash = nt.IndexOf('\\');
            return slash < 0 ? nt : nt.Substring(slash + 1);
        }

        public static void SetAdmin(SecurityIdentifier sid, bool member) {
            // The group-member API takes a raw SID pointer, so the SID is serialized to bytes and
            // pinned so the garbage collector cannot move it during the call.
            var raw = new byte[sid.BinaryLength];
            sid.GetBinaryForm(raw, 0);
            var group = AdminsGroup();
            var handle = GCHandle.Alloc(raw, GCHandleType.Pinned);
            try {
                var one = new LocalGroupMembersInfo0 { Sid = handle.AddrOfPinnedObject() };
                var rc = member
                    ? NetLocalGroupAddMembers(null, group, 0, ref one, 1)
                    : NetLocalGroupDelMembers(null, group, 0, ref one, 1);
                // Adding a member who is already in the group, or removing one who is not, returns
                // as success, so repeated calls have no further effect.
                if (rc == (member ? ErrMemberInAlias : ErrMemberNotInAlias)) return;
                Check(rc, member ? "NetLocalGroupAddMembers" : "NetLocalGroupDelMembers");
            } finally {
                // Unpins the array after the native call, however the call ended.
                handle.Free();
            }
        }

        /// <returns>false when it was already gone</returns>
        public static bool Delete(string user) {
            // Returns false instead of throwing when the account is already gone, so cleanup can
            // be run again.
            int rc = NetUserDel(null, user);
            if (rc == NerrUserNotFound) return false;
            Check(rc, "NetUserDel");
            return true;
        }

        private static void Check(int rc, string what) {
            // The message names the API and the numeric code, e.g. "NetUserDel 5".
            if (rc != NerrSuccess) throw new Win32Exception(rc, what + " " + rc);
        }

        /// <summary>
        /// Snapshot of one account as read by Get; Disabled tests the disable bit in Flags.
        /// </summary>
        public sealed class Info {
            public string Name;
            public string FullName;
            public string Comment;
            public int Flags;
            public SecurityIdentifier Sid;
            public bool Disabled { get { return (Flags & UfAccountDisable) != 0; } }
        }
    }
}
