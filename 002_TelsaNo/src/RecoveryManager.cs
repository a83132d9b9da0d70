using System;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace BRIVERIA.Galteno
{
    class RecoveryManager : GaltenoLog
    {
        private static readonly Lazy<RecoveryManager> LazyInstance = new Lazy<RecoveryManager>(() => new RecoveryManager());

        public static RecoveryManager Instance => LazyInstance.Value;

        public volatile bool bRecovery_finished;

        public JObject Setting { get; private set; } = new JObject();

        public int Target { get; private set; }

        private RecoveryManager() { }

        public void ReadSettingJson(string jsonRequest, int target)
        {
            try
            {
                Setting = JObject.Parse(jsonRequest);
                Target = target;
                JToken uiState = Setting["ui_connected_state"];
                if (uiState != null)
                {
                    UpdateUiState(uiState.Value<bool>());
                }
            }
            catch (Exception ex)
            {
                LogCritical("ReadSettingJson() -> Error occurs.", ex);
            }
        }

        public void UpdateUiState(bool connected)
        {
            LogCritical($"UpdateUiState({connected})");
            Core.Instance.ui_connected_state = connected;
        }

        public async Task<bool> ReconnectAsync()
        {
            bRecovery_finished = false;
            try
            {
                return await Core.Instance.LoginCommand(true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                LogCritical("ReconnectAsync() -> Error occurs.", ex);
                return false;
            }
        }
    }
}
