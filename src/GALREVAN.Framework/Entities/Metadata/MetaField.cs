/*
 * One metadata field name with its values, stored in node JSON.
 */
namespace GALREVAN.Framework.Entities.Metadata
{
    public class MetaField
    {
        public string FieldName { get; set; }

        public string FieldValues { get; set; }
    }
}
