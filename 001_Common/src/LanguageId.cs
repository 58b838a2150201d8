namespace Common
{
    /// <summary>
    /// A language offered by the XML labels: its element name (the code) and its display name.
    /// </summary>
    public class LanguageId
    {
        public string Name { get; set; }
        public string Id { get; set; }
    }
}
