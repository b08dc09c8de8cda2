/*
 * Owner command-line tool run through the self-test runner: it unwraps a database key file with a
 * PEM private key via DbKeyEscrow and writes the result to a file.
 */
using System.IO;
using pos_app.Shared.Diagnostics;

namespace pos_app.Shared.Services;

/// <summary>
/// أداة المالك: فكّ ملفّ مفتاح قاعدة البيانات بالمفتاح الخاص وكتابة الناتج إلى ملف.
/// الاستخدام: --db-key-rescue &lt;db.key&gt; &lt;private.pem&gt; &lt;out&gt;
/// </summary>
internal static class DbKeyRescue
{
    [SelfTest("--db-key-rescue", Tool = true, Title = "أداة المالك: إنقاذ مفتاح قاعدة جهازٍ تعطّل")]
    public static bool RunSelfTest(SelfTestContext ctx)
    {
        int i = Array.FindIndex(ctx.Args, a =>
            string.Equals(a, "--db-key-rescue", StringComparison.OrdinalIgnoreCase));
        // The flag needs three arguments after it; for "--db-key-rescue a.key b.pem out", i is 0
        // and Length 4 passes.
        if (i < 0 || ctx.Args.Length < i + 4)
        {
            ctx.Check("الاستعمال: --db-key-rescue <db.key> <private.pem> <out>", false, null);
            return false;
        }
        var key = DbKeyEscrow.Unwrap(File.ReadAllText(ctx.Args[i + 1]), File.ReadAllText(ctx.Args[i + 2]));
        ctx.Check("فُتح ملف المفتاح", key != null, null);
        // A null unwrap result counts as failure, and no output file is written.
        if (key == null) return false;
        File.WriteAllText(ctx.Args[i + 3], key);
        return true;
    }
}
