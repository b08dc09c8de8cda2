/*
 * Two views of the WhatsApp service: its reported run state, and the cause given when it is
 * silent.
 */
namespace pos_app.Shared.Services
{
    public enum WhatsAppServiceState { Unknown, NotInstalled, Stopped, Starting, Running }

    /// <summary>Why the WhatsApp service is silent — each root cause has its own message.</summary>
    public enum WhatsAppSilence { None, NotInstalled, Stopped, Starting, NotResponding, KeyRefused, ServerUnreachable, NoKey }
}
