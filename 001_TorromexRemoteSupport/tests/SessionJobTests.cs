using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Torromex.RemoteSupport;
using Xunit;

namespace Torromex.RemoteSupport.Tests
{
    /// <summary>The session jobs driven through SessionController on the first commit's FakeOps and FakeRelay.</summary>
    public class SessionJobTests
    {
        static readonly Paths P = Paths.For(@"C:\Program Files\TorromexRemoteSupport");

        static string OpenArg(bool withAuth = true)
        {
            var payload = new Dictionary<string, object>
            {
                ["auth"] = withAuth ? new Dictionary<string, object> { ["license"] = "L-1" } : null,
                ["meta"] = new Dictionary<string, object> { ["shop_name"] = "shop", ["role"] = "single" },
            };
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Write(payload)));
        }

        [Fact]
        public void Open_from_start_parameters_sets_up_account_sshd_firewall_relay_and_state()
        {
            var ops = new FakeOps(); var relay = new FakeRelay();
            var ctl = new SessionController(ops, relay, P, null);
            string b64 = OpenArg();
            ctl.Begin(new[] { "open", b64.Substring(0, 10), b64.Substring(10) });

            Assert.Equal("open", ctl.St.Status);
            Assert.True(ops.AccountEnabled && ops.SshdUp && ops.FirewallOn && ops.OwnAuto);
            Assert.Equal(ops.Now.AddSeconds(7200), ops.AccountExpiry);
            Assert.Equal(new[] { "Open", "StartLink" }, relay.Calls);
            Assert.Equal("shop", relay.LastMeta["shop_name"]);
            var state = Json.Obj(ops.Files[P.State]);
            Assert.Equal("open", Json.Str(state, "status"));
            Assert.Equal(7200L, Json.Num(state, "ttlSec"));
        }
    }
}
