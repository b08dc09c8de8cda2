/*
 * Decides once, at startup on the network server PC, whether to offer moving single-computer data
 * into the server database. PassAtStartup checks the edition, the config and a seal file, reads
 * whether the server already holds shop data, and lets the pure Decide choose between doing
 * nothing, sealing and asking. Asking opens MigrationWindow locked to this server. The seal file
 * is written only when there is nothing to move, the owner says the shop is new, or the migration
 * window reports success. Every failure is logged and never stops startup.
 */
using System;
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using pos_app.Configuration;
using pos_app.Data.Upgrade;
using pos_app.Shared.Services;

namespace pos_app.Setup
{
    /// <summary>
    /// جهاز اختير خادمًا لشبكة المحل وقاعدة السيرفر فارغة. نسأل صاحب المحل
    /// إن كنّا نبدأ من صفر أم ننقل بيانات نسخة الجهاز الواحد، ثم تُختم الإجابة
    /// بعلامة لا تُحذف فلا يتكرّر السؤال.
    /// </summary>
    internal static class NetworkMoveOffer
    {
        internal enum Step { Nothing, Seal, Ask }

        internal static Func<bool>? NetworkServerForTest;
        internal static Func<string>? ConnectionForTest;

        internal static string LocalFile => Path.Combine(AppPaths.DataFolder, "pos.db");
        internal static string SealFile => Path.Combine(AppPaths.DataFolder, "network-move-offer.done");

        /// <summary>
        /// قرار خالص. <paramref name="shopHasData"/> هو <c>null</c> حين تعذّرت قراءة
        /// قاعدة السيرفر، فلا تُختم العلامة ويُعاد السؤال في تشغيلة لاحقة تقرأ القاعدة.
        /// </summary>
        internal static Step Decide(bool networkServer, bool sealedBefore, bool? shopHasData)
        {
            // Unreadable data (null) deliberately returns Nothing rather than Seal, so the offer
            // is retried later. Only a definite false leads to Ask.
            if (!networkServer || sealedBefore || shopHasData == null)
                return Step.Nothing;

            return shopHasData.Value ? Step.Seal : Step.Ask;
        }

        public static void PassAtStartup()
        {
            try
            {
                // The cheap checks come first, so a PC that is not the server, or one already
                // sealed, never touches SQL Server.
                if (!IsNetworkServer() || File.Exists(SealFile)) return;

                switch (Decide(networkServer: true, sealedBefore: false, shopHasData: ReadShopHasData()))
                {
                    case Step.Seal:
                        // السيرفر فيه بيانات أصلاً، فلا حاجة للسؤال
                        Seal();
                        break;
                    case Step.Ask:
                        Ask();
                        break;
                }
            }
            catch (Exception ex)
            {
                // السؤال لا يوقع التشغيل أبدًا
                StartupLog.Write("سؤال نقل بيانات الجهاز الواحد", ex.Message);
            }
        }

        static bool IsNetworkServer()
        {
            // Test hook first. Otherwise the PC must be the Network edition and its saved config
            // must be SqlServer in Server mode.
            if (NetworkServerForTest != null) return NetworkServerForTest();
            if (EditionInfo.Current != Edition.Network) return false;

            var c = DatabaseConfigManager.LoadConfig();
            return c != null && c.DatabaseType == "SqlServer" &&
                   DatabaseConfigManager.DetectModeFromConfig(c) == DeploymentMode.Server;
        }

        /// <summary>null حين تعذّر الاتصال بالقاعدة، فلا تُسكَّت العلامة للأبد.</summary>
        static bool? ReadShopHasData()
        {
            try
            {
                // Connects to loopback with the default settings, because this only runs on the
                // server PC itself. Any failure becomes null through the catch.
                var connectionString = ConnectionForTest?.Invoke()
                    ?? SqlServerDefaults.BuildConnectionString("127.0.0.1");
                using var sql = new SqlConnection(connectionString);
                sql.Open();
                return SqliteToSqlServerMigrationService.ShopHasData(sql);
            }
            catch (Exception ex)
            {
                StartupLog.Write("سؤال نقل البيانات: تعذّرت قراءة القاعدة", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// With a readable local file, the dialog defaults to moving the data; without one, it asks
        /// whether there is data at all.
        /// </summary>
        static void Ask()
        {
            var summary = DescribeLocalFile();

            // شاشة التحميل تُغلق أوّلاً كي لا تحجب السؤال
            try { SplashHost.Instance.Close(); } catch { }

            var message = summary != null
                ? $"وجدنا على هذا الجهاز بيانات محلّك من نسخة الجهاز الواحد ({summary}).\n\nهل تنقلها الآن إلى السيرفر؟ الملف الأصلي يبقى كما هو."
                : "هل عندك بيانات من نسخة الجهاز الواحد تريد نقلها إلى هذا السيرفر؟\n\nإن كان محلّك جديداً اختر «محلٌّ جديد».";

            // The two branches use different confirm helpers and button labels, so a false result
            // means "not now" in one and "new shop" in the other.
            var move = summary != null
                ? Shared.Helpers.DialogHelper.ConfirmDefaultAction(
                    message, "نقل بيانات المحل", "نقل البيانات", "ليس الآن")
                : Shared.Helpers.DialogHelper.Confirm(
                    message, "نقل بيانات المحل", "نعم، عندي بيانات", "محلٌّ جديد");

            if (!move)
            {
                // Only the "new shop" answer seals. Declining while a local file exists leaves the
                // offer open for the next startup.
                if (summary == null) Seal();
                return;
            }

            var window = new MigrationWindow { WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen };
            window.ForThisServer();
            // Seals only on DialogResult true, which MigrationWindow returns after both the copy
            // and the config save succeeded.
            if (window.ShowDialog() == true) Seal();
        }

        /// <summary>
        /// Returns null when pos.db is missing or holds zero products and zero sales. A read
        /// failure still returns a non-null label, so the owner is offered the move anyway.
        /// </summary>
        static string? DescribeLocalFile()
        {
            if (!File.Exists(LocalFile)) return null;
            try
            {
                using var local = SqliteToSqlServerMigrationService.OpenSource(LocalFile, true);
                var products = Count(local, "Products");
                var sales = Count(local, "Sales");
                if (products + sales == 0) return null;
                return $"{products} صنفاً و{sales} فاتورة";
            }
            catch (Exception ex)
            {
                StartupLog.Write("سؤال نقل البيانات: تعذّرت قراءة ملف الجهاز", ex.Message);
                return "ملف البيانات";
            }
        }

        static long Count(SqliteConnection source, string table)
        {
            using var cmd = source.CreateCommand();
            // The table name is concatenated into the SQL and is only ever one of the fixed names
            // passed by DescribeLocalFile.
            cmd.CommandText = "SELECT COUNT(*) FROM [" + table + "]";
            return Convert.ToInt64(cmd.ExecuteScalar());
        }

        static void Seal()
        {
            try
            {
                // The file's existence is what matters; the timestamp is just its content. A
                // failed write is only logged, so the question returns on the next startup.
                File.WriteAllText(SealFile, DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                StartupLog.Write("سؤال نقل البيانات: تعذّرت كتابة العلامة", ex.Message);
            }
        }
    }
}
