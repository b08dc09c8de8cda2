/*
 * Reads whether login is enabled and whether any password exists, all within a timeout, then turns
 * that into a startup choice. The reads run through StartupLog.RunWithTimeout with null as the
 * final argument. Decide maps a null requirement to Unreadable, and the title, message and button
 * texts here serve that case.
 */
using System.Threading.Tasks;

namespace pos_app.Shared.Services;

public static class LoginRequirementGate
{
    public const int DefaultTimeoutMs = 20000;

    public const string UnreadableTitle =
        "تعذّر التحقّق من الدخول - المنارة POS";

    public const string UnreadableMessage =
        "تعذّر الوصول إلى قاعدة البيانات للتحقّق من إعداد تسجيل الدخول.\n\n"
        + "لن يُفتح البرنامج بلا تسجيل دخول حمايةً لصلاحيات المدير.\n"
        + "تأكّد من تشغيل جهاز الخادم والشبكة ثم أعد المحاولة.\n\n"
        + "هل تريد إعادة المحاولة، أم إغلاق البرنامج؟";

    public const string RetryText = "إعادة المحاولة";

    public const string CloseText = "إغلاق البرنامج";

    public readonly record struct Requirement(bool Enabled, bool HasPasswords);

    public static Requirement? Read(
        Func<Task<bool>> loginEnabled,
        Func<Task<bool>> hasAdminPassword,
        Func<Task<bool>> hasEmployeePasswords,
        int timeoutMs = DefaultTimeoutMs)
    {
        return StartupLog.RunWithTimeout<Requirement?>(
            "LoginRequirement",
            () =>
            {
                // Each async check runs on the thread pool and is waited for synchronously.
                var enabled = Task.Run(loginEnabled).GetAwaiter().GetResult();
                // Starts true so that, with login off, HasPasswords is true.
                var hasAny = true;
                if (enabled)
                {
                    // The password checks run only when login is enabled; either kind of password
                    // is enough.
                    var admin = Task.Run(hasAdminPassword).GetAwaiter().GetResult();
                    var employees = Task.Run(hasEmployeePasswords).GetAwaiter().GetResult();
                    hasAny = admin || employees;
                }
                return new Requirement(enabled, hasAny);
            },
            timeoutMs,
            null);
    }

    /// <summary>
    /// Passes the user service's three checks as the functions.
    /// </summary>
    public static Requirement? Read(IUserService users, int timeoutMs = DefaultTimeoutMs)
    {
        return Read(
            users.GetLoginEnabledAsync,
            users.HasAdminPasswordAsync,
            users.HasEmployeesWithPasswordsAsync,
            timeoutMs);
    }

    /// <summary>
    /// Null gives Unreadable, disabled gives NoLogin, enabled with a password gives ShowLogin, and
    /// enabled without any gives NoPasswordsYet.
    /// </summary>
    public static LoginStartup Decide(Requirement? requirement)
    {
        if (requirement is null)
        {
            return LoginStartup.Unreadable;
        }
        if (!requirement.Value.Enabled)
        {
            return LoginStartup.NoLogin;
        }
        return requirement.Value.HasPasswords
            ? LoginStartup.ShowLogin
            : LoginStartup.NoPasswordsYet;
    }
}
