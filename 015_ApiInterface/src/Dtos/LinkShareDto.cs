/*
 * Defines two enums with no explicit values, so members number from zero in declared order.
 */
namespace ApiInterface.Dtos
{
    public enum LinkTypes
    {
        PreviewDownload,
        Preview,
        Download,
    }
    public enum LinkSharingOptions
    {
        AnyoneWithLink,
        CollaboratorsOnly
    }
}
