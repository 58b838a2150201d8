/*
 * Adds device name, operating system and type to the inherited credentials; DeviceType defaults to
 * "Pc".
 */
using Common;

namespace ApiInterface.Dtos
{
    public class DeviceDto : CredentialsDto
    {
        public string DeviceName { get; set; }
        public string DeviceOs { get; set; }
        public string DeviceType { get; set; } = "Pc";
    }
}
