/*
 * Turns values read from a SQLite row into .NET values that match a target column's type, builds
 * typed SqlParameters for them, and gives tests scoped overrides of the shared PosDeviceKey state.
 * A caller describes each target column with TargetColumn and makes its parameter with
 * NewParameter. It converts the raw value with ToTarget and then passes the result through
 * NullAllowedForSyncLog, so the substitute only ever sees an already converted DBNull.
 * NewParameter and ToTarget accept the same type names, and both throw NotSupportedException for
 * any other. TestShopKey and NoKey save PosDeviceKey's three statics when created and write them
 * back on Dispose.
 */
using Microsoft.Data.SqlClient;
using pos_app.Shared.Services;

namespace pos_app.Data.Upgrade;

/// <summary>عمود كما يصفه هيكل الهدف.</summary>
internal sealed record TargetColumn(string Name, string Type, int Scale, bool IsIdentity);

/// <summary>تحويل القيم بين SQLite والهدف.</summary>
internal static class MigrationValues
{
    /// <summary>
    /// Keys are lowercase type names exactly as TargetColumn carries them, and the lookup is
    /// case-sensitive, so "INT" is not found. Binary and image share VarBinary. Every text type,
    /// including the non-Unicode varchar, char and text, is sent as NVarChar.
    /// </summary>
    private static readonly Dictionary<string, System.Data.SqlDbType> ParameterTypes =
        new()
        {
            ["decimal"] = System.Data.SqlDbType.Decimal,
            ["numeric"] = System.Data.SqlDbType.Decimal,
            ["money"] = System.Data.SqlDbType.Money,
            ["smallmoney"] = System.Data.SqlDbType.SmallMoney,
            ["float"] = System.Data.SqlDbType.Float,
            ["real"] = System.Data.SqlDbType.Real,
            ["bit"] = System.Data.SqlDbType.Bit,
            ["bigint"] = System.Data.SqlDbType.BigInt,
            ["int"] = System.Data.SqlDbType.Int,
            ["smallint"] = System.Data.SqlDbType.SmallInt,
            ["tinyint"] = System.Data.SqlDbType.TinyInt,
            ["datetime2"] = System.Data.SqlDbType.DateTime2,
            ["datetime"] = System.Data.SqlDbType.DateTime,
            ["smalldatetime"] = System.Data.SqlDbType.SmallDateTime,
            ["date"] = System.Data.SqlDbType.Date,
            ["time"] = System.Data.SqlDbType.Time,
            ["datetimeoffset"] = System.Data.SqlDbType.DateTimeOffset,
            ["uniqueidentifier"] = System.Data.SqlDbType.UniqueIdentifier,
            ["varbinary"] = System.Data.SqlDbType.VarBinary,
            ["binary"] = System.Data.SqlDbType.VarBinary,
            ["image"] = System.Data.SqlDbType.VarBinary,
            ["nvarchar"] = System.Data.SqlDbType.NVarChar,
            ["nchar"] = System.Data.SqlDbType.NVarChar,
            ["ntext"] = System.Data.SqlDbType.NVarChar,
            ["varchar"] = System.Data.SqlDbType.NVarChar,
            ["char"] = System.Data.SqlDbType.NVarChar,
            ["text"] = System.Data.SqlDbType.NVarChar,
        };

    public static bool IsMoney(TargetColumn column) => column.Type is
        "decimal" or "numeric" or "money" or "smallmoney";

    public static bool IsFloat(TargetColumn column) => column.Type is "float" or "real";

    private static bool IsText(TargetColumn column) => column.Type is
        "nvarchar" or "nchar" or "ntext" or "varchar" or "char" or "text";

    public static SqlParameter NewParameter(string name, TargetColumn column)
    {
        // An unknown type fails here before any value is converted; for example "xml" throws
        // NotSupportedException.
        if (!ParameterTypes.TryGetValue(column.Type, out var type))
            throw new NotSupportedException($"نوع عمود غير معروف: {column.Type}");

        var parameter = new SqlParameter(name, type);
        if (type == System.Data.SqlDbType.Decimal)
        {
            // Precision is fixed at the maximum of 38 and only the scale follows the column, so a
            // column with Scale 2 gets a decimal(38,2) parameter.
            parameter.Precision = 38;
            parameter.Scale = (byte)column.Scale;
        }
        else if (type is System.Data.SqlDbType.Time or System.Data.SqlDbType.DateTime2
                 or System.Data.SqlDbType.DateTimeOffset)
        {
            // Seven fractional digits is the finest these types store, so time values are not cut
            // to a coarser scale by the parameter.
            parameter.Scale = 7;
        }
        return parameter;
    }

    /// <summary>
    /// يعوّض الفراغ في أعمدة MobileSyncLog غير القابلة للفراغ عند الهدف:
    /// SaleId بصفر و InvoiceNumber بنصّ فارغ.
    /// </summary>
    public static object NullAllowedForSyncLog(object converted, string table, TargetColumn column)
    {
        // Only a null converted value in the MobileSyncLog table, matched case-insensitively, is
        // changed. Every other value, including non-null values in that table, comes back as
        // passed.
        if (converted is not DBNull || !table.Equals("MobileSyncLog", StringComparison.OrdinalIgnoreCase))
            return converted;
        if (column.Name.Equals("SaleId", StringComparison.OrdinalIgnoreCase))
            return 0;
        if (column.Name.Equals("InvoiceNumber", StringComparison.OrdinalIgnoreCase))
            return string.Empty;
        return converted;
    }

    /// <summary>قيمة SQLite → النوع .NET للعمود (DBNull للفارغ، واستثناء إن تعذّر التحويل).</summary>
    public static object ToTarget(object? value, TargetColumn column)
    {
        // Both C# null and DBNull become DBNull.Value, the form a SqlParameter needs for SQL NULL.
        if (value is null || value is DBNull) return DBNull.Value;

        // الأعمدة النصّية تحتفظ حرفياً بما خزّنه SQLite، بلا تحويل إلى ثقافة العرض.
        if (IsText(column))
        {
            // قيمة ثنائية في عمود نصّي لا تُحوَّل إلى نصّ؛ الفشل أفضل من نصّ لا معنى له.
            if (value is byte[]) throw new FormatException("قيمة ثنائية في عمود نصّي");
            return value as string ?? Convert.ToString(value,
                System.Globalization.CultureInfo.InvariantCulture)!;
        }

        var text = value as string;
        // Outside text columns, a blank or whitespace-only string counts as missing, so "  " in an
        // int column becomes NULL rather than a parse error. Text columns have already returned,
        // so they keep such strings.
        if (text is not null && string.IsNullOrWhiteSpace(text)) return DBNull.Value;

        // Money types round half away from zero to the column scale: "12.345" with Scale 2 gives
        // 12.35, where banker's rounding would give 12.34. Narrow integers go through long and a
        // checked cast, so 300 in a tinyint column throws OverflowException instead of wrapping to
        // 44.
        return column.Type switch
        {
            // النصوص تُقرأ بالثقافة الثابتة؛ والثنائية تأتي BLOB أو نصّ base64.
            "decimal" or "numeric" or "money" or "smallmoney" => Math.Round(
                ToDecimal(value), column.Scale, MidpointRounding.AwayFromZero),
            "float" => ToDouble(value),
            "real" => (float)ToDouble(value),
            "bit" => ToBool(value),
            "bigint" => ToLong(value),
            "int" => checked((int)ToLong(value)),
            "smallint" => checked((short)ToLong(value)),
            "tinyint" => checked((byte)ToLong(value)),
            "date" or "datetime" or "datetime2" or "smalldatetime" =>
                DateTime.Parse(Text(text, value),
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AllowWhiteSpaces |
                        System.Globalization.DateTimeStyles.RoundtripKind),
            "datetimeoffset" => DateTimeOffset.Parse(Text(text, value),
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces |
                    System.Globalization.DateTimeStyles.RoundtripKind),
            "time" => TimeSpan.Parse(Text(text, value),
                System.Globalization.CultureInfo.InvariantCulture),
            "uniqueidentifier" => value is byte[] guidBytes ? new Guid(guidBytes)
                : Guid.Parse(Text(text, value)),
            "image" or "binary" or "varbinary" => value switch
            {
                byte[] raw => raw,
                _ => Convert.FromBase64String(Text(text, value)),
            },
            _ => throw new NotSupportedException($"نوع عمود غير معروف: {column.Type}"),
        };
    }

    /// <summary>
    /// The date, time, GUID and base64 branches need text, so a long or double reaching them fails
    /// here with a FormatException naming its runtime type.
    /// </summary>
    private static string Text(string? text, object value) => text
        ?? throw new FormatException($"قيمة من نوع {value.GetType().Name} حيث يُنتظر نصّ");

    /// <summary>
    /// Doubles go through Convert.ToDecimal, which keeps at most 15 significant digits.
    /// NumberStyles.Float accepts exponents, so "1.5E2" reads as 150.
    /// </summary>
    private static decimal ToDecimal(object value) => value switch
    {
        string s => decimal.Parse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture),
        long l => l,
        double d => Convert.ToDecimal(d),
        _ => throw new FormatException($"قيمة من نوع {value.GetType().Name} في عمود مالي"),
    };

    private static double ToDouble(object value) => value switch
    {
        string s => double.Parse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture),
        long l => l,
        double d => d,
        _ => throw new FormatException($"قيمة من نوع {value.GetType().Name} في عمود عددي"),
    };

    /// <summary>
    /// A double is accepted only when it is whole, so 5.0 gives 5 and 5.5 throws FormatException. A
    /// whole double beyond long range throws OverflowException from the checked cast.
    /// </summary>
    private static long ToLong(object value) => value switch
    {
        string s => long.Parse(s, System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture),
        long l => l,
        double d when d == Math.Floor(d) => checked((long)d),
        _ => throw new FormatException($"قيمة {value} في عمود صحيح"),
    };

    /// <summary>
    /// Numbers map by zero versus non-zero, so 2 is true. Strings are trimmed and accept only 1, 0,
    /// true or false in any case, so " TRUE " is true and "yes" throws.
    /// </summary>
    private static bool ToBool(object value) => value switch
    {
        long l => l != 0,
        double d => d != 0,
        string s when s.Trim() is "1" ||
                      s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase) => true,
        string s when s.Trim() is "0" ||
                      s.Trim().Equals("false", StringComparison.OrdinalIgnoreCase) => false,
        _ => throw new FormatException($"قيمة {value} في عمود نعم/لا"),
    };
}

/// <summary>
/// يضبط مفتاح المحل للاختبار ويعيد الحالة السابقة عند Dispose.
/// </summary>
internal sealed class TestShopKey : IDisposable
{
    /// <summary>
    /// This is the store state captured before the constructor overwrites it, so Dispose puts back
    /// exactly what was there.
    /// </summary>
    private readonly bool _prevLoaded;
    private readonly bool _prevDisabled;
    private readonly string? _prevKey;

    public string KeyHex { get; }

    /// <summary>
    /// Marks the store as loaded and enabled with the given key, so code under test behaves as if a
    /// key had been read.
    /// </summary>
    private TestShopKey(string keyHex)
    {
        KeyHex = keyHex;
        _prevLoaded = PosDeviceKey._seeded;
        _prevKey = PosDeviceKey._keyHex;
        _prevDisabled = PosDeviceKey._migrationFailed;
        PosDeviceKey._keyHex = keyHex;
        PosDeviceKey._migrationFailed = false;
        PosDeviceKey._seeded = true;
    }

    /// <summary>
    /// Thirty-two random bytes become a 64-character lowercase hex key that differs on each call.
    /// </summary>
    public static TestShopKey UseRandom() =>
        new(Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator
                .GetBytes(32)).ToLowerInvariant());

    /// <summary>
    /// Surrounding whitespace is removed, so "ab12 " is stored as "ab12".
    /// </summary>
    public static TestShopKey Use(string keyHex) => new(keyHex.Trim());

    /// <summary>المحل غير المهيأ: لا مفتاح.</summary>
    public static IDisposable UseNone() => new NoKey();

    /// <summary>
    /// Each instance restores only what it saw, so nested scopes come out right only when they are
    /// disposed in reverse order of creation, as nested using blocks do.
    /// </summary>
    public void Dispose()
    {
        PosDeviceKey._keyHex = _prevKey;
        PosDeviceKey._migrationFailed = _prevDisabled;
        PosDeviceKey._seeded = _prevLoaded;
    }

    private sealed class NoKey : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these read the state before NoKey
        /// clears the key.
        /// </summary>
        private readonly bool _prevLoaded = PosDeviceKey._seeded;
        private readonly bool _prevDisabled = PosDeviceKey._migrationFailed;
        private readonly string? _prevKey = PosDeviceKey._keyHex;

        public NoKey()
        {
            // The store looks loaded and enabled but holds no key.
            PosDeviceKey._keyHex = null;
            PosDeviceKey._migrationFailed = false;
            PosDeviceKey._seeded = true;
        }

        public void Dispose()
        {
            PosDeviceKey._keyHex = _prevKey;
            PosDeviceKey._migrationFailed = _prevDisabled;
            PosDeviceKey._seeded = _prevLoaded;
        }
    }
}
