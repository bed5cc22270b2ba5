namespace GALREVAN.Metadata.Models.Query
{
    /// <summary>
    /// The comparisons on one metadata field, joined by <see cref="LinkCombineOperators"/> ("AND", else OR).
    /// </summary>
    public class MetadataFilterObject
    {
        public string FieldName { get; set; }

        public string LinkCombineOperators { get; set; }

        public List<MetadataCompareObject> Compare { get; set; }
    }
}
