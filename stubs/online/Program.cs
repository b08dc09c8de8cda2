// STAND-IN, not the real servers: one small web app on 127.0.0.1 that plays the online servers the
// POS app (002) talks to, so its clients can run on a machine without them:
//   /dpay/...                      the DPay payment gateway (pay-methods, payment sessions, bearer token)
//   /api/backup/...  /blob/...     the cloud-backup portal and its presigned PUT/GET storage
//   /api/support/...               the support server (ping, diagnostics upload)
//   /updates/...                   the update and mobile-runtime feeds
//   /api/mobile/...                mobile-app pairing (provision, devices, QR)
// Everything is worked out from the requests and kept under the data folder. It cannot sign feeds
// with the maker's key: manifests are signed with a key made at start, which the app refuses.
//   dotnet run --project stubs/online -- [--port N] [--data DIR] [--dpay-token T]... [--shop-token T]...
using System.Net;
using OnlineStandIn;

var app = StandIn.Build(args, out var state);
await app.StartAsync();
Console.WriteLine($"online stand-in listening on {StandIn.Address(app)}  data={state.DataDir}");
Console.WriteLine($"  dpay tokens: {string.Join(", ", state.DPayTokens)}");
Console.WriteLine($"  shop tokens: {string.Join(", ", state.ShopTokens)}");
await app.WaitForShutdownAsync();
