/*
 * Persists the phone door's small state in phone-stocktake.json under the data directory: the last
 * bound port, the last phone-side and name-proven IPs, and per-audit session keys, supervisor keys
 * and pair codes. The constructor loads the file once. After that, every read and write goes
 * through one lock on the in-memory State, and each change rewrites the whole file. The Peek
 * methods only read. KeyFor, CodeFor and SupervisorKeyFor mint and save on first use, and Rotate
 * replaces all three values of an audit at once.
 */
using System.IO;
using System.Text.Json;

namespace pos_app.Shared.Services.PhoneStocktake;

/// <summary>
/// Small persistent state for the phone door: the port last bound, the last phone-side IP we
/// observed, and one stable session key per audit, so an in-flight scan survives an app restart.
/// Kept in a JSON file beside nothing else.
/// </summary>
public sealed class PhoneStocktakeStore
{
    private readonly string _path;
    private readonly object _lock = new();
    private State _state;

    public PhoneStocktakeStore(string dataDir)
    {
        DataDir = dataDir;
        Directory.CreateDirectory(dataDir);
        _path = Path.Combine(dataDir, "phone-stocktake.json");
        // Loaded once; a missing or unreadable file starts from empty state rather than failing
        // construction.
        _state = Load();
    }

    /// <summary>%LocalAppData%\Torromex\phone-stocktake.</summary>
    public static string DefaultDataDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Torromex", "phone-stocktake");

    public string DataDir { get; }

    public int LastPort
    {
        get { lock (_lock) return _state.Port; }
        // Unlike the two IP setters, this one saves even when the value is unchanged.
        set { lock (_lock) { _state.Port = value; Save(); } }
    }

    public string? LastPhoneSideIp
    {
        get { lock (_lock) return _state.PhoneSideIp; }
        set { lock (_lock) { if (_state.PhoneSideIp == value) return; _state.PhoneSideIp = value; Save(); } }
    }

    /// <summary>The LAN address a name page was proven from. Separate from `PhoneSideIp`, which is a
    /// preference and not proof.</summary>
    public string? NameProvenIp
    {
        get { lock (_lock) return _state.NameProvenIp; }
        set { lock (_lock) { if (_state.NameProvenIp == value) return; _state.NameProvenIp = value; Save(); } }
    }

    public string KeyFor(int auditId)
    {
        lock (_lock)
        {
            // Audit ids are stored as string keys in the JSON dictionaries. A blank stored key is
            // treated as absent and replaced, so the result is never blank.
            if (_state.Keys.TryGetValue(auditId.ToString(), out var existing) && !string.IsNullOrWhiteSpace(existing))
                return existing;
            var key = PhoneStocktakeRules.NewSessionKey();
            _state.Keys[auditId.ToString()] = key;
            Save();
            return key;
        }
    }

    /// <summary>Never mints an audit's first key.</summary>
    public string? PeekKey(int auditId)
    {
        lock (_lock) return _state.Keys.TryGetValue(auditId.ToString(), out var k) ? k : null;
    }

    /// <summary>Called when a new counter session starts: old phones must stop being routable, and a
    /// fresh pair code is minted with the new key.</summary>
    public string Rotate(int auditId)
    {
        lock (_lock)
        {
            // Key, supervisor key and pair code are all replaced under one lock and written in one
            // save, so no reader sees a new key paired with an old code.
            var key = PhoneStocktakeRules.NewSessionKey();
            _state.Keys[auditId.ToString()] = key;
            // The supervisor's own key is born with the session and dies with it — an old session's
            // dashboard link must not survive into a new count, for the same reason its phones must not.
            _state.SupervisorKeys[auditId.ToString()] = PhoneStocktakeRules.NewSessionKey();
            _state.Codes[auditId.ToString()] = PhoneStocktakeRules.NewPairCode();
            Save();
            return key;
        }
    }

    public string CodeFor(int auditId)
    {
        lock (_lock)
        {
            // A stored code that is not four ASCII digits is replaced by a fresh one.
            if (_state.Codes.TryGetValue(auditId.ToString(), out var existing)
                && PhoneStocktakeRules.IsValidPairCode(existing))
                return existing;
            var code = PhoneStocktakeRules.NewPairCode();
            _state.Codes[auditId.ToString()] = code;
            Save();
            return code;
        }
    }

    /// <summary>Only minted codes are answerable: never mints one.</summary>
    public string? PeekCode(int auditId)
    {
        lock (_lock) return _state.Codes.TryGetValue(auditId.ToString(), out var c) ? c : null;
    }

    /// <summary>Every counter session that has ever minted this code — a code is not unique across
    /// sessions. Newest first.</summary>
    public List<int> AuditIdsForCode(string code)
    {
        lock (_lock)
        {
            var ids = new List<int>();
            // Scans every audit's code by exact string match, so the caller must pass an already
            // cleaned code. With codes {3: "0042", 9: "0042", 5: "1111"}, "0042" gives [9, 3].
            // Keys that are not integers are skipped.
            foreach (var (k, v) in _state.Codes)
                if (v == code && int.TryParse(k, out var id))
                    ids.Add(id);
            ids.Sort((a, b) => b.CompareTo(a));
            return ids;
        }
    }

    public string SupervisorKeyFor(int auditId)
    {
        lock (_lock)
        {
            if (_state.SupervisorKeys.TryGetValue(auditId.ToString(), out var existing) && !string.IsNullOrWhiteSpace(existing))
                return existing;
            var key = PhoneStocktakeRules.NewSessionKey();
            _state.SupervisorKeys[auditId.ToString()] = key;
            Save();
            return key;
        }
    }

    public string? PeekSupervisorKey(int auditId)
    {
        lock (_lock) return _state.SupervisorKeys.TryGetValue(auditId.ToString(), out var k) ? k : null;
    }

    /// <summary>Sets a user-chosen code; an invalid one is refused. Returns whether the code is now set.</summary>
    public bool SetCode(int auditId, string? code)
    {
        // Normalized first, so "١٢٣٤" is stored as "1234". Nothing checks whether another audit
        // already holds the same code.
        var clean = PhoneStocktakeRules.CleanPairCode(code);
        if (clean is null)
            return false;
        lock (_lock)
        {
            // Setting the current code again returns true without rewriting the file.
            if (_state.Codes.TryGetValue(auditId.ToString(), out var current) && current == clean)
                return true;
            _state.Codes[auditId.ToString()] = clean;
            Save();
            return true;
        }
    }

    private State Load()
    {
        try
        {
            // Any read or parse error falls through to empty state. Keys and codes are then not
            // recovered and are minted afresh on next use.
            if (File.Exists(_path))
                return JsonSerializer.Deserialize<State>(File.ReadAllText(_path)) ?? new State();
        }
        catch { }
        return new State();
    }

    private void Save()
    {
        try
        {
            // Writes a sibling .tmp file and then moves it over the real one, so the old file is
            // replaced only by fully written text. Failures are swallowed, which leaves memory
            // ahead of disk until a later save succeeds.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(_state, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { }
    }

    /// <summary>
    /// Serialized as-is: property names become the JSON field names, and dictionaries absent from
    /// the file start empty.
    /// </summary>
    private sealed class State
    {
        public int Port { get; set; }
        public string? PhoneSideIp { get; set; }
        public string? NameProvenIp { get; set; }
        public Dictionary<string, string> Keys { get; set; } = new();
        public Dictionary<string, string> SupervisorKeys { get; set; } = new();
        public Dictionary<string, string> Codes { get; set; } = new();
    }
}
