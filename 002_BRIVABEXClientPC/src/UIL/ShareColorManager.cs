namespace BRIVABEX.ClientPC.UIL
{
    /// <summary>
    /// Colour of the used-space slice: it turns yellow from 75 % and red from 90 %.
    /// </summary>
    public class ShareColorManager
    {
        public string GetPercentageColorCode(int percentage)
        {
            if (percentage >= 90) return "#FF4D4D";
            return percentage >= 75 ? "#EDCA5F" : "#FA6F14";
        }
    }
}
