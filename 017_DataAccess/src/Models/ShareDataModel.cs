/*
 * Models a share as a tree node. ParentShare links to a parent share, and SubShares holds child
 * shares. The share carries its ACL, owned Files, SubShareFiles, client journal entries, status,
 * transmit state and location fields. Two instances are equal when their Ids match.
 */
using System;
using System.Collections.Generic;
using Common;

namespace DataAccess.Models
{
    public class ShareDataModel
    {
        public string Id { get; set; }
        public string ParentShareId { get; set; }
        public virtual ShareDataModel ParentShare { get; set; }
        public virtual AclDataModel ShareAcl { get; set; }
        public string Name { get; set; }
        public AssociationType AssociationType { get; set; }
        /// <summary>
        /// Collection properties start as empty lists, so a newly constructed share never has a
        /// null collection to add to.
        /// </summary>
        public virtual ICollection<VirtualFileDataModel> Files { get; set; } = new List<VirtualFileDataModel>();
        public virtual ICollection<VirtualFileDataModel> SubShareFiles { get; set; } = new List<VirtualFileDataModel>();
        public virtual ICollection<ShareDataModel> SubShares { get; set; } = new List<ShareDataModel>();
        public SharingOrigin SharingOrigin { get; set; }
        public string InternalName { get; set; }
        public ShareType ShareType { get; set; }
        public virtual ICollection<LocalJournalDataModel> LocalClientJournal { get; set; } = new List<LocalJournalDataModel>();
        public int LastAppliedJournalTick { get; set; }
        public ManagedShareStatusCodes Status { get; set; }
        public bool ShareChanged { get; set; }
        /// <summary>
        /// Holds a plain collection of strings beside the entity navigations, and it is initialized
        /// to an empty list like them.
        /// </summary>
        public virtual ICollection<string> ConflictInternalId { get; set; } = new List<string>();
        public string TransmitId { get; set; }
        public DateTime TransmitTimeout { get; set; }
        public int TransmitCounter { get; set; }
        public string AliasName { get; set; }
        public bool Online { get; set; }
        
        public string SharePath { get; set; }
        public long LastUpdate { get; set; }
        public string GateWayUrl { get; set; }
        public string DomainId { get; set; }
        public DateTime LastReceive { get; set; }
        public string CompanyName { get; set; }
        public string CompanyId { get; set; }

        /// <summary>
        /// Compares only Id, so a freshly built instance and a stored one count as equal when their
        /// other fields differ; the writer's Except calls depend on this.
        /// </summary>
        public override bool Equals(object other)
        {
            return (other is ShareDataModel otherCast) && otherCast.Id == this.Id;
        }

        public override int GetHashCode()
        {
            // Hashes an anonymous object holding only Id, so equal Ids give equal hashes as Equals
            // requires; changing Id while the instance is in a hashed set would break lookups.
            return new { this.Id }.GetHashCode();
        }
    }
}
