namespace GALREVAN.Metadata.Models.Query
{
    public class MetadataCompareObject
    {
        /// <summary>The value; "null" matches documents without the field.</summary>
        public string FieldValues { get; set; }

        /// <summary>"TEXT" compares the whole value (keyword).</summary>
        public string DataType { get; set; }

        /// <summary>EQ, LT, LE, GT, GE or INCLUDE.</summary>
        public string FieldOperator { get; set; }
    }
}
