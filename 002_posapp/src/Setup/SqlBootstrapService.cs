/*
 * Prepares this PC as the shop's SQL Server. Run gives the local SQL Server instance the program's
 * login (SqlServerDefaults.Username) with a fresh password, signing in with Windows
 * authentication as the person setting up; it does not install SQL Server itself. EnsureDatabase
 * creates the shop database and its core tables on an empty server from AppDbContext's model,
 * the tables that DatabaseUpgradeService's SQL Server branch expects to find; that upgrade then
 * adds the feature tables, columns and indexes at start-up.
 */
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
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
        /// Creates the database named in the connection string and the tables of AppDbContext
        /// when the database is missing or has no tables; an existing shop database is left as it
        /// is. Returns (true, "") when the database is ready, or (false, reason).
        /// </summary>
        public static (bool, string) EnsureDatabase(string connectionString)
        {
            try
            {
                var options = new DbContextOptionsBuilder<AppDbContext>()
                    .UseSqlServer(connectionString, o => SqlServerCompatibility.Apply(o, connectionString))
                    .Options;
                using var db = new AppDbContext(options);
                db.Database.EnsureCreated();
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
