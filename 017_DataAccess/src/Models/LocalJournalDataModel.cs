/*
 * Stores one journal entry of a share, linked by both the ShareId key and the Share navigation,
 * with its event type, timestamps and transfer state.
 */
using System;
using Common;

namespace DataAccess.Models
{
    
    public class LocalJournalDataModel
    {
        public string Id { get; set; }
        public string ShareId { get; set; }
        public  virtual ShareDataModel Share { get; set; }
        public ClientJournalEventType LocalJournalType { get; set; }
        public DateTime JournalCreate { get; set; }
        public string OldName { get; set; }
        public bool Transmitting { get; set; }
        public string UploadUrl { get; set; }
    }
}
