/*
 * Holds one access-control entry for a share: its id, ACL type, share and file rights, token and
 * granting user id.
 */
using Common;

namespace DataAccess.Models
{
    public class AclDataModel
    {
        public string Id { get; set; }
        public ACLType AclType { get; set; }
        public ShareShareRights ShareShareRights { get; set; }
        public FileShareRights FileShareRights { get; set; }
        public string AclToken { get; set; }
        public string ByUserId { get; set; }
    }
}
