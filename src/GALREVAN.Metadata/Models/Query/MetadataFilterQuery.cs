namespace GALREVAN.Metadata.Models.Query
{
    /// <summary>
    /// A group of metadata filters. <see cref="LinkCombineOperators"/> ("AND", else OR) joins its filters;
    /// <see cref="CombineOperators"/> joins this group with the next one of the list.
    /// </summary>
    public class MetadataFilterQuery
    {
        public string CombineOperators { get; set; }

        public string LinkCombineOperators { get; set; }

        public List<MetadataFilterObject> Filters { get; set; }
    }
}
