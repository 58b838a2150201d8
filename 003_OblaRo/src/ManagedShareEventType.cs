/*
 * Members have no explicit values, so they number from zero in declared order, and reordering them
 * changes their numeric values.
 */
namespace OblaRo {
    public enum ManagedShareEventType
    {
        LocalJournal,
        Status,
        Download,
        Upload,
        ShareEvent,
        Add,
        CategoryProgress,
        DetailsUpdated,
        File,
        LastRecieveChanged,
        LocalFileTransmitted,
        NetworkEvent,
        RefreshAndReplaceItems
    }
}
