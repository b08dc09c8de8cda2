/*
 * Keeps this device's SQLite encryption key in a lazily filled static cache, taken from db.key (an
 * envelope or a plain-text key) or else from the shop key given by CloudBackupService.
 * PrepareDeviceKey creates a device key, updates the key file or moves the database to a different
 * shop key. EncryptExistingDatabase encrypts a plaintext database, and ApplyKey keys every later
 * connection. Each database rewrite works on a temporary copy, checks the copy's table count and
 * only then swaps it in. A move to the shop key leaves the old key file in db.key.prev, which
 * RekeyOldBackups uses for backup copies and then deletes.
 */
using System.IO;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using pos_app.Configuration;

namespace pos_app.Shared.Services;

/// <summary>
/// مفتاح قاعدة البيانات (SQLCipher) لهذا الجهاز — في <c>db.key</c> بمجلد الترخيص.
/// إن لم يوجد الملف يُؤخَذ مفتاح المحل من النسخ السحابية.
/// </summary>
public static class PosDeviceKey
{
    /// <summary>
    /// Guards filling and clearing of the cache fields; readers test _seeded before taking it.
    /// </summary>
    private static readonly object _sync = new object();

    // كاش في الذاكرة: يُعبَّأ مرَّة واحدة.
    internal static bool _seeded;
    internal static string? _keyHex;
    /// <summary>
    /// Set when EncryptExistingDatabase fails. HasKey is then false and ApplyKey sends no key, so
    /// connections open the still-plaintext file until Reload clears the flag.
    /// </summary>
    internal static bool _migrationFailed;
    /// <summary>
    /// True when db.key holds an envelope that OpenEnvelope could not open. PrepareDeviceKey then
    /// leaves both the file and the database alone.
    /// </summary>
    private static bool _envelopeUnreadable;

    // بديل لوضع التشغيل (للاختبارات).
    internal static Func<string>? DeploymentModeOverride;

    private const string PreviousKeySuffix = ".prev";

    internal static bool EnvelopeUnreadable
    {
        get
        {
            EnsureSeeded();
            return _envelopeUnreadable;
        }
    }

    public static string KeyFilePath =>
        Path.Combine(PosPaths.LicensingDirectory, "db.key");

    /// <summary>هل لهذا الجهاز مفتاح صالح للاستعمال.</summary>
    public static bool HasKey
    {
        get
        {
            EnsureSeeded();
            // A known key does not count after a failed encryption, because the database file is
            // still plaintext.
            return _keyHex != null && !_migrationFailed;
        }
    }

    /// <summary>مفتاح الجهاز، أو <c>null</c> إن لم يوجَد.</summary>
    public static string? KeyHex
    {
        get
        {
            EnsureSeeded();
            return _keyHex;
        }
    }

    private static void EnsureSeeded()
    {
        // Double-checked: the unlocked test skips the lock once the cache is filled, and the test
        // inside the lock stops a waiting thread from reading the files again.
        if (_seeded) return;
        lock (_sync)
        {
            if (_seeded) return;

            // Read errors are swallowed and leave the key unset, so the shop key below is tried
            // next.
            try
            {
                if (File.Exists(KeyFilePath))
                {
                    var raw = File.ReadAllText(KeyFilePath).Trim();
                    // An envelope that cannot be opened leaves _keyHex null and falls through to
                    // the shop key, but _envelopeUnreadable stays true even if a shop key is
                    // found.
                    if (PosKeyFormat.IsEnvelope(raw))
                    {
                        _keyHex = PosKeyFormat.OpenEnvelope(raw);
                        _envelopeUnreadable = _keyHex == null;
                    }
                    else if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // نموذج قديم: المفتاح نصّاً في الملف.
                        _keyHex = raw;
                    }
                }
            }
            catch
            {
            }

            // The shop key is written to db.key only when that file is missing or blank, so an
            // existing file is never overwritten here, even an unreadable envelope. It is stored
            // as plain hex, not as an envelope.
            if (_keyHex == null)
            {
                try
                {
                    var shopKey = CloudBackupService.GetShopKeyHex();
                    if (!string.IsNullOrWhiteSpace(shopKey))
                    {
                        _keyHex = shopKey.Trim();
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(KeyFilePath)!);
                            if (KeyFileMissingOrEmpty())
                                WriteKeyFileAtomic(_keyHex);
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
            }

            // Marked as filled even when no key was found, so the lookup is not repeated until
            // Reload.
            _seeded = true;
        }
    }

    /// <summary>يُفرِّغ الكاش ويعيد قراءة المفتاح.</summary>
    public static void Reload()
    {
        // Clearing the fields and seeding again also drops _migrationFailed, so a failed
        // encryption stops blocking ApplyKey after a reload.
        lock (_sync)
        {
            _seeded = false;
            _keyHex = null;
            _migrationFailed = false;
            _envelopeUnreadable = false;
        }
        EnsureSeeded();
    }

    private static bool KeyFileIsEnvelope()
    {
        try
        {
            // True only when db.key exists and holds an envelope; a read error gives false.
            return File.Exists(KeyFilePath) && PosKeyFormat.IsEnvelope(File.ReadAllText(KeyFilePath).Trim());
        }
        catch
        {
            return false;
        }
    }

    private static SqliteConnection OpenEncrypted(string dbPath, string keyHex)
    {
        var connection = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
        connection.Open();
        Exec(connection, "PRAGMA cipher='sqlcipher'");
        Exec(connection, "PRAGMA legacy=4");
        Exec(connection, "PRAGMA key=\"x'" + keyHex + "'\"");
        return connection;
    }

    private static bool OpensWithKey(string dbPath, string keyHex)
    {
        try
        {
            // A key counts as working only if at least one table is visible; a failing query also
            // gives false.
            return CountTables(dbPath, keyHex) > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            SqliteConnection.ClearAllPools();
        }
    }

    private static bool KeyFileMissingOrEmpty()
    {
        if (!File.Exists(KeyFilePath)) return true;
        return string.IsNullOrWhiteSpace(File.ReadAllText(KeyFilePath));
    }

    // كتابة عبر ملف مؤقت ثم نقله — لا يبقى ملف مفتاح نصف مكتوب.
    private static void WriteKeyFileAtomic(string content)
    {
        // Written without a BOM, so the file holds exactly the given text. Flush(true) asks for
        // the temp file to reach the disk before it is moved over db.key.
        var tempPath = KeyFilePath + ".tmp";
        using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(stream, new UTF8Encoding(false)))
        {
            writer.Write(content);
            writer.Flush();
            stream.Flush(true);
        }
        File.Move(tempPath, KeyFilePath, true);
    }

    /// <summary>يضبط مفتاح SQLCipher على اتصالٍ مفتوح، إن كان للجهاز مفتاح.</summary>
    public static void ApplyKey(DbConnection connection)
    {
        EnsureSeeded();
        // Does nothing without a key or after a failed encryption, so the connection stays usable
        // on a plaintext file.
        if (_keyHex == null || _migrationFailed) return;

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "PRAGMA cipher='sqlcipher'; PRAGMA legacy=4; PRAGMA key=\"x'" + _keyHex + "'\";";
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// A null result, meaning the file could not be read, counts as not plaintext.
    /// </summary>
    public static bool IsPlaintext(string dbPath) =>
        TryIsPlaintext(dbPath).GetValueOrDefault();

    internal static bool? TryIsPlaintext(string dbPath)
    {
        try
        {
            if (!File.Exists(dbPath)) return false;

            using var stream = new FileStream(dbPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            var header = new byte[16];
            var read = stream.Read(header, 0, 16);
            // Compares the start of the file with the standard SQLite header text. A file shorter
            // than that, including an empty one, gives false.
            return Encoding.ASCII.GetString(header, 0, Math.Max(0, read)).StartsWith("SQLite format 3");
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// يشفِّر قاعدة نصّية موجودة بمفتاح الجهاز. عند الفشل تبقى نصّية في هذه الجلسة.
    /// </summary>
    public static bool EncryptExistingDatabase(string dbPath)
    {
        EnsureSeeded();
        // With no key there is nothing to encrypt with. The method returns true because staying
        // plaintext is the expected outcome here, not a failure.
        if (_keyHex == null)
        {
            if (File.Exists(dbPath))
                Log("لا مفتاح محل (db.key/backup.dat) — القاعدة تبقى نصّية. (زبون غير مُفعَّل، أو backup.dat لا يُفكّ على هذا المستخدم.)");
            return true;
        }
        if (!File.Exists(dbPath)) return true;
        // Empty or unreadable files also end here, because IsPlaintext reports them as not
        // plaintext.
        if (!IsPlaintext(dbPath))
        {
            Log("القاعدة مشفّرة أصلاً — لا هجرة.");
            return true;
        }

        Log("بدء تشفير قاعدة نصّية موجودة: " + dbPath);
        var tempPath = dbPath + ".enc.tmp";
        var plainBackup = dbPath + ".plain.bak";
        try
        {
            // Removes leftovers of an interrupted run, so the copy starts without stale journal
            // files.
            foreach (var path in new[] { tempPath, tempPath + "-wal", tempPath + "-shm" })
                TryDelete(path);

            using (var source = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False"))
            {
                source.Open();
                // A TRUNCATE checkpoint moves all committed WAL pages into the main file, so the
                // byte copies below contain every saved row.
                Exec(source, "PRAGMA wal_checkpoint(TRUNCATE)");
            }
            SqliteConnection.ClearAllPools();

            // Makes two copies: .plain.bak as a safety copy, and the temp file that is encrypted
            // in place and later swapped in.
            File.Copy(dbPath, plainBackup, true);
            File.Copy(dbPath, tempPath, true);

            using (var target = new SqliteConnection("Data Source=" + tempPath + ";Pooling=False"))
            {
                target.Open();
                Exec(target, "PRAGMA cipher='sqlcipher'");
                Exec(target, "PRAGMA legacy=4");
                // rekey on a file opened without a key encrypts that file in place with the device
                // key.
                Exec(target, "PRAGMA rekey=\"x'" + _keyHex + "'\"");
            }
            SqliteConnection.ClearAllPools();

            // The check compares table counts. For example, 14 tables in the original and 14
            // visible with the key passes. A count of 0 means the key did not open the copy, and
            // any other difference throws.
            var originalTables = CountTables(dbPath, null);
            var encryptedTables = CountTables(tempPath, _keyHex);
            if (encryptedTables == 0 || encryptedTables != originalTables)
                throw new Exception($"verify mismatch orig={originalTables} enc={encryptedTables}");

            // The original's WAL and shared-memory files belong to the plaintext file, so they are
            // removed before the encrypted file takes its name.
            foreach (var path in new[] { dbPath + "-wal", dbPath + "-shm" })
                TryDelete(path);

            var replacedBackup = dbPath + ".pre-enc.bak";
            TryDelete(replacedBackup);
            // File.Replace moves the original to .pre-enc.bak as it puts the encrypted file in
            // place; that copy is removed because .plain.bak remains.
            File.Replace(tempPath, dbPath, replacedBackup);
            TryDelete(replacedBackup);

            // The plaintext copy is removed only when db.key is an envelope. With a plain-text key
            // file it is kept, and PrepareDeviceKey removes it on a later run once db.key is an
            // envelope or holds the shop key.
            var keyFileSafe = KeyFileIsEnvelope();
            if (keyFileSafe)
                TryDelete(plainBackup);

            Log($"✅ DB encrypted (tables={encryptedTables}). Plaintext safety copy: {(keyFileSafe ? "removed" : plainBackup)}");
            return true;
        }
        catch (Exception ex)
        {
            Log("⚠\uFE0F DB encryption migration FAILED — staying plaintext this session: " + ex.Message);
            TryDelete(tempPath);
            // Makes HasKey false and stops ApplyKey for this session, so connections open the
            // untouched plaintext file.
            _migrationFailed = true;
            return false;
        }
    }

    private static long CountTables(string dbPath, string? keyHex)
    {
        using var connection = new SqliteConnection("Data Source=" + dbPath + ";Pooling=False");
        connection.Open();
        if (keyHex != null)
        {
            Exec(connection, "PRAGMA cipher='sqlcipher'");
            Exec(connection, "PRAGMA legacy=4");
            Exec(connection, "PRAGMA key=\"x'" + keyHex + "'\"");
        }

        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type='table'";
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    private static void Exec(SqliteConnection connection, string sql)
    {
        using var cmd = connection.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
        }
    }

    private static void Log(string message)
    {
        try
        {
            File.AppendAllText(
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "encryption.log"),
                $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// تجهيز مفتاح هذا الجهاز: ينتقل إلى مفتاح المحل إن اختلف، ويُحدِّث صيغة الملف،
    /// أو يُنشئ مفتاحاً جديداً لجهازٍ منفرد بلا ترخيص صالح.
    /// </summary>
    internal static void PrepareDeviceKey(string dbPath)
    {
        try
        {
            EnsureSeeded();
            var raw = File.Exists(KeyFilePath) ? File.ReadAllText(KeyFilePath).Trim() : "";
            var shopKey = CloudBackupService.GetShopKeyHex()?.Trim();
            if (PosKeyFormat.IsEnvelope(raw))
            {
                // An envelope that cannot be opened is left as it is, together with the database
                // it locks.
                if (_envelopeUnreadable) return;
                // Keys are compared without regard to case, so "AB" and "ab" count as the same key
                // and start no migration.
                if (!string.IsNullOrEmpty(shopKey) && !string.Equals(shopKey, _keyHex, StringComparison.OrdinalIgnoreCase))
                {
                    MigrateToShopKey(dbPath, raw, shopKey);
                    return;
                }
                // An older envelope format is rewrapped around the same key, so the database
                // itself is not touched.
                if (PosKeyFormat.IsOutdatedEnvelope(raw))
                    WriteKeyFileAtomic(PosKeyFormat.WrapInEnvelope(_keyHex!));
                if (!IsPlaintext(dbPath))
                    TryDelete(dbPath + ".plain.bak");
                return;
            }

            // The shop key kept as plain hex is that key file's lasting form, so once the database
            // is encrypted the plaintext copy goes, as it does above for an envelope.
            if (!string.IsNullOrEmpty(shopKey) && string.Equals(raw, shopKey, StringComparison.OrdinalIgnoreCase)
                && File.Exists(dbPath) && !IsPlaintext(dbPath))
                TryDelete(dbPath + ".plain.bak");

            // At this point the file is missing, blank or holds plain text. A new device key is
            // made only when there is no shop key and ShouldCreateDeviceKey allows it.
            if (!string.IsNullOrEmpty(shopKey) || !ShouldCreateDeviceKey(dbPath)) return;

            // 32 random bytes become 64 lowercase hex characters inside an envelope. Reload then
            // caches the key so that EncryptExistingDatabase can use it.
            WriteKeyFileAtomic(PosKeyFormat.WrapInEnvelope(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()));
            Reload();
            Log("أُنشئ مفتاح هذا الجهاز.");
        }
        catch (Exception ex)
        {
            Log("⚠\uFE0F تعذّر تجهيز مفتاح الجهاز: " + ex.Message);
        }
    }

    private static bool ShouldCreateDeviceKey(string dbPath)
    {
        if ((DeploymentModeOverride?.Invoke() ?? DeploymentMode.Current()) != "single") return false;
        // An already encrypted database never gets a new key, since a freshly made key could not
        // open it.
        if (File.Exists(dbPath) && !IsPlaintext(dbPath)) return false;

        var licensePath = PosPaths.LicenseFile;
        // A device key is allowed only when the license file is missing or does not validate.
        return !File.Exists(licensePath) || !LicenseValidator.Validate(File.ReadAllText(licensePath)).IsValid;
    }

    private static void MigrateToShopKey(string dbPath, string currentKeyFile, string shopKey)
    {
        var tempPath = dbPath + ".rekey.tmp";
        var backupPath = dbPath + ".pre-shop.bak";
        try
        {
            // When the database file is absent, a leftover .pre-shop.bak is put back in its place.
            if (!File.Exists(dbPath) && File.Exists(backupPath))
                File.Move(backupPath, dbPath);

            // Only an encrypted database that the shop key cannot open yet is re-keyed. A
            // plaintext, missing or already converted database goes straight to the key-file
            // switch below.
            if (File.Exists(dbPath) && !IsPlaintext(dbPath) && !OpensWithKey(dbPath, shopKey))
            {
                // When another process holds the file, both the key and the database stay as they
                // are until a later start.
                if (IsLockedByAnotherProcess(dbPath))
                {
                    Log("خدمةٌ تمسك القاعدة: يبقى مفتاح الجهاز إلى إقلاعٍ لاحق.");
                    return;
                }

                foreach (var path in new[] { tempPath, tempPath + "-wal", tempPath + "-shm" })
                    TryDelete(path);

                // The checkpoint runs under the current device key, so every WAL page is in the
                // main file before it is copied.
                using (var source = OpenEncrypted(dbPath, _keyHex!))
                {
                    Exec(source, "PRAGMA wal_checkpoint(TRUNCATE)");
                }
                SqliteConnection.ClearAllPools();

                File.Copy(dbPath, tempPath, true);
                using (var target = OpenEncrypted(tempPath, _keyHex!))
                {
                    // DELETE journal mode leaves the re-keyed copy as a single file with no WAL
                    // beside it.
                    Exec(target, "PRAGMA journal_mode=DELETE");
                    Exec(target, "PRAGMA rekey=\"x'" + shopKey + "'\"");
                }
                SqliteConnection.ClearAllPools();

                // The original, counted with the device key, must match the copy counted with the
                // shop key, and the copy's count must not be zero.
                var originalTables = CountTables(dbPath, _keyHex);
                var rekeyedTables = CountTables(tempPath, shopKey);
                if (rekeyedTables == 0 || rekeyedTables != originalTables)
                    throw new Exception($"verify mismatch {originalTables} {rekeyedTables}");

                foreach (var path in new[] { dbPath + "-wal", dbPath + "-shm" })
                    TryDelete(path);

                TryDelete(backupPath);
                // File.Replace briefly keeps the original as .pre-shop.bak, the file that the
                // restore step at the start of this method looks for.
                File.Replace(tempPath, dbPath, backupPath);
                TryDelete(backupPath);
            }
        }
        catch (Exception ex)
        {
            // On any failure the database keeps the device key and db.key stays unchanged.
            TryDelete(tempPath);
            Log("⚠\uFE0F تعذّر الانتقال إلى مفتاح المحل، ويبقى مفتاح الجهاز: " + ex.Message);
            return;
        }

        try
        {
            // The old key file text, an envelope, goes to db.key.prev for RekeyOldBackups; the
            // shop key is then stored as plain hex.
            File.WriteAllText(KeyFilePath + PreviousKeySuffix, currentKeyFile);
            WriteKeyFileAtomic(shopKey);
            Log("✅ انتقلت القاعدة إلى مفتاح المحل.");
        }
        catch (Exception ex)
        {
            Log("⚠\uFE0F انتقلت القاعدة وتعذّرت كتابة ملف المفتاح: " + ex.Message);
        }

        // The key is forced to the shop key after Reload, so this session matches the re-keyed
        // database even if writing db.key failed.
        Reload();
        lock (_sync)
        {
            _keyHex = shopKey;
            _envelopeUnreadable = false;
        }
    }

    private static bool IsLockedByAnotherProcess(string path)
    {
        try
        {
            using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                return false;
            }
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Denied access is not treated as a lock, so the rekey goes ahead and any error falls
            // into the caller's catch.
            return false;
        }
    }

    /// <summary>ينقل النسخ الاحتياطية القديمة إلى المفتاح الجديد في الخلفية.</summary>
    internal static void StartBackupRekeyInBackground()
    {
        if (!File.Exists(KeyFilePath + PreviousKeySuffix)) return;

        // The task is not awaited; every exception is logged inside it.
        Task.Run(() =>
        {
            try
            {
                RekeyOldBackups();
            }
            catch (Exception ex)
            {
                Log("⚠\uFE0F نقل النسخ القديمة: " + ex.Message);
            }
        });
    }

    internal static void RekeyOldBackups()
    {
        var previousKeyPath = KeyFilePath + PreviousKeySuffix;
        // Runs only while db.key is not an envelope, which is how MigrateToShopKey leaves it.
        if (!File.Exists(previousKeyPath) || KeyFileIsEnvelope()) return;

        var oldKey = PosKeyFormat.OpenEnvelope(File.ReadAllText(previousKeyPath).Trim());
        var newKey = KeyHex;
        if (oldKey == null || newKey == null) return;

        var paths = LocalBackupService.AllCandidates()
            .Select(copy => copy.Path)
            .Append(CloudBackupService.PreRestoreSafety);

        var pending = false;
        foreach (var path in paths)
        {
            try
            {
                // A copy is re-keyed only when it is encrypted, does not open with the new key and
                // does open with the old one. A copy that opens with neither key is skipped and
                // does not block the removal of db.key.prev.
                if (File.Exists(path) && !IsPlaintext(path) && !OpensWithKey(path, newKey) && OpensWithKey(path, oldKey))
                    RekeyBackupCopy(path, oldKey, newKey);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
            {
                // An I/O, access or SQLite error keeps db.key.prev, so the next start retries.
                // Other exceptions leave the method.
                pending = true;
                Log("⚠\uFE0F نسخة لم تنتقل بعد: " + ex.Message);
            }
        }

        if (!pending)
            TryDelete(previousKeyPath);
    }

    private static void RekeyBackupCopy(string path, string oldKey, string newKey)
    {
        // The work happens on a .rekey copy, so a failure leaves the backup unchanged.
        var tempPath = path + ".rekey";
        try
        {
            File.Copy(path, tempPath, true);
            using (var connection = OpenEncrypted(tempPath, oldKey))
            {
                Exec(connection, "PRAGMA journal_mode=DELETE");
                Exec(connection, "PRAGMA rekey=\"x'" + newKey + "'\"");
            }
            SqliteConnection.ClearAllPools();

            if (!OpensWithKey(tempPath, newKey))
                throw new IOException("verify failed");

            // Only a copy that opens with the new key replaces the backup. After a successful
            // move, the finally block finds no temp file to delete.
            File.Move(tempPath, path, true);
        }
        finally
        {
            TryDelete(tempPath);
        }
    }
}
