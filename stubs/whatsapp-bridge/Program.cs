// STAND-IN for the WhatsApp bridge (the Windows service "Torromex-WhatsApp" that the POS app
// talks to on port 3367). It is NOT WhatsApp: nothing leaves this machine. It listens on
// 127.0.0.1 only, checks the x-api-key header against its own key, and keeps every message it is
// asked to send in <dir>/outbox/ and one JSON line per message in <dir>/sent.jsonl, so a person
// or a test can read what the app sent. "Linking a phone" is simulated: the QR it serves encodes a
// pairing token, and POST /stub/link {"phoneNumber": "..."} (or --linked <phone>) plays the phone
// that scanned it.
//
//   dotnet run --project stubs/whatsapp-bridge -- [--port 3367] [--dir ./bridge-data] [--linked 218910000000]
//
// Files in <dir>: api-key.txt (created on first start; the app on the same machine reads it from
// appDir\whatsapp-service\api-key.txt, so point --dir there), session.json (the linked phone),
// not-on-whatsapp.txt (numbers, one a line, that answer "not on WhatsApp").
using WhatsAppBridgeStub;

int port = 3367;
string dir = Path.Combine(Directory.GetCurrentDirectory(), "bridge-data");
string? linked = null;
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--dir": dir = args[i + 1]; break;
        case "--linked": linked = args[i + 1]; break;
        default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
    }
}

await using var bridge = await Bridge.StartAsync(port, dir, linked);
Console.WriteLine($"WhatsApp bridge stand-in on http://127.0.0.1:{bridge.Port}  dir={bridge.Dir}");
Console.WriteLine($"api key: {bridge.ApiKey}   (Ctrl+C to stop)");
var done = new TaskCompletionSource();
// The web host takes Ctrl+C and SIGTERM itself and stops; this ends the program then.
bridge.Stopping.Register(() => done.TrySetResult());
await done.Task;
return 0;
