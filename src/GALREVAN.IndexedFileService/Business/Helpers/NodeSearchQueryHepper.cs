/*
 * Builds NEST Elasticsearch queries and sort lists that search indexed nodes stored as
 * SearchDocument. BuildSimpleNodeBaseQuery ANDs two fixed filters, not deleted and same
 * application, with an optional filter for each field of the query model that is set.
 * BuildSimpleNodeQuery adds node-specific filters to that result. Text scoring, parent-folder
 * scope and sorting are built separately by BuildTextSearchQuery, BuildParentIdExpression and
 * BuildSimpleSorts, and the caller combines them. Exact-match string and id filters target the
 * "keyword" sub-field, while boolean and date filters use the base field.
 */
using Nest;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.FileManagementService.Common.Extensions;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Metadata.Models.Store;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Models.MetadataModels;
using GALREVAN.SearchService.Common.Extensions;
using static GALREVAN.SearchService.Common.Helper.SearchQueryHelper;

namespace GALREVAN.IndexedFileService.Business.Helpers
{ 
    /// <summary>
    /// Extension helpers that turn node query models into NEST query containers; they hold no
    /// state.
    /// </summary>
    public static class NodeSearchQueryHepper
    {
        /// <summary>
        /// Every filter here is joined with AND, so a document must satisfy every criterion the
        /// model supplies; unset or empty criteria add nothing.
        /// </summary>
        public static QueryContainer BuildSimpleNodeBaseQuery(this NodeBaseQueryModel query, Guid applicationId)
        {
            // Starts from null so the first &= yields just that clause, which is how NEST combines
            // a null container with a query.
            QueryContainer queries = null;
            // Deleted documents are excluded on every call, whatever the model holds.
            queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.IS_DELETED)), Value = false };
            queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.APPLICATION_ID).Suffix("keyword")), Value = applicationId };
            // A single Id and a ListId can both be given; both must then match.
            if (query.Id != null)
            {
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword")), Value = query.Id.Value };
            }
            if (query.ListId != null && query.ListId.Any())
            {
                queries &= SearchQueryHelper.BuildListSearchQuery(query.ListId, x => x.Id.Suffix("keyword"));
            }
            if (query.OwnerId != null)
            {
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword")), Value = query.OwnerId.Value };
            }
            if (query.Types != null && query.Types.Any())
            {
                queries &= SearchQueryHelper.BuildListSearchQuery(query.Types, x => x.AdditionProperties.Suffix(EntityConstant.NODE_TYPE).Suffix("keyword"));
            }
            if (query.Labels != null && query.Labels.Any())
            {
                queries &= SearchQueryHelper.BuildLabelsSearchQuery(query.Labels, query.MinimumShouldMatch);
            }
            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                queries &= SearchQueryHelper.BuildListSearchQuery(query.WorkflowState, x => x.AdditionProperties.Suffix(EntityConstant.WORKFLOWSTATUS).Suffix("keyword"));
            }
            // When files are not wanted, documents whose node type object equals File are negated
            // out, so folders and other types remain.
            if (!query.IncludeFile)
            {
                queries &= !new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.NODE_TYPE_OBJ).Suffix("keyword")), Value = NodeTypeEnum.File.ToString() };
            }
            if (query.IsPublish != null)
            {
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.IS_PUBLISH)), Value = query.IsPublish.Value };
            }
            if (query.IsSearchable != null)
            {
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.IS_SEARCHABLE)), Value = query.IsSearchable.Value };
            }
            // Each role adds a match clause on the related-role field, with the role wrapped in
            // asterisks and MinimumShouldMatch at 100 so all of its terms must match.
            if(query.RelatedRoles != null && query.RelatedRoles.Any())
            {
                List<QueryContainer> queryContainers = new List<QueryContainer>();
                foreach(var role in query.RelatedRoles)
                {
                    queryContainers.Add(new MatchQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.RELATED_ROLE_CODE)), Query = "*" + role + "*", MinimumShouldMatch = 100 });
                    queries &= new BoolQuery() { Should = queryContainers };
                }
            }
            // The model is cast to IListMetadataFilterQuery so the metadata extension builds the
            // filter, using the same MinimumShouldMatch as the label search.
            if(query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                queries &= ((IListMetadataFilterQuery)query).BuildMetadataSearch(query.MinimumShouldMatch);
            }
            //Last modified date
            if (query.LastModifiedDateTo != null)
            {
                queries &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.LASTMODIFIED_ON_DATE)),
                    LessThanOrEqualTo = query.LastModifiedDateTo.Value
                };
            }
            if (query.LastModifiedDateFrom != null)
            {
                queries &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.LASTMODIFIED_ON_DATE)),
                    GreaterThanOrEqualTo = query.LastModifiedDateFrom.Value
                };
            }
            //CreateDate
            if (query.CreatedOnDateTo != null)
            {
                queries &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.CREATED_ON_DATE)),
                    LessThanOrEqualTo = query.CreatedOnDateTo.Value
                };
            }
            if (query.CreatedOnDateFrom != null)
            {
                queries &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.CREATED_ON_DATE)),
                    GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value
                };
            }
            //Publish Date
            if (query.PublishDateFrom != null)
            {
                var queryContainer = new List<QueryContainer>();
                queryContainer.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.PUBLISHSTARTDATE)),
                    GreaterThanOrEqualTo = query.PublishDateFrom.Value
                });
                queryContainer.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.PUBLISHENDDATE)),
                    GreaterThanOrEqualTo = query.PublishDateFrom.Value
                });
                queries &= new BoolQuery() { Should = queryContainer };
            }
            // Mirrors the From case: either publish start or end must be on or before To. Giving
            // both dates ANDs the two OR-groups.
            if (query.PublishDateTo != null)
            {
                var queryContainer = new List<QueryContainer>();
                queryContainer.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.PUBLISHSTARTDATE)),
                    LessThanOrEqualTo = query.PublishDateTo.Value
                });
                queryContainer.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.PUBLISHENDDATE)),
                    LessThanOrEqualTo = query.PublishDateTo.Value
                });
                queries &= new BoolQuery() { Should = queryContainer };
            }
            // The raw Elasticsearch JSON is appended as given, with no parsing or checks here.
            if (!string.IsNullOrEmpty(query.RawQueryES))
            {
                queries &= new RawQuery(query.RawQueryES); 
            }
            return queries;
        }

        /// <summary>
        /// Returns null when neither list nor full text is given. When both are given, both must
        /// match.
        /// </summary>
        public static QueryContainer BuildTextSearchQuery(this NodeBaseQueryModel query)
        {
            QueryContainer queries = null;
            // Title hits are boosted 10 and Code hits 5, while Description, Content and
            // SearchKeyword keep the default weight, so title matches rank first.
            var fullStringFields = Infer.Field<SearchDocument>(x => x.Title, 10).And<SearchDocument>(x => x.Code, 5).And<SearchDocument>(x => x.Description).And<SearchDocument>(x => x.Content).And<SearchDocument>(x => x.SearchKeyword);
  
            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                queries &= SearchQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, fullStringFields, query.MinimumShouldMatch);
            }
            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                queries &= SearchQueryHelper.BuildFullTextSearchQuery(query.FullTextSearch, fullStringFields, query.MinimumShouldMatch);
            }
            return queries;
        }

        /// <summary>
        /// Begins with the full base filter set, then ANDs the filters that only NodeQueryModel
        /// carries.
        /// </summary>
        public static QueryContainer BuildSimpleNodeQuery(this NodeQueryModel query, Guid applicationId)
        {
            var queries = query.BuildSimpleNodeBaseQuery(applicationId);
            if (!string.IsNullOrEmpty(query.Name))
            {
                // The name is a match query on Title, so matching is analysed text, not exact.
                // MinimumShouldMatch is taken as a percentage of the query terms.
                queries &= new MatchQuery { Field = Infer.Field<SearchDocument>(x => x.Title), Query = query.Name, MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch) };
            }
            if (!string.IsNullOrWhiteSpace(query.Type))
            {
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.NODE_TYPE).Suffix("keyword")), Value = query.Type };
            }
            if (query.WorkflowStatus != null && query.WorkflowStatus.Any())
            {
                // Unlike the base query's WorkflowState, which uses AdditionProperties, this
                // filter targets the Metadata field.
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(EntityConstant.WORKFLOWSTATUS).Suffix("keyword")), Value = query.WorkflowStatus };
            }
            // The node type object enum is compared by its name string, the same way the
            // IncludeFile exclusion compares File.
            if (query.NodeTypeObj != null)
            {
                queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.NODE_TYPE_OBJ).Suffix("keyword")), Value = query.NodeTypeObj.Value.ToString() };
            }
            return queries;
        }
        /// <summary>
        /// Merges the standard sorts for the expression with extra sorts built from a mapping that
        /// yields a field only for Name. That field is the keyword sub-field of
        /// AdditionProperties.Name, so name sorting uses the exact stored string.
        /// </summary>
        public static List<ISort> BuildSimpleSorts(string sortExpression)
        {
            var sortFileds = SearchQueryHelper.BuildSimpleBaseSorts(sortExpression);
            var additionSortFields = SearchQueryHelper.BuildSimpleBaseSorts(sortExpression, x => x switch
            {
                nameof(SysNode.Name) => Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(nameof(SysNode.Name)).Suffix("keyword")),
                _ => null
            });
            sortFileds.AddRange(additionSortFields);
            return sortFileds;
        }

        /// <summary>
        /// Returns null, meaning no parent restriction, when ParentId is missing or Guid.Empty.
        /// </summary>
        public static QueryContainer BuildParentIdExpression(this NodeQueryModel query)
        {
            QueryContainer queries = null;
            if (query.ParentId != null && query.ParentId != Guid.Empty)
            {
                // A null GetRecursive counts as false, so only direct children, matched on the
                // single parent id field, are returned.
                if (query.GetRecursive == null || !query.GetRecursive.Value)
                {
                    queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(EntityConstant.PARENTID).Suffix("keyword")), Value = query.ParentId.Value };
                }
                else
                {
                    // In recursive mode the term targets the ParentIds list, which matches any
                    // document whose list holds the id.
                    queries &= new TermQuery { Field = Infer.Field<SearchDocument>(x => x.ParentIds.Suffix("keyword")), Value = query.ParentId.Value };
                }
            }
            return queries;
        }
    }
}
