/*
 * Supplies the device ID through IDeviceIdProvider by reading it from the injected configuration
 * manager.
 */
using Common;

namespace OblaRo.DeviceId
{
    public class OldUIDeviceIdProvider : IDeviceIdProvider
    {
        private readonly ClientPcConfigurationManager _configurationManager;

        public OldUIDeviceIdProvider(ClientPcConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        public string GetDeviceId()
        {
            // The value is read fresh on every call, so configuration changes show through.
            return _configurationManager.Configuration.DeviceId;
        }
    }
}
