/*
 * Adds a device id and integer coordinates to the inherited credentials; both coordinates default
 * to zero.
 */
using Common;
namespace ApiInterface.Dtos
{
    public class DomainTokenRequestDto : CredentialsDto
    {
        public string DeviceId { get; set; }
        public int Longitude { get; set; } = 0;
        public int Latitude { get; set; } = 0;
    }
}
