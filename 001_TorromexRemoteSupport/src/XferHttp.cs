using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Torromex.RemoteSupport
{
    /// <summary>توكن نقلٍ من /start: صالحٌ لهذا النقل وحده حتى Exp (ثوانٍ يونكس).</summary>
    internal sealed class XferGrant
    {
        public string Xid;
        public string Token;
        public long Exp;
    }

    /// <summary>
    /// طلبات النقل إلى الخادم: بدء النقل، وتحويل ردود الخادم إلى أنواع الخطأ.
    /// 404 is "absent" (null); 401/403 Auth; 410 Ended; 408, 429, 5xx and network errors Retry;
    /// anything else Bad.
    /// </summary>
    internal static class XferHttp
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        /// <summary>يسكّ توكن نقلٍ من تذكرة الجلسة: <c>POST /api/support/xfer/start {xid?}</c>.</summary>
        public static XferGrant Start(string url, string sid, string ticket, string xid, CancellationToken ct, int ms)
        {
            var req = new Dictionary<string, object>();
            if (xid != null) req["xid"] = xid;
            int status;
            byte[] body = Exchange(HttpMethod.Post, Base(url) + "/api/support/xfer/start", sid, ticket,
                                   XferC.Utf8(req), "application/json", "start", ct, ms, out status);
            var o = XferC.ObjOf(body);
            string gx = Json.Str(o, "xid"), token = Json.Str(o, "token");
            long? exp = Json.Num(o, "exp");
            if (gx == null || !XferC.HexId.IsMatch(gx) || (xid != null && gx != xid) || token == null
                || !XferC.TokenRe.IsMatch(token) || exp == null)
                throw new XferStoreException(XferErrKind.Bad, status, "start");
            return new XferGrant { Xid = gx, Token = token, Exp = exp.Value };
        }

        internal static string Base(string url) { return url.TrimEnd('/'); }

        public static XferErrKind KindOf(int status)
        {
            if (status == 401 || status == 403) return XferErrKind.Auth;
            if (status == 410) return XferErrKind.Ended;
            if (status == 408 || status == 429 || status >= 500) return XferErrKind.Retry;
            return XferErrKind.Bad;
        }

        /// <summary>
        /// One request. The body on 2xx, null on 404, otherwise XferStoreException. The session id
        /// and the bearer travel in headers only.
        /// </summary>
        internal static byte[] Exchange(HttpMethod method, string url, string sid, string bearer, byte[] body,
                                        string type, string op, CancellationToken ct, int ms, out int status)
        {
            status = 0;
            var req = new HttpRequestMessage(method, url);
            req.Headers.ExpectContinue = false;
            req.Headers.Add("x-support-sid", sid);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            if (body != null)
            {
                req.Content = new ByteArrayContent(body);
                req.Content.Headers.ContentType = new MediaTypeHeaderValue(type);
            }
            using (req)
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(ms);
                try
                {
                    using (var resp = Client.SendAsync(req, HttpCompletionOption.ResponseContentRead, cts.Token).GetAwaiter().GetResult())
                    {
                        status = (int)resp.StatusCode;
                        if (status == 404) return null;
                        if (status < 200 || status > 299) throw new XferStoreException(KindOf(status), status, op);
                        return resp.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                    }
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
                // A timeout, a refused or dropped connection: worth another try.
                catch (Exception e) when (e is OperationCanceledException || e is HttpRequestException
                                          || e is WebException || e is IOException
                                          || e is System.Net.Sockets.SocketException)
                {
                    throw new XferStoreException(XferErrKind.Retry, 0, op);
                }
            }
        }
    }

    /// <summary>
    /// المخزن على الخادم: <c>GET|DELETE /api/support/xfer/&lt;xid&gt;</c> و
    /// <c>PUT|GET|DELETE /api/support/xfer/&lt;xid&gt;/&lt;name&gt;</c>.
    /// </summary>
    internal sealed class HttpXferStore : IXferStore
    {
        /// <summary>A chunk of 8 MiB on a slow line still fits.</summary>
        private const int CallMs = 300000;
        private readonly string _root;
        private readonly string _sid;
        private volatile string _token;

        /// <summary>Set when a fresh token is minted for the same transfer.</summary>
        public string Token { get { return _token; } set { _token = value; } }

        public HttpXferStore(string url, string sid, string xid, string token)
        {
            _root = XferHttp.Base(url) + "/api/support/xfer/" + xid;
            _sid = sid;
            _token = token;
            // Parallel chunk workers each need a connection of their own; small requests should
            // not wait on Nagle.
            var sp = ServicePointManager.FindServicePoint(new Uri(_root));
            sp.ConnectionLimit = Math.Max(sp.ConnectionLimit, 16);
            sp.UseNagleAlgorithm = false;
        }

        private byte[] Call(HttpMethod m, string name, byte[] body, string op, CancellationToken ct)
        {
            if (name != null && !XferC.ValidName(name)) throw new ArgumentException("name");
            int status;
            return XferHttp.Exchange(m, name == null ? _root : _root + "/" + name, _sid, _token, body,
                                     "application/octet-stream", op, ct, CallMs, out status);
        }

        public List<string> List(CancellationToken ct)
        {
            byte[] raw = Call(HttpMethod.Get, null, null, "list", ct);
            // 404: nothing stored for this transfer.
            if (raw == null) return new List<string>();
            var o = XferC.ObjOf(raw);
            object v;
            if (o != null && o.TryGetValue("names", out v) && v is IEnumerable && !(v is string))
                return ((IEnumerable)v).OfType<string>().ToList();
            throw new XferStoreException(XferErrKind.Bad, 200, "list");
        }

        public void Put(string name, byte[] data, CancellationToken ct)
        {
            if (Call(HttpMethod.Put, name, data, "put", ct) == null) throw new XferStoreException(XferErrKind.Bad, 404, "put");
        }

        public byte[] Get(string name, CancellationToken ct) { return Call(HttpMethod.Get, name, null, "get", ct); }

        public void Delete(string name, CancellationToken ct) { Call(HttpMethod.Delete, name, null, "delete", ct); }

        public void DeleteAll(CancellationToken ct) { Call(HttpMethod.Delete, null, null, "deleteall", ct); }
    }
}
