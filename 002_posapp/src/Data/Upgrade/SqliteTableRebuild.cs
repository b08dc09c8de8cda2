/*
 * Rebuilds one SQLite table inside a single transaction on a private connection. It reads the
 * table's CREATE text and lets the caller edit it, then creates the edited copy under a temporary
 * name and copies the rows across by column name. It checks the copy against a row count and rowid
 * sum, drops the old table and renames the copy. Finally it puts back the auto-number counter and
 * re-runs the saved index and trigger statements plus any extra statements. RelaxNotNull and
 * RemoveConstraint are string-to-string edits of the kind a definition change takes, and
 * ColumnIsNotNull reads the live schema.
 */
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace pos_app.Data.Upgrade;

/// <summary>
/// إعادة بناء جدول في SQLite مع تثبيت كل خطوة.
/// </summary>
internal static class SqliteTableRebuild
{
    /// <summary>
    /// Appended to form the copy's name, e.g. "Sales" becomes "Sales_rebuild" until the rename.
    /// </summary>
    internal const string TempSuffix = "_rebuild";

    /// <summary>
    /// Same order in which Run reports steps to StepHookForTest; each name is reported before its
    /// step runs, so a hook throwing at "drop" stops the rebuild with the copy verified but the
    /// original untouched.
    /// </summary>
    internal static readonly string[] Steps =
        { "create", "copy", "verify", "drop", "rename", "sequence", "indexes", "commit" };

    /// <summary>نقطة اختبار تقع بين الخطوات الفعلية. الإنتاج يتركها فارغة.</summary>
    internal static Action<string>? StepHookForTest;

    /// <summary>
    /// يعيد بناء الجدول بتغيير في تعريفه، وينسخ الصفوف، ثم يعيد بعده الفهارس والمحفّزات.
    /// أيّ خطوة غير متوقعة تُلغى المعاملة كلها.
    /// </summary>
    internal static void Run(string connectionString, string table, Func<string, string> changeDefinition, params string[] statementsAfter)
    {
        using SqliteConnection connection = OpenPrivate(connectionString);
        string temp = table + TempSuffix;
        using SqliteTransaction tx = connection.BeginTransaction();
        // Null also when the name belongs only to a view or index, since the query filters on
        // type='table'.
        string? original = Scalar(connection, tx, "SELECT sql FROM sqlite_master WHERE type='table' AND name=$t", table)?.ToString();
        if (original is null)
        {
            throw new InvalidOperationException($"الجدول {table} غير موجود");
        }
        // Both texts get the temporary name so they compare directly; an identical result means
        // the edit matched nothing, e.g. an unknown column, and the rebuild stops before any data
        // moves.
        string rebuilt = WithTableName(changeDefinition(original), table, temp);
        if (string.Equals(WithTableName(original, table, temp), rebuilt, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"لم يتغيّر تعريف الجدول {table}: شكلٌ غير متوقّع");
        }
        // Indexes, triggers, counter and column list are captured now because DROP TABLE removes
        // the table's indexes, triggers and sqlite_sequence row.
        List<string> dependents = Dependents(connection, tx, table);
        long? sequence = ReadSequence(connection, tx, table);
        string columns = string.Join(", ", ColumnNames(connection, tx, table).Select(Quote));

        Step(table, "create");
        Exec(connection, tx, rebuilt);
        Step(table, "copy");
        // Only the old table's column names are listed, so columns the new definition adds take
        // their defaults.
        Exec(connection, tx, $"INSERT INTO {Quote(temp)} (rowid, {columns}) SELECT rowid, {columns} FROM {Quote(table)}");
        Step(table, "verify");
        string expected = Fingerprint(connection, tx, table);
        string actual = Fingerprint(connection, tx, temp);
        if (expected != actual)
        {
            throw new InvalidOperationException($"صفوف {table} لم تتطابق بعد النسخ ({expected} مقابل {actual})");
        }
        Step(table, "drop");
        Exec(connection, tx, $"DROP TABLE {Quote(table)}");
        Step(table, "rename");
        // With legacy_alter_table on, the rename leaves references in other schema objects
        // unrewritten; the saved dependents already name the original table.
        Exec(connection, tx, $"ALTER TABLE {Quote(temp)} RENAME TO {Quote(table)}");
        Step(table, "sequence");
        RestoreSequence(connection, tx, table, sequence);
        Step(table, "indexes");
        // Saved dependents run before the caller's statements, so those statements can rely on the
        // recreated indexes and triggers.
        foreach (string sql in dependents.Concat(statementsAfter))
        {
            Exec(connection, tx, sql);
        }
        Step(table, "commit");
        // Reached only when every step succeeded; any earlier exception leaves the transaction
        // uncommitted and its disposal rolls it back.
        tx.Commit();
    }

    internal static SqliteConnection OpenPrivate(string connectionString)
    {
        var builder = new SqliteConnectionStringBuilder(connectionString) { Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        connection.Open();
        try
        {
            pos_app.Shared.Services.PosDeviceKey.ApplyKey(connection);
            Exec(connection, null, "PRAGMA busy_timeout=30000");
            Exec(connection, null, "PRAGMA foreign_keys=OFF");
            Exec(connection, null, "PRAGMA legacy_alter_table=ON");
            if (Convert.ToInt64(Scalar(connection, null, "PRAGMA foreign_keys")) != 0L)
            {
                throw new InvalidOperationException("تعذّر إطفاء المفاتيح الأجنبية قبل إعادة البناء");
            }
            return connection;
        }
        catch
        {
            // The caller never receives the connection on failure, so it is disposed here.
            connection.Dispose();
            throw;
        }
    }

    /// <summary>إيجاد الأعمدة من قاعدة البيانات لا من توقّع الشيفرة.</summary>
    internal static bool ColumnIsNotNull(string connectionString, string table, string column)
    {
        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        pos_app.Shared.Services.PosDeviceKey.ApplyKey(connection);
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(" + Quote(table) + ")";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), column, StringComparison.OrdinalIgnoreCase))
            {
                return reader.GetInt32(3) != 0;
            }
        }
        return false;
    }

    /// <summary>
    /// إجازة NULL في نص تعريف الجدول نفسه.
    /// </summary>
    internal static string RelaxNotNull(string createSql, string column)
    {
        // Matches the column name after "(" or ",", optionally quoted, then its type text up to
        // the first NOT NULL before the next comma; only the first match changes. Example: ", Note
        // TEXT NOT NULL DEFAULT ''" becomes ", Note TEXT DEFAULT ''".
        var pattern = new Regex(
            @"((?:\(|,)\s*[""\[`]?" + Regex.Escape(column) + @"[""\]`]?\s[^,]*?)\s+NOT\s+NULL\b",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        return pattern.Replace(createSql, "$1", 1);
    }

    internal static string RemoveConstraint(string createSql, string constraint)
    {
        // Removes the named CHECK with its leading comma, balancing parentheses three levels deep;
        // ", CONSTRAINT CK_Qty CHECK (Qty > 0))" leaves just the table's closing ")".
        var pattern = new Regex(
            @",?\s*CONSTRAINT\s+[""\[`]?" + Regex.Escape(constraint) + @"[""\]`]?\s+CHECK\s*\((?:[^()]|\((?:[^()]|\([^()]*\))*\))*\)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(2));
        return pattern.Replace(createSql, "", 1);
    }

    internal static void Exec(SqliteConnection connection, SqliteTransaction? tx, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Binds only $t; any other value must already be in the SQL text.
    /// </summary>
    internal static object? Scalar(SqliteConnection connection, SqliteTransaction? tx, string sql, string? table = null)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = sql;
        if (table is not null)
        {
            command.Parameters.AddWithValue("$t", table);
        }
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Doubles inner quotes, e.g. a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";

    internal static List<string> ColumnNames(SqliteConnection connection, SqliteTransaction? tx, string table)
    {
        var columns = new List<string>();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "PRAGMA table_info(" + Quote(table) + ")";
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            columns.Add(reader.GetString(1));
        }
        return columns;
    }

    private static void Step(string table, string name) => StepHookForTest?.Invoke($"{table}:{name}");

    private static string WithTableName(string createSql, string table, string name)
    {
        // Requires the text to start with CREATE TABLE and the bare or quoted name followed by a
        // space or "("; "CREATE TABLE IF NOT EXISTS" or a schema-qualified name throws instead.
        var pattern = new Regex(
            @"^\s*CREATE\s+TABLE\s+[""\[`]?" + Regex.Escape(table) + @"[""\]`]?(?=[\s(])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!pattern.IsMatch(createSql))
        {
            throw new InvalidOperationException($"تعريف الجدول {table} بشكلٍ غير متوقّع");
        }
        return pattern.Replace(createSql, "CREATE TABLE " + Quote(name), 1);
    }

    private static List<string> Dependents(SqliteConnection connection, SqliteTransaction tx, string table)
    {
        var sql = new List<string>();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = tx;
        // sql IS NOT NULL skips automatic indexes behind UNIQUE or PRIMARY KEY constraints, which
        // come back from the new definition itself.
        command.CommandText = "SELECT sql FROM sqlite_master WHERE tbl_name=$t AND type IN ('index','trigger') AND sql IS NOT NULL";
        command.Parameters.AddWithValue("$t", table);
        using SqliteDataReader reader = command.ExecuteReader();
        while (reader.Read())
        {
            sql.Add(reader.GetString(0));
        }
        return sql;
    }

    private static string Fingerprint(SqliteConnection connection, SqliteTransaction tx, string table)
    {
        // Rowids 1, 2 and 5 give "3:8.0"; an empty table gives "0:0.0".
        return Scalar(connection, tx, $"SELECT COUNT(*) || ':' || TOTAL(rowid) FROM {Quote(table)}")?.ToString() ?? "";
    }

    private static bool HasSequenceTable(SqliteConnection connection, SqliteTransaction tx)
    {
        // sqlite_sequence exists only after some AUTOINCREMENT table was created; reading it
        // otherwise would fail.
        return Convert.ToInt64(Scalar(connection, tx, "SELECT COUNT(*) FROM sqlite_master WHERE name='sqlite_sequence'")) > 0L;
    }

    private static long? ReadSequence(SqliteConnection connection, SqliteTransaction tx, string table)
    {
        if (!HasSequenceTable(connection, tx)) return null;
        object? value = Scalar(connection, tx, "SELECT seq FROM sqlite_sequence WHERE name=$t", table);
        // Null when the table has no counter row, e.g. an AUTOINCREMENT table never inserted into;
        // RestoreSequence then does nothing.
        return value is null or DBNull ? null : Convert.ToInt64(value);
    }

    private static void RestoreSequence(SqliteConnection connection, SqliteTransaction tx, string table, long? sequence)
    {
        if (sequence is null) return;
        // The renamed copy's counter row holds only the highest copied id; deleting it first
        // leaves exactly one row, with the saved value.
        Scalar(connection, tx, "DELETE FROM sqlite_sequence WHERE name=$t", table);
        Scalar(connection, tx, $"INSERT INTO sqlite_sequence (name, seq) VALUES ($t, {sequence.Value})", table);
    }
}
