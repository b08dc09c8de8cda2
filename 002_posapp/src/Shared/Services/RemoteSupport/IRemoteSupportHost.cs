/*
 * Internal interface over the service control manager calls the remote support agent needs: query
 * status, start with arguments, send a numeric command, and read state.
 */
namespace pos_app.Shared.Services.RemoteSupport
{
    /// <summary>The subset of the service control manager the agent uses — behind an interface so the class can be checked without a service registry.</summary>
    internal interface IRemoteSupportHost
    {
        RemoteServiceStatus Query();

        void Start(string[] args);

        bool Command(int code);

        string ReadState();
    }
}
