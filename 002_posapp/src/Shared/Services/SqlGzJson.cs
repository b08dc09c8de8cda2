/*
 * Runs one raw SQL query through a DbContext's connection and reads only the first row, where each
 * column is gzip-compressed UTF-16 text. QueryCompressedBlobsAsync repeats QueryOnceAsync when
 * ReadRetryPolicy and TransientSqlFailure allow it. QueryCompressedCellsAsync decompresses those
 * blobs into strings that Parse turns into lists. ParseGz deserializes a blob straight from the
 * compressed bytes. Both parsers return an empty list for empty input.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Data;
using System.Data.Common;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using pos_app.Data;
using Microsoft.EntityFrameworkCore;

namespace pos_app.Shared.Services;

/// <summary>
/// جَلبُ القوائم دفعةً واحدة: الاستعلام يُعيد صفّاً واحداً كلُّ خليةٍ فيه مضغوطة بـ gzip
/// لنصٍّ بترميز Encoding.Unicode. القراءة تُعاد عند العطل العابر.
/// </summary>
internal static class SqlGzJson
{
    /// <summary>
    /// Shared options that match JSON property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    /// <summary>استعلامٌ يُعيد خلايا gzip-utf16؛ تُفكُّ كلٌّ منها إلى نصٍّ بترتيب الأعمدة.</summary>
    public static async Task<string[]> QueryCompressedCellsAsync(DbContext ctx, string sql,
        params (string Name, object Value)[] parameters)
    {
        var blobs = await QueryCompressedBlobsAsync(ctx, sql, parameters);
        var cells = new string[blobs.Length];

        for (int i = 0; i < blobs.Length; i++)
        {
            // A NULL column stays null, so each result position still matches its column position.
            if (blobs[i] is null) { cells[i] = null!; continue; }
            using var input = new MemoryStream(blobs[i]);
            using var gzip = new GZipStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            // The whole cell is decompressed into memory first; Encoding.Unicode then decodes it
            // as UTF-16 little-endian.
            await gzip.CopyToAsync(output);
            // GetBuffer تفادياً لنسخةٍ إضافيةٍ بقدر السلسلة.
            cells[i] = Encoding.Unicode.GetString(output.GetBuffer(), 0, (int)output.Length);
        }

        return cells;
    }

    /// <summary>استعلامٌ يُعيد خلايا ثنائيةً خامةً (بلا فكِّ).</summary>
    public static async Task<byte[][]> QueryCompressedBlobsAsync(DbContext ctx, string sql,
        params (string Name, object Value)[] parameters)
    {
        var conn = ctx.Database.GetDbConnection();
        // A connection that is already open belongs to the caller. It is used as is, and failures
        // on it are never retried.
        bool callerOwnsConnection = conn.State == ConnectionState.Open;
        var clock = Stopwatch.StartNew();
        int retries = 0;
        while (true)
        {
            // The filter catches only when this method opens the connection itself, no transaction
            // is active, ReadRetryPolicy still allows a try at this count and elapsed time, and
            // the error is transient. Any other exception propagates unchanged.
            try { return await QueryOnceAsync(ctx, conn, sql, parameters); }
            catch (Exception ex) when (!callerOwnsConnection
                && ctx.Database.CurrentTransaction == null
                && ReadRetryPolicy.AllowsRetry(retries, clock.Elapsed) && TransientSqlFailure.IsTransient(ex))
            {
                ReadRetryPolicy.NoteRetry("قراءة مضغوطة", ex, retries + 1);
                ReadRetryPolicy.DiscardPooledConnections(conn);
                await Task.Delay(ReadRetryPolicy.DelayBefore(retries + 1));
            }
            // Reached only after a caught failure, since success returns. For example, the first
            // failure notes attempt 1 and waits DelayBefore(1), and then retries becomes 1.
            retries++;
        }
    }

    private static async Task<byte[][]> QueryOnceAsync(DbContext ctx, DbConnection conn, string sql,
        (string Name, object Value)[] parameters)
    {
        bool ownsConnection = false;
        DbCommand? cmd = null;

        try
        {
            if (conn.State != ConnectionState.Open)
            {
                await ctx.Database.OpenConnectionAsync();
                ownsConnection = true;
            }

            cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            // The timeout is in seconds and applies to each attempt separately.
            cmd.CommandTimeout = 180;

            // A ready DbParameter is renamed and attached as is, while plain values are wrapped
            // and null is sent as DBNull. Clearing the parameters in finally lets a retry attach
            // the same DbParameter objects again.
            foreach (var (name, value) in parameters)
            {
                if (value is DbParameter dbParam)
                {
                    dbParam.ParameterName = name;
                    cmd.Parameters.Add(dbParam);
                }
                else
                {
                    var p = cmd.CreateParameter();
                    p.ParameterName = name;
                    p.Value = value ?? DBNull.Value;
                    cmd.Parameters.Add(p);
                }
            }

            using var reader = await cmd.ExecuteReaderAsync();
            // A query that returns no row yields an empty array, not an array of nulls.
            if (!await reader.ReadAsync()) return [];

            var blobs = new byte[reader.FieldCount][];
            // Each column must be binary or NULL; any other type fails the byte[] cast.
            for (int i = 0; i < reader.FieldCount; i++)
                blobs[i] = reader.IsDBNull(i) ? null! : (byte[])reader.GetValue(i);
            return blobs;
        }
        finally
        {
            // تُفرَّغ المعاملات قبل التخلّص من الأمر.
            if (cmd != null) { try { cmd.Parameters.Clear(); } catch { } cmd.Dispose(); }
            // يُغلق الاتصال فقط إن فُتح هنا.
            if (ownsConnection)
            {
                // Errors while closing are swallowed so they do not replace the query's result or
                // its exception.
                try { await ctx.Database.CloseConnectionAsync(); } catch { }
            }
        }
    }

    /// <summary>فكُّ قائمةٍ من نصّ JSON.</summary>
    public static List<T> Parse<T>(string json)
        => string.IsNullOrEmpty(json)
            ? []
            : JsonSerializer.Deserialize<List<T>>(json, JsonOpts) ?? [];

    /// <summary>فكّ قائمةٍ مباشرةً من بايتات gzip — بلا المرور على السلسلة.</summary>
    public static List<T> ParseGz<T>(byte[] gz)
    {
        // Null or zero-length input returns an empty list without touching the decompressor.
        if (gz is not { Length: > 0 }) return [];
        using var raw = new MemoryStream(gz, writable: false);
        using var gzip = new GZipStream(raw, CompressionMode.Decompress);
        // Converts the UTF-16 text to UTF-8 as it is read, because JsonSerializer reads streams as
        // UTF-8.
        using var utf8 = Encoding.CreateTranscodingStream(gzip, Encoding.Unicode, Encoding.UTF8);
        return JsonSerializer.Deserialize<List<T>>(utf8, JsonOpts) ?? [];
    }
}
