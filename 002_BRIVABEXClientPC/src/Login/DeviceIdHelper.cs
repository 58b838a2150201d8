using DeviceId;

namespace BRIVABEX.ClientPC.Login
{
    /// <summary>
    /// An id for this machine and user, the same at every call.
    /// </summary>
    public static class DeviceIdHelper
    {
        public static string GetDeviceId() => new DeviceIdBuilder().AddMachineName().AddUserName().AddMacAddress().ToString();
    }
}
