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

    /// <summary>
    /// The comparisons on one metadata field, joined by <see cref="LinkCombineOperators"/> ("AND", else OR).
    /// </summary>
    public class MetadataFilterObject
    {
        public string FieldName { get; set; }

        public string LinkCombineOperators { get; set; }

        public List<MetadataCompareObject> Compare { get; set; }
    }

    public class MetadataCompareObject
    {
        /// <summary>The value; "null" matches documents without the field.</summary>
        public string FieldValues { get; set; }

        /// <summary>"TEXT" compares the whole value (keyword).</summary>
        public string DataType { get; set; }

        /// <summary>EQ, LT, LE, GT, GE or INCLUDE.</summary>
        public string FieldOperator { get; set; }
    }

    public interface IListMetadataFilterQuery
    {
        List<MetadataFilterQuery> MetaDataQueries { get; set; }
    }
}
