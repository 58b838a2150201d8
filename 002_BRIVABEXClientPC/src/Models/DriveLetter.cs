/*
 * Holds a drive letter and shows it with a colon, as "C:".
 */
namespace BRIVABEX.ClientPC.Models
{
    public class DriveLetter
    {
        public string Letter { get; set; }

        public string DisplayLetter => string.Format("{0}:", Letter);
    }
}
