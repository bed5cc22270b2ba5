/*
 * Query models that carry metadata filter groups, such as NodeBaseQueryModel.
 */
namespace GALREVAN.Metadata.Models.Query
{
    public interface IListMetadataFilterQuery
    {
        List<MetadataFilterQuery> MetaDataQueries { get; set; }
    }
}
