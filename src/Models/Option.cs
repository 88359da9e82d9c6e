namespace SpermAnalyzerApp.Models
{
    /// <summary>A value an admin offers for one field of the case form.</summary>
    public class Option
    {
        /// <summary>The case form's fields whose values are listed.</summary>
        public static readonly string[] OptionKeys = { "PatientName", "ReportID" };

        public int Id { get; set; }
        public string FieldKey { get; set; }
        public string FieldValue { get; set; }
        public int FieldWeight { get; set; }
    }
}
