/*
 * Declares builders of query parts over SearchDocument for the search engine client: sorts parsed
 * from a sort expression, and queries on value lists, labels, metadata, text fields and user or
 * role access. Most of them take a minimumShouldMatch value.
 */
using System.Linq.Expressions;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.SearchService.Common
{
    public interface IEsQueryHelper
    {
        List<ISort> BuildSimpleBaseSorts(string sortExpression, Func<string, Field> fieldSelector = null);

        QueryContainer BuildListSearchQuery<T>(IEnumerable<T> values, Expression<Func<SearchDocument, object>> field);

        QueryContainer BuildLabelsSearchQuery(List<string> labels, double minimumShouldMatch);

        QueryContainer BuildMetadataSearch(IListMetadataFilterQuery query, double minimumShouldMatch);

        /// <summary>
        /// This overload takes the metadata filter queries directly, while the overload above takes
        /// an IListMetadataFilterQuery.
        /// </summary>
        QueryContainer BuildMetadataSearch(List<MetadataFilterQuery> metaDataQueries, double minimumShouldMatch);

        Fields GetTextSearchFields();

        QueryContainer BuildListTextSearchQuery(List<string> listTextSearch, Fields fields, double minimumShouldMatch);

        QueryContainer BuildFullTextSearchQuery(string fullTextSearch, Fields fields, double minimumShouldMatch);

        QueryContainer BuildUserRoleExpression(IEnumerable<string> users, IEnumerable<string> roles, bool includeEmptyACL,
            bool includeEditableOnly, bool includeManageOnly, double minimumShouldMatch);
    }
}
