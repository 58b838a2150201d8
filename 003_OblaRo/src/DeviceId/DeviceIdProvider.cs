/*
 * Returns a device id from the client configuration, choosing between two stored ids by the OAuth
 * flag of the skinning labels.
 */
using Common;
using Common.Skinning;


namespace OblaRo.DeviceId
{
    public class DeviceIdProvider : IDeviceIdProvider
    {
        private readonly ClientPcConfigurationManager _configurationManager;
        private readonly SkinningLabels _skinningLabels;


        public DeviceIdProvider(SkinningLabels skinningLabels, ClientPcConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
            _skinningLabels = skinningLabels;
        }

        public string GetDeviceId()
        {
            // Both the flag and the configuration are read on each call, so later changes show up
            // without rebuilding the provider.
            return _skinningLabels.OAuthIsEnabled ? _configurationManager.Configuration.OAuthDeviceId : _configurationManager.Configuration.DeviceId;
        }
    }
}
