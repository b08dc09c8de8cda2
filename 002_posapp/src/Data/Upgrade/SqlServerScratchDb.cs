/*
 * Creates an empty scratch database on the server named by a connection string and later drops it.
 * Create returns the scratch connection string and hands back, through out parameters, the master
 * connection string and database name that Drop needs.
 */
using Microsoft.Data.SqlClient;

namespace pos_app.Data.Upgrade;

/// <summary>
/// أدوات الهدف المشتركة لمحرّكي الترحيل: إنشاء/إسقاط القاعدة التجريبية على الخادوم
/// نفسه.
/// </summary>
internal static class SqlServerScratchDb
{
    /// <summary>
    /// ينشئ قاعدة تجريبية فارغة على الخادوم نفسه ويعيد نصّ الاتصال بها.
    /// </summary>
    /// <param name="prefix">بادئة اسم القاعدة (مثلاً POS_UPTEST_ أو POS_UPNEG_).</param>
    public static string Create(string baseConnectionString, string prefix,
        out string masterCs, out string scratchDb)
    {
        var builder = new SqlConnectionStringBuilder(baseConnectionString)
        {
            InitialCatalog = "master",
        };
        masterCs = builder.ToString();
        // For prefix "P" the name is "P_" followed by the first 8 hex digits of a new GUID.
        scratchDb = prefix + "_" + Guid.NewGuid().ToString("N")[..8];

        using (var connection = new SqlConnection(masterCs))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // CREATE DATABASE cannot take the name as a parameter, so the name is bracket-quoted
            // with any ] doubled.
            command.CommandText =
                $@"CREATE DATABASE [{scratchDb.Replace("]", "]]")}]";
            command.ExecuteNonQuery();
        }

        builder.InitialCatalog = scratchDb;
        return builder.ToString();
    }

    /// <summary>يُسقط القاعدة التجريبية. يبتلع أخطاءه ليبقى التقرير سليماً.</summary>
    public static void Drop(string masterCs, string scratchDb, System.Text.StringBuilder? log = null)
    {
        if (string.IsNullOrEmpty(scratchDb) || string.IsNullOrEmpty(masterCs)) return;
        try
        {
            // Pooled connections to the scratch database would keep it in use and block the drop.
            SqlConnection.ClearAllPools();
            using var connection = new SqlConnection(masterCs);
            connection.Open();
            using var command = connection.CreateCommand();
            var quoted = scratchDb.Replace("]", "]]");
            // DB_ID turns a missing database into a no-op, and SINGLE_USER WITH ROLLBACK IMMEDIATE
            // ends other sessions before the drop.
            command.CommandText =
                $@"IF DB_ID(@name) IS NOT NULL BEGIN ALTER DATABASE [{quoted}] SET SINGLE_USER WITH ROLLBACK IMMEDIATE; DROP DATABASE [{quoted}]; END";
            command.Parameters.AddWithValue("@name", scratchDb);
            command.ExecuteNonQuery();
            log?.AppendLine($"  (أُسقطت القاعدة التجريبية {scratchDb})");
        }
        catch (Exception ex)
        {
            log?.AppendLine($"  ⚠ تعذّر إسقاط القاعدة التجريبية: {ex.Message}");
        }
    }
}
