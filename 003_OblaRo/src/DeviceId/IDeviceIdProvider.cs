/*
 * Abstraction callers use to obtain the current device id string.
 */
namespace OblaRo.DeviceId
{
    public interface IDeviceIdProvider
    {
        string GetDeviceId();
    }
}
