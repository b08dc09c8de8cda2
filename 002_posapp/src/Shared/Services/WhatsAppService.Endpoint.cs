/*
 * Where a cashier PC finds the WhatsApp bridge: the server address and the bridge key saved in
 * dbconfig.dat when the PC joined the server (DatabaseSetupWindow → CashierJoinClient). On the
 * server and on a single PC nothing is set here, so the bridge on this machine is used.
 */
using pos_app.Configuration;
using pos_app.Setup;

namespace pos_app.Shared.Services
{
    public sealed partial class WhatsAppService
    {
        static partial void ReadConnectionSettings(ref string? serverIp, ref string? apiKey)
        {
            var cfg = DatabaseConfigManager.LoadConfig();
            if (cfg == null || DatabaseConfigManager.DetectModeFromConfig(cfg) != DeploymentMode.Cashier) return;
            serverIp = cfg.ServerIP;
            apiKey = cfg.WhatsAppApiKey;
        }

        static partial void RenewKeyFromServer(string serverIp)
        {
            var (key, reason) = CashierJoinClient.FetchApiKey(serverIp);
            if (string.IsNullOrEmpty(key))
            {
                Instance.LogExternal("repair: no key from the server: " + reason);
                return;
            }
            var cfg = DatabaseConfigManager.LoadConfig();
            if (cfg == null) return;
            cfg.WhatsAppApiKey = key;
            if (!DatabaseConfigManager.SaveConfig(cfg))
                Instance.LogExternal("repair: key not saved: " + DatabaseConfigManager.LastError);
        }
    }
}
