/*
 * Holds a list of domain tokens plus a device-wipe flag; the list starts null.
 */
using System.Collections.Generic;

namespace ApiInterface.Dtos
{
    public class TokenResultDto
    {
        public List<TokenDto> DomainTokens { get; set; }
        public bool WipeDevice { get; set; }
    }
}
