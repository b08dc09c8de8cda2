/*
 * Connects a SessionController to a FakeOps and a FakeRelay, and reads the controller's state back
 * from the JSON text stored in Ops.Files under P.State. A test opens a session, moves fake time
 * with Advance, then checks the status, internet and error fields or counts recorded operation
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Torromex.Screen;

namespace Torromex.RemoteSupport
{
    // Session-controller harness: rig with fake ops/relay and state readers
    internal static partial class SelfTest
    {
        private sealed class Rig
        {
            public readonly FakeOps Ops = new FakeOps();
            public readonly FakeRelay Relay = new FakeRelay();
            public readonly SessionController Ctl;
            public Rig() { Ctl = new SessionController(Ops, Relay, P, null); }
            public Dictionary<string, object> State
            {
                get
                {
                    // Re-reads and parses the stored text on every access, so each property
                    // reflects the latest write. When nothing is stored, null is passed to
                    // Json.Obj.
                    string raw; return Json.Obj(Ops.Files.TryGetValue(P.State, out raw) ? raw : null);
                }
            }
            public string Status { get { return Json.Str(State, "status"); } }
            public string Internet { get { return Json.Str(State, "internet"); } }
            /// <summary>
            /// Returns "" instead of null when the error field is absent.
            /// </summary>
            public string Error { get { return Json.Str(State, "error") ?? ""; } }
            /// <summary>
            /// Moves Ops.Now first and then ticks once, so Advance(30) is one tick 30 seconds
            /// later, not thirty ticks.
            /// </summary>
            public void Advance(int sec) { Ops.Now = Ops.Now.AddSeconds(sec); Ctl.Tick(); }
            /// <summary>
            /// Returns the rig so that construction and opening can be chained. withAuth is passed
            /// through to Payload.
            /// </summary>
            public Rig Opened(bool withAuth = true)
            {
                Ctl.Open(Arg(Payload(withAuth, "محل الاختبار")));
                return this;
            }

            /// <summary>
            /// Counts exact matches among the call names recorded by Ops.
            /// </summary>
            public int Count(string call) { return Ops.Calls.Count(c => c == call); }
        }
    }
}
