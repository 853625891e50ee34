namespace ZalnoNex
{
    /// <summary>
    /// A query to run over JSON files, kept with the settings.
    /// </summary>
    public class SQLTask
    {
        public string SQL { get; set; }
    }
}
