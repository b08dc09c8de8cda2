/*
 * Two decisions that the update and startup code pass around. The first is which build an update
 * installs: Sales, Purchases or All. The second is which start page the start window settles on
 * once startup is done.
 */
namespace pos_app.Shared.Services
{
    /// <summary>
    /// Which build the update installs.
    /// </summary>
    public enum PackagingAudience
    {
        Sales,

        Purchases,

        All,
    }

    /// <summary>
    /// Which start page to settle on after the startup picture is built. A
    /// decision — the start window acts on it.
    /// </summary>
    public enum LoginStartup
    {
        NoLogin,

        ShowLogin,

        /// <summary>No password is set yet anywhere — the first-run warning and create-a-password
        /// page.</summary>
        NoPasswordsYet,

        /// <summary>The user table could not be read at all.</summary>
        Unreadable,
    }
}
