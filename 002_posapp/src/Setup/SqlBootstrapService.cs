/*
 * Prepares this PC as the shop's SQL Server. Run gives the local SQL Server instance the program's
 * login (SqlServerDefaults.Username) with a fresh password, signing in with Windows
 * authentication as the person setting up; it does not install SQL Server itself. EnsureDatabase
 * creates the shop database and its tables on an empty server from AppDbContext's model, among
 * them the core tables (Products, Sales, Users...) that DatabaseUpgradeService's SQL Server branch
 * expects to find; that upgrade then adds the card tables, columns and indexes at start-up.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using pos_app.Configuration;
using pos_app.Data;

namespace pos_app.Setup
{
    public static class SqlBootstrapService
    {
        /// <summary>Outcome of Run: the login to connect with now, and the values to store in dbconfig.dat.</summary>
        public sealed class BootstrapResult
        {
            public bool Success { get; init; }
            public string Password { get; init; } = string.Empty;
            public string Instance { get; init; } = SqlServerDefaults.InstanceName;
            /// <summary>What SaveConfig stores as SqlPassword / SqlInstance (null keeps the defaults).</summary>
            public string? PasswordForConfig { get; init; }
            public string? InstanceForConfig { get; init; }
            public string Error { get; init; } = string.Empty;
        }

        /// <summary>
        /// Creates or resets the program's SQL login on the local instance (the default instance
        /// name when instance is null) and makes it a server administrator, so it can create the
        /// shop database. Fails with a readable message when no local instance answers.
        /// </summary>
        public static BootstrapResult Run(string? instance)
        {
            var inst = string.IsNullOrWhiteSpace(instance) ? SqlServerDefaults.InstanceName : instance.Trim();
            var password = NewPassword();
            try
            {
                var cs = new SqlConnectionStringBuilder
                {
                    DataSource = SqlServerDefaults.LocalServerAddress + "\\" + inst,
                    InitialCatalog = "master",
                    IntegratedSecurity = true,
                    TrustServerCertificate = true,
                    ConnectTimeout = 15
                }.ConnectionString;
                using var conn = new SqlConnection(cs);
                conn.Open();
                using var cmd = conn.CreateCommand();
                // The login name is a constant and the password is bound as a parameter; CREATE and
                // ALTER LOGIN take no parameters, so the statement is built inside the server.
                cmd.CommandText = @"
DECLARE @q nvarchar(max) = QUOTENAME(@login);
DECLARE @p nvarchar(max) = REPLACE(@password, '''', '''''');
IF NOT EXISTS (SELECT 1 FROM sys.server_principals WHERE name = @login)
    EXEC(N'CREATE LOGIN ' + @q + N' WITH PASSWORD = N''' + @p + N''', CHECK_POLICY = OFF');
ELSE
    EXEC(N'ALTER LOGIN ' + @q + N' WITH PASSWORD = N''' + @p + N''', CHECK_POLICY = OFF; ALTER LOGIN ' + @q + N' ENABLE');
EXEC sp_addsrvrolemember @login, 'sysadmin';";
                cmd.Parameters.AddWithValue("@login", SqlServerDefaults.Username);
                cmd.Parameters.AddWithValue("@password", password);
                cmd.ExecuteNonQuery();
                return new BootstrapResult
                {
                    Success = true,
                    Password = password,
                    Instance = inst,
                    PasswordForConfig = password,
                    InstanceForConfig = inst
                };
            }
            catch (Exception ex)
            {
                return new BootstrapResult
                {
                    Success = false,
                    Instance = inst,
                    Error = "تعذّر الوصول إلى SQL Server على هذا الجهاز (" + inst + "): " + ex.Message
                };
            }
        }

        /// <summary>
        /// Tables DatabaseUpgradeService creates on SQL Server itself, with its own delete rules and
        /// seed rows; the model's two user links on Cards would be refused there as multiple
        /// cascade paths.
        /// </summary>
        private static readonly HashSet<string> LeftToUpgrade = new(StringComparer.OrdinalIgnoreCase)
        {
            "TelecomCompanies", "CardDenominations", "CardBatches", "Cards"
        };

        /// <summary>
        /// Creates the database named in the connection string and, when it has no tables yet, the
        /// tables of AppDbContext (less LeftToUpgrade), in the model's dependency order. A database
        /// that already has tables is left as it is. Returns (true, "") when the database is ready,
        /// or (false, reason).
        /// </summary>
        public static (bool, string) EnsureDatabase(string connectionString)
        {
            try
            {
                var options = new DbContextOptionsBuilder<AppDbContext>()
                    .UseSqlServer(connectionString, o => SqlServerCompatibility.Apply(o, connectionString))
                    .Options;
                using var db = new AppDbContext(options);
                var creator = db.GetService<IRelationalDatabaseCreator>();
                if (!creator.Exists()) creator.Create();
                if (creator.HasTables()) return (true, string.Empty);

                // The script holds one CREATE TABLE or CREATE INDEX per batch, batches split by GO.
                var batches = Regex.Split(db.Database.GenerateCreateScript(), @"^\s*GO\s*$", RegexOptions.Multiline);
                foreach (var batch in batches)
                {
                    var m = Regex.Match(batch, @"CREATE (?:UNIQUE )?(?:TABLE|INDEX \[\w+\] ON) \[(\w+)\]");
                    if (!m.Success || LeftToUpgrade.Contains(m.Groups[1].Value)) continue;
                    db.Database.ExecuteSqlRaw(batch);
                }
                return (true, string.Empty);
            }
            catch (Exception ex)
            {
                return (false, "تعذّر إنشاء قاعدة البيانات: " + ex.Message);
            }
        }

        private static string NewPassword()
        {
            // Letters of both cases, a digit and a sign, as SQL Server's password policy asks.
            const string chars = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
            var body = new char[16];
            for (int i = 0; i < body.Length; i++)
                body[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
            return "Pa1!" + new string(body);
        }
    }
}
