/*
 * Event categories. All is explicitly zero, so an unset field holds All.
 */
namespace BRIVABEX.ClientPC.Models
{
    public enum EventTypeEnum
    {
        All = 0,

        Upload,

        Download,

        IncompleOperation,

        Other,
    }
}
