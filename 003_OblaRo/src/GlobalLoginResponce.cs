/*
 * Holds a login reply as a mix of properties and public fields; Reseller alone is internal, so
 * only this assembly can reach it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Common;

namespace OblaRo {
    public class GlobalLoginResponce
    {
        public List<UserDomain> UserDomains { get; set; }
        public UserDomain PrimaryUserDomain;
        public bool Wipe;
        public string DeviceId { get; set; }
        public string ErrorCode;
        public Validated Validated;
        public User User;
        internal Reseller Reseller;
    }
}
