using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace pos_app.Configuration
{
    internal static class SqlServerDefaults
    {
        // هذه القيم تُعد الآن "افتراضات أولية" يُستخدم بها عند تثبيت SQL Server
        // يُقرأ كلمة المرور الفعلية من dbconfig.dat بعد التثبيت
        public const string DatabaseName = "i365POS";
        public const string Username = "admin";
        public const string Password = "CHANGE_ME_SQL_PASSWORD";  // افتراضي أولي فقط (قبل التخصيص للمستخدم)
        public const int Port = 1433;
        public const string InstanceName = "SQLEXPRESS";
        public const string LocalServerAddress = "127.0.0.1";

        /// <summary>
        /// يعيد كلمة مرور SQL الفعلية: أولاً يحاول قراءة dbconfig.dat، وإذا لم يجد
        /// يرجع الافتراضي الأولي (Password).
        /// </summary>
        public static string ResolvePassword()
        {
            try
            {
                var cfg = DatabaseConfigManager.LoadConfig();
                if (!string.IsNullOrWhiteSpace(cfg?.SqlPassword))
                    return cfg!.SqlPassword!;
            }
            catch { /* تجاهل — إذا فشلت القراءة نستخدم الافتراضي */ }
            return Password;
        }

        /// <summary>
        /// يعيد اسم نسخة SQL Server الصحيحة: أولاً يحاول قراءة dbconfig.dat،
        /// وإذا لم يجد يرجع الافتراضي "SQLEXPRESS".
        /// يجب استخدام هذه الدالة في كل مكان يبني فيه السلسلة.
        /// </summary>
        public static string ResolveInstance()
        {
            try
            {
                var cfg = DatabaseConfigManager.LoadConfig();
                if (!string.IsNullOrWhiteSpace(cfg?.SqlInstance))
                    return cfg!.SqlInstance!;
            }
            catch { /* تجاهل */ }
            return InstanceName;
        }

        /// <summary>
        /// طرف "السيرفر\النسخة" في سلسلة الاتصال؛ النسخة الفارغة تعني الافتراضية (SQLEXPRESS).
        /// </summary>
        private static string ServerPart(string serverIP, string instance)
        {
            string inst = string.IsNullOrWhiteSpace(instance) ? InstanceName : instance;
            return serverIP + "\\" + inst;
        }

        /// <summary>
        /// يبني سلسلة الاتصال بكلمة المرور الفعلية من dbconfig.dat (مع اسم النسخة الصحيح)
        /// </summary>
        public static string BuildConnectionString(string serverIP)
        {
            return BuildConnectionString(serverIP, ResolvePassword(), ResolveInstance());
        }

        /// <summary>
        /// يبني سلسلة الاتصال بكلمة مرور مُحددة (تُستخدم عند تغيير الكلمة قبل الحفظ)
        /// </summary>
        public static string BuildConnectionString(string serverIP, string password)
        {
            return BuildConnectionString(serverIP, password, ResolveInstance());
        }

        /// <summary>
        /// النسخة الكاملة مع تحديد اسم النسخة صراحةً
        /// </summary>
        public static string BuildConnectionString(string serverIP, string password, string instance)
        {
            string server = ServerPart(serverIP, instance);
            return (
                LoginPart(server, DatabaseName, password) + ";" +
                "TrustServerCertificate=True;" +
                "MultipleActiveResultSets=True;" +
                "Pooling=true;" +
                "Max Pool Size=30;" +
                "Min Pool Size=5;" +
                "Connection Lifetime=300;" + // 5 دقائق
                "Connect Timeout=15;" +
                "ConnectRetryCount=3;" +     // اعتماد سياسة إعادة المحاولة تلقائيا
                "ConnectRetryInterval=2;" +
                "Pool Blocking Period=NeverBlock;" +
                "Application Name=Torromex-POS;"
            );
        }

        /// <summary>
        /// سلسلة الاتصال بقاعدة master — للعمليات التي تخص الخادم لا القاعدة.
        /// </summary>
        public static string BuildMasterConnectionString(string serverIP)
        {
            return BuildMasterConnectionString(serverIP, ResolvePassword(), ResolveInstance());
        }

        public static string BuildMasterConnectionString(string serverIP, string password)
        {
            return BuildMasterConnectionString(serverIP, password, ResolveInstance());
        }

        public static string BuildMasterConnectionString(string serverIP, string password, string instance)
        {
            return LoginPart(ServerPart(serverIP, instance), "master", password) + ";TrustServerCertificate=True;Connection Timeout=15;";
        }

        /// <summary>
        /// Server, database, user and password through the builder, so a password holding ';' or
        /// a keyword stays one value.
        /// </summary>
        private static string LoginPart(string server, string database, string password)
        {
            var csb = new SqlConnectionStringBuilder
            {
                DataSource = server,
                InitialCatalog = database,
                UserID = Username,
                Password = password ?? string.Empty
            };
            return csb.ConnectionString;
        }
    }

    /// <summary>
    /// قراءة وحفظ ملف إعدادات قاعدة البيانات (مشفر بـ AES-256)
    /// </summary>
    public static partial class DatabaseConfigManager
    {
        private const string ConfigFileName = "dbconfig.dat";

        /// <summary>مسار بديل لملف الإعداد يُستخدم في الاختبارات فقط.</summary>
        internal static string? ConfigPathForTest;

        private static string GetConfigFilePath() =>
            ConfigPathForTest ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigFileName);

        /// <summary>
        /// يتحقق من وجود ملف الإعدادات
        /// </summary>
        public static bool ConfigExists() => File.Exists(GetConfigFilePath());

        /// <summary>
        /// يقرأ ملف الإعداد ويفك تشفيره ويتحقق من بصمته؛ يعيد null عند أي فشل.
        /// </summary>
        public static DatabaseConfig? LoadConfig()
        {
            try
            {
                string filePath = GetConfigFilePath();
                if (!File.Exists(filePath))
                    return null;

                byte[] encryptedBytes = File.ReadAllBytes(filePath);
                string json = Decrypt(encryptedBytes);

                if (string.IsNullOrEmpty(json))
                    return null;

                var config = JsonSerializer.Deserialize<DatabaseConfig>(json);

                // التحقق من صحة الملف (Hash)
                if (config != null)
                {
                    string expectedHash = GenerateValidationHash(config);
                    if (config.ValidationHash != expectedHash)
                    {
                        // البصمة لا تطابق: قد يكون الملف سليماً وكُتبت بصمته بصيغة تاريخ
                        // قديمة تتبع ثقافة الجهاز أو تقويمه. أي تطابق مع إحداها يعني أن الملف
                        // سليم، فنرقّي بصمته إلى الصيغة الحالية.
                        if (!MatchesLegacyHash(config))
                            return null;

                        config.ValidationHash = expectedHash;
                        // ترقية فورية قدر المستطاع — فشلها (صلاحيات/قراءة فقط) لا يبطل الدخول
                        try { WriteEncrypted(config); } catch { }
                    }
                }

                return config;
            }
            catch (Exception)
            {
                // في حالة أي خطأ نرجع null
                return null;
            }
        }

        /// <summary>
        /// آخر سبب فشل في SaveConfig (للعرض في شاشة الدخول) — null إذا نجح
        /// </summary>
        public static string? LastError { get; private set; }

        /// <summary>
        /// يحفظ إعدادات قاعدة البيانات بشكل مشفر.
        /// عند فشل الكتابة يُسجَّل السبب في LastError (لعرضه للمستخدم)
        /// بدلاً من فشل صامت يترك المستخدم في حلقة طلب الإعداد بلا توضيح.
        /// </summary>
        public static bool SaveConfig(DatabaseConfig config)
        {
            LastError = null;
            try
            {
                // تحديث التاريخ والبصمة
                config.ConfiguredAt = DateTime.Now;
                config.IsConfigured = true;
                config.ValidationHash = GenerateValidationHash(config);

                WriteEncrypted(config);
                return true;
            }
            catch (UnauthorizedAccessException ex)
            {
                LastError = "لا توجد صلاحية للكتابة في مجلد التطبيق: " + ex.Message;
                return false;
            }
            catch (IOException ex)
            {
                LastError = "خطأ في الكتابة على القرص: " + ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                LastError = "خطأ غير متوقع: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// يحصل على سلسلة الاتصال
        /// </summary>
        /// <remarks>
        /// يُعيد null إذا:
        /// - الملف غير موجود / لا يمكن فك تشفيره / غير مُهيّأ
        /// - النوع غير معروف (ليس SQLite ولا SqlServer)
        /// - SqlServer بلا عنوان خادم
        /// فكل مستدعٍ يجب أن يتعامل مع الـ null.
        /// </remarks>
        public static string? GetConnectionString()
        {
            DatabaseConfig? config = LoadConfig();
            if (config == null || !config.IsConfigured)
                return null;

            if (config.DatabaseType == "SQLite")
            {
                string dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pos.db");
                return $"Data Source={dbPath}";
            }
            if (config.DatabaseType == "SqlServer")
            {
                if (string.IsNullOrEmpty(config.ServerIP))
                    return null;
                // المسار (الأساسي أم الاحتياطي) يُحسم هنا عند الاتصال —
                // لذا كل من يبني سلسلة الاتصال يرى المسار الفعلي تلقائياً.
                return SqlServerDefaults.BuildConnectionString(ServerRouteResolver.Resolve(config.ServerIP));
            }

            // نوع غير معروف
            return null;
        }

        /// <summary>
        /// يحصل على نوع قاعدة البيانات المحفوظة
        /// </summary>
        public static string? GetDatabaseType()
        {
            return LoadConfig()?.DatabaseType;
        }

        /// <summary>
        /// يشفّر نص الإعداد بـ AES
        /// </summary>
        private static byte[] Encrypt(string plainText)
        {
            using Aes aes = Aes.Create();
            aes.Key = EncryptionKey;
            aes.IV = EncryptionIV;
            using ICryptoTransform enc = aes.CreateEncryptor();
            byte[] bytes = Encoding.UTF8.GetBytes(plainText);
            return enc.TransformFinalBlock(bytes, 0, bytes.Length);
        }

        private static string Decrypt(byte[] cipherBytes)
        {
            using Aes aes = Aes.Create();
            aes.Key = EncryptionKey;
            aes.IV = EncryptionIV;
            using ICryptoTransform dec = aes.CreateDecryptor();
            byte[] clear = dec.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            return Encoding.UTF8.GetString(clear);
        }


        // ============== Mode Detection ==============
        /// <summary>
        /// يكتشف نمط التشغيل من الإعدادات المحفوظة:
        /// - SQLite ⇒ SinglePc
        /// - SqlServer بنمط محفوظ صالح (Server/Cashier) ⇒ النمط المحفوظ
        /// - SqlServer بلا عنوان أو بعنوان هذا الجهاز ⇒ Server
        /// - SqlServer بعنوان جهاز آخر ⇒ Cashier
        /// </summary>
        public static string DetectModeFromConfig(DatabaseConfig config)
        {
            if (config.DatabaseType == "SQLite")
                return DeploymentMode.SinglePc;

            if (config.DatabaseType != "SqlServer")
                return DeploymentMode.SinglePc;

            // القيمة المحفوظة صراحةً لها الأولوية
            if (config.Mode == DeploymentMode.Server || config.Mode == DeploymentMode.Cashier)
                return config.Mode;

            string? serverIp = config.ServerIP;
            if (string.IsNullOrEmpty(serverIp))
                return DeploymentMode.Server;

            if (serverIp == SqlServerDefaults.LocalServerAddress || serverIp == "localhost")
                return DeploymentMode.Server;

            foreach (string localIp in GetLocalLanIPs())
            {
                if (string.Equals(localIp, serverIp, StringComparison.OrdinalIgnoreCase))
                    return DeploymentMode.Server;
            }

            return DeploymentMode.Cashier;
        }

        /// <summary>
        /// عناوين IPv4 لهذا الجهاز على الشبكة (بلا loopback ولا عناوين 169.254 الذاتية)
        /// </summary>
        public static List<string> GetLocalLanIPs()
        {
            var result = new List<string>();
            try
            {
                foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up
                        || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    foreach (UnicastIPAddressInformation addr in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;

                        string ip = addr.Address.ToString();
                        if (ip.StartsWith("169.254.") || ip.StartsWith("127."))
                            continue;

                        result.Add(ip);
                    }
                }
            }
            catch { /* نعيد ما جُمع حتى الآن */ }
            return result;
        }

        /// <summary>
        /// هل عنوان الخادم المحفوظ يشير إلى هذا الجهاز نفسه؟
        /// </summary>
        public static bool ServerIsThisMachine(DatabaseConfig config, IReadOnlyCollection<string>? localIps = null)
        {
            string? serverIp = config.ServerIP?.Trim();
            if (string.IsNullOrEmpty(serverIp))
                return false;

            if (serverIp == SqlServerDefaults.LocalServerAddress
                || string.Equals(serverIp, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            localIps ??= GetLocalLanIPs();
            foreach (string localIp in localIps)
            {
                if (string.Equals(localIp, serverIp, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// النمط الحالي؛ بلا ملف إعداد ⇒ SinglePc
        /// </summary>
        public static string GetCurrentMode()
        {
            DatabaseConfig? config = LoadConfig();
            return config == null ? DeploymentMode.SinglePc : DetectModeFromConfig(config);
        }

        /// <summary>
        /// هل يمكن استنتاج النمط الآن؟ عنوان خادم بعيد يحتاج عناوين الجهاز المحلية
        /// للمقارنة — وبدونها (الشبكة لم تجهز بعد) يُؤجَّل الاستنتاج.
        /// </summary>
        internal static bool CanInferModeNow(DatabaseConfig config, IReadOnlyCollection<string> localIps)
        {
            if (config.DatabaseType != "SqlServer")
                return true;

            string? serverIp = config.ServerIP?.Trim();
            if (string.IsNullOrEmpty(serverIp)
                || serverIp == SqlServerDefaults.LocalServerAddress
                || string.Equals(serverIp, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            return localIps.Count > 0;
        }

        /// <summary>
        /// يكتب النمط المستنتج في ملف الإعداد إن لم يكن محفوظاً بقيمة صالحة.
        /// يعيد true إذا حُفظ تغيير.
        /// </summary>
        public static bool MigrateModeIfNeeded()
        {
            DatabaseConfig? config = LoadConfig();
            if (config == null || !config.IsConfigured)
                return false;

            bool sqliteOk = config.DatabaseType == "SQLite" && config.Mode == DeploymentMode.SinglePc;
            bool sqlServerOk = config.DatabaseType == "SqlServer"
                && (config.Mode == DeploymentMode.Server || config.Mode == DeploymentMode.Cashier);
            if (sqliteOk || sqlServerOk)
                return false;

            if (!CanInferModeNow(config, GetLocalLanIPs()))
                return false;

            config.Mode = DetectModeFromConfig(config);
            return SaveConfig(config);
        }

        private static void WriteEncrypted(DatabaseConfig config)
        {
            string json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = false });
            byte[] encrypted = Encrypt(json);

            string filePath = GetConfigFilePath();
            string? directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            ReplaceFile(filePath, encrypted);

            try { File.SetAttributes(filePath, FileAttributes.Hidden | FileAttributes.System); } catch { }
        }

        internal static void WriteConfigForTest(DatabaseConfig config) => WriteEncrypted(config);

        /// <summary>
        /// بصمة التحقق بتاريخ ثابت الصيغة (InvariantCulture) لا يتأثر بثقافة الجهاز
        /// </summary>
        private static string GenerateValidationHash(DatabaseConfig config)
        {
            string date = config.ConfiguredAt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return HashOf(config, date);
        }

        private static string HashOf(DatabaseConfig config, string date)
        {
            string data = $"{config.DatabaseType}|{config.ServerIP ?? ""}|{date}|i365POS_SALT";
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data));
            return Convert.ToBase64String(hash);
        }

        private static bool MatchesLegacyHash(DatabaseConfig config)
        {
            foreach (string date in LegacyDateForms(config.ConfiguredAt))
            {
                if (config.ValidationHash == HashOf(config, date))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// صيغ التاريخ التي قد تكون البصمات القديمة كُتبت بها:
        /// صيغة الثقافة الحالية ثم تقاويم غير ميلادية شائعة.
        /// </summary>
        private static IEnumerable<string> LegacyDateForms(DateTime date)
        {
            yield return date.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);

            Calendar[] calendars =
            {
                new UmAlQuraCalendar(),
                new HijriCalendar(),
                new PersianCalendar(),
                new ThaiBuddhistCalendar(),
            };

            foreach (Calendar calendar in calendars)
            {
                string? form = null;
                try
                {
                    form = $"{calendar.GetYear(date):D4}-{calendar.GetMonth(date):D2}-{calendar.GetDayOfMonth(date):D2}";
                }
                catch (ArgumentOutOfRangeException)
                {
                    // التاريخ خارج نطاق هذا التقويم
                }

                if (form != null)
                    yield return form;
            }
        }

        private static readonly byte[] EncryptionKey = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
        private static readonly byte[] EncryptionIV = Encoding.UTF8.GetBytes("REPLACE_16B_IV!!");
    }

    /// <summary>
    /// إصدار النسخة المثبّتة (Single / Network / Full) — يُحدَّد مرة واحدة ويُحفظ.
    /// </summary>
    public static class EditionInfo
    {
        private static Edition? _cached;

        /// <summary>الإصدار الحالي.</summary>
        public static Edition Current
        {
            get
            {
                if (_cached.HasValue) return _cached.Value;
                _cached = Detect();
                return _cached.Value;
            }
        }

        /// <summary>
        /// هل النسخة مخففة (Single أو Network، أي ليست Full)
        /// </summary>
        public static bool IsLean => Current != Edition.Full;

        private static Edition Detect()
        {
            try
            {
                // النية الصريحة أولاً: ملف edition.txt بجانب البرنامج
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string editionFile = Path.Combine(exeDir, "edition.txt");
                if (File.Exists(editionFile))
                {
                    string content = File.ReadAllText(editionFile).Trim().ToLowerInvariant();
                    if (content == "network") return Edition.Network;
                    if (content == "single") return Edition.Single;
                    if (content == "full") return Edition.Full;
                }

                // بلا edition.txt (نسخ سابقة): وجود المفعّل = النسخة الكاملة؛ غيابه = Single
                string p = Path.Combine(exeDir, "Activator-pack", "Activator.exe");
                return File.Exists(p) ? Edition.Full : Edition.Single;
            }
            catch
            {
                return Edition.Full;
            }
        }
    }

    /// <summary>
    /// يختار مسار الاتصال بالخادم: العنوان الأساسي على الشبكة المحلية، أو العنوان
    /// الاحتياطي (VPN) المذكور في vpn-fallback.txt عند تعذّر الأساسي، مع مراقبة
    /// دورية تبدّل بينهما.
    /// </summary>
    internal static class ServerRouteResolver
    {
        private const string FallbackFileName = "vpn-fallback.txt";
        private const int SqlPort = 1433;

        // مهلة الفحص الأول للمسار الأساسي، ومهلة أطول للاحتياطي
        private const int PrimaryProbeMs = 1200;
        private const int FallbackProbeMs = 4000;

        // المراقبة الدورية: الفترة ومهلة فحص الأساسي وعدد الإخفاقات قبل التحول إلى VPN
        private const int WatchIntervalMs = 5000;
        private const int WatchProbeMs = 900;
        private const int LanFailuresBeforeVpn = 2;

        // مهلة أطول لفحص VPN لأن الاتصال عبره أبطأ
        private const int VpnWatchProbeMs = 3000;
        private const int VpnFailuresBeforeDown = 2;

        public const string RouteLocal = "محلي";
        public const string RouteVpn = "VPN";
        public const string RouteDown = "منقطع";

        // الحالة — محمية بقفل واحد (Gate)
        private static string? _primary;
        private static string? _fallback;
        private static string? _current;
        private static int _lanFailures;
        private static int _vpnFailures;

        private static System.Threading.Timer? _watchdog;
        private static readonly object Gate = new();

        // ============ للاختبارات فقط ============
        // فحص بديل يتجاوز فتح المقابس الفعلية
        internal static Func<string, int, bool>? ProbeHook;

        internal static void ConfigureForTest(string? primary, string? fallback, string route, string host)
        {
            lock (Gate)
            {
                _primary = primary;
                _fallback = fallback;
                _current = host;
                ActiveRouteName = route;
                _lanFailures = 0;
                _vpnFailures = 0;
            }
        }

        internal static void TickForTest() => Tick();

        internal static void ResetForTest()
        {
            lock (Gate)
            {
                _watchdog?.Dispose();
                _watchdog = null;
                _primary = null;
                _fallback = null;
                _current = null;
                ActiveRouteName = null;
                _lanFailures = 0;
                _vpnFailures = 0;
                ProbeHook = null;
            }
        }

        /// <summary>
        /// اسم المسار الحالي: RouteLocal أو RouteVpn أو RouteDown.
        /// </summary>
        public static string? ActiveRouteName { get; private set; }

        /// <summary>عنوان الـ SQL الحالي (للتشخيص والعرض).</summary>
        public static string? ActiveHost
        {
            get { lock (Gate) return _current; }
        }

        /// <summary>هل لدى التثبيت مسار احتياطي مُهيّأ.</summary>
        public static bool IsFailoverEnabled
        {
            get { lock (Gate) return !string.IsNullOrWhiteSpace(_fallback); }
        }

        /// <summary>
        /// يُطلق عند تغيّر المسار، ويحمل اسم المسار الجديد.
        /// </summary>
        public static event Action<string>? RouteChanged;

        /// <summary>
        /// فحص TCP فعلي للعنوان الحالي.
        /// </summary>
        public static bool IsServerReachable(int timeoutMs = 1500)
        {
            string? host = ActiveHost;
            return !string.IsNullOrWhiteSpace(host) && ProbeTcp(host, timeoutMs);
        }

        /// <summary>
        /// يحدد العنوان الذي يُتصل به. بلا عنوان احتياطي يُعاد العنوان الأساسي كما هو.
        /// </summary>
        public static string Resolve(string primaryIp)
        {
            if (string.IsNullOrWhiteSpace(primaryIp)) return primaryIp;

            lock (Gate)
            {
                // المسار محسوم مسبقاً لهذا العنوان
                if (_current != null && _primary == primaryIp) return _current;

                string? fallback = ReadFallbackIp();
                if (string.IsNullOrWhiteSpace(fallback)
                    || string.Equals(fallback, primaryIp, StringComparison.OrdinalIgnoreCase))
                {
                    _primary = primaryIp;
                    _fallback = null;
                    ActiveRouteName = RouteLocal;
                    return _current = primaryIp;
                }

                _primary = primaryIp;
                _fallback = fallback;

                if (ProbeTcp(primaryIp, PrimaryProbeMs))
                {
                    ActiveRouteName = RouteLocal;
                    _current = primaryIp;
                }
                else if (ProbeTcp(fallback, FallbackProbeMs))
                {
                    // الأساسي متعذّر والاحتياطي متاح ⇒ ننتقل إليه مباشرة
                    ActiveRouteName = RouteVpn;
                    _current = fallback;
                    _lanFailures = LanFailuresBeforeVpn;
                }
                else
                {
                    ActiveRouteName = RouteDown;
                    _current = primaryIp;
                }

                StartWatchdog();
                return _current;
            }
        }

        private static void StartWatchdog()
        {
            if (_watchdog != null) return;
            if (string.IsNullOrWhiteSpace(_fallback)) return; // لا احتياطي ⇒ لا مراقبة
            _watchdog = new System.Threading.Timer(_ => Tick(), null, WatchIntervalMs, WatchIntervalMs);
        }

        private static void Tick()
        {
            string primary, fallback, current;
            lock (Gate)
            {
                if (string.IsNullOrWhiteSpace(_primary) || string.IsNullOrWhiteSpace(_fallback)) return;
                primary = _primary;
                fallback = _fallback;
                current = ActiveRouteName ?? RouteDown;
            }

            string route, host;
            if (ProbeTcp(primary, WatchProbeMs))
            {
                // الأساسي متاح ⇒ نعود إليه فوراً ونصفّر العدادات
                route = RouteLocal;
                host = primary;
                lock (Gate) { _lanFailures = 0; _vpnFailures = 0; }
            }
            else
            {
                int lanFailures;
                lock (Gate) { lanFailures = ++_lanFailures; }
                // إخفاق واحد على المسار المحلي لا يكفي للتحول — ننتظر الدورة التالية
                if (lanFailures < LanFailuresBeforeVpn && current == RouteLocal)
                {
                    return;
                }

                if (ProbeTcp(fallback, VpnWatchProbeMs))
                {
                    route = RouteVpn;
                    host = fallback;
                    lock (Gate) { _vpnFailures = 0; }
                }
                else
                {
                    int vpnFailures;
                    lock (Gate) { vpnFailures = ++_vpnFailures; }
                    // وكذلك على VPN: إخفاق واحد لا يكفي لإعلان الانقطاع
                    if (vpnFailures < VpnFailuresBeforeDown && current == RouteVpn)
                    {
                        return;
                    }

                    route = RouteDown;
                    lock (Gate) { host = _current ?? primary; }
                }
            }

            bool changed;
            lock (Gate)
            {
                changed = ActiveRouteName != route || _current != host;
                ActiveRouteName = route;
                _current = host;
            }

            // نسجّل ونبلّغ عند التحول فقط — لا في كل دورة
            if (changed)
            {
                try { pos_app.Shared.Services.StartupLog.Write($"تحوّل مسار الاتصال → {route} ({host})"); } catch { }
                try { RouteChanged?.Invoke(route); } catch { }
            }
        }

        private static string? ReadFallbackIp()
        {
            try
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FallbackFileName);
                if (!File.Exists(path)) return null;
                foreach (var raw in File.ReadAllLines(path))
                {
                    var l = raw.Trim();
                    if (l.Length > 0 && !l.StartsWith("#")) return l;
                }
                return null;
            }
            catch { return null; }
        }

        private static bool ProbeTcp(string host, int timeoutMs)
        {
            var hook = ProbeHook;
            if (hook != null) return hook(host, timeoutMs);

            try
            {
                using var client = new System.Net.Sockets.TcpClient();
                var connect = client.ConnectAsync(host, SqlPort);
                // ملاحظة استثناء الاتصال المتأخر حتى لا يبقى غير مُلاحظ
                _ = connect.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return connect.Wait(timeoutMs) && client.Connected;
            }
            catch { return false; }
        }
    }

    /// <summary>
    /// أوضاع التشغيل / Deployment Modes.
    /// </summary>
    public static class DeploymentMode
    {
        /// <summary>جهاز واحد بقاعدة SQLite محلية</summary>
        public const string SinglePc = "SinglePc";

        /// <summary>جهاز الخادم الذي يستضيف قاعدة البيانات</summary>
        public const string Server = "Server";

        /// <summary>جهاز العميل على الشبكة يتصل بخادم محدد</summary>
        public const string Cashier = "Cashier";

        /// <summary>
        /// The configured mode as the edition word the licence side uses: "server" for the server,
        /// "client" for a cashier, and "single" otherwise or when the config can't be read.
        /// </summary>
        public static string Current()
        {
            try
            {
                var mode = DatabaseConfigManager.GetCurrentMode();
                if (mode == Server) return "server";
                if (mode == Cashier) return "client";
            }
            catch { }
            return "single";
        }
    }

    /// <summary>
    /// إصدارات النسخة
    /// </summary>
    public enum Edition
    {
        Single,
        Network,
        Full,
    }

    /// <summary>
    /// The database choice of this PC, stored encrypted in dbconfig.dat as JSON with the default
    /// System.Text.Json member names. ValidationHash covers DatabaseType, ServerIP and the day of
    /// ConfiguredAt, so a hand-edited file is refused.
    /// </summary>
    public class DatabaseConfig
    {
        /// <summary>"SQLite" or "SqlServer".</summary>
        public string DatabaseType { get; set; } = string.Empty;

        /// <summary>DeploymentMode.SinglePc, Server or Cashier; null in files written before modes existed.</summary>
        public string? Mode { get; set; }

        /// <summary>Address of the SQL Server machine (SqlServer only).</summary>
        public string? ServerIP { get; set; }

        /// <summary>SQL login password and instance chosen when the server was prepared or joined.</summary>
        public string? SqlPassword { get; set; }
        public string? SqlInstance { get; set; }

        /// <summary>Id of the shop database this PC belongs to.</summary>
        public string? ShopDbGuid { get; set; }

        /// <summary>Key of the WhatsApp service handed from the server to a cashier.</summary>
        public string? WhatsAppApiKey { get; set; }

        /// <summary>The licence's parent shop slug handed on at join time.</summary>
        public string? ParentSlug { get; set; }

        public DateTime ConfiguredAt { get; set; }
        public bool IsConfigured { get; set; }
        public string? ValidationHash { get; set; }
    }
}
