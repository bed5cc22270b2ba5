/*
 * Turns node filter models into NEST Elasticsearch queries and sorts over documents shaped as
 * SearchDocumentResponseModel. The base builder always limits results to non-deleted documents of
 * one application, then ANDs in one clause for each filter that is set. The node builder starts
 * from that base query and adds name, type, status and node-type filters. The text-search and
 * parent-id builders stand alone and return null when none of their inputs are set, so callers can
 * AND them onto another query with &=. List, label, metadata, text-field and sort pieces come from
 * the injected IEsQueryHelper, and no other state is kept, so the methods can be called in any
 * order.
 */
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business
{
    public class NodeEsQueryHepper : INodeEsQueryHepper
    {
        /// <summary>
        /// Only dependency. Every list, label, metadata, full-text and sort fragment in this class
        /// is built by this helper, so changes to those query shapes belong there.
        /// </summary>
        private readonly IEsQueryHelper _esQueryHelper;
        public NodeEsQueryHepper(IEsQueryHelper esQueryHelper)
        {
            _esQueryHelper = esQueryHelper;
        }
        public virtual QueryContainer BuildSimpleNodeBaseQuery(NodeBaseQueryModel query, Guid applicationId)
        {
            // Starts at null because NEST's && on a null QueryContainer yields the other operand,
            // so each &= below adds one more must clause without a special case for the first one.
            QueryContainer searchQuery = null;
            // Suffix("keyword") targets the keyword sub-field, which gives exact, unanalysed
            // matching. These two clauses are added unconditionally, so the returned query is
            // never null and never spans applications or deleted nodes.
            searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsDeleted")), Value = false };
            searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.ApplicationId.Suffix("keyword")), Value = applicationId };

            if (query.Id.HasValue)
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Id.Suffix("keyword")), Value = query.Id.Value };
            }
            if (query.ListId != null && query.ListId.Any())
            {
                searchQuery &= _esQueryHelper.BuildListSearchQuery(query.ListId, x => x.Id.Suffix("keyword"));
            }
            if (query.OwnerId.HasValue)
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.OwnerId.Suffix("keyword")), Value = query.OwnerId.Value };
            }
            if (query.Types != null && query.Types.Any())
            {
                searchQuery &= _esQueryHelper.BuildListSearchQuery(query.Types, x => x.AdditionProperties.Suffix("Type").Suffix("keyword"));
            }
            if (query.Labels != null && query.Labels.Any())
            {
                searchQuery &= _esQueryHelper.BuildLabelsSearchQuery(query.Labels, query.MinimumShouldMatch);
            }
            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                searchQuery &= _esQueryHelper.BuildListSearchQuery(query.WorkflowState, x => x.AdditionProperties.Suffix("WorkflowState").Suffix("keyword"));
            }
            // When files are not requested, a must_not clause drops documents whose NodeTypeObj
            // equals the enum name of File. The comparison uses ToString(), so it depends on
            // documents storing the enum name rather than its number.
            if (!query.IncludeFile)
            {
                searchQuery &= new BoolQuery { MustNot = new List<QueryContainer> { new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")), Value = NodeTypeEnum.File.ToString() } } };
            }
            if (query.IsPublish.HasValue)
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsPublish")), Value = query.IsPublish.Value };
            }
            if (query.IsSearchable.HasValue)
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsSearchable")), Value = query.IsSearchable.Value };
            }
            if (query.RelatedRoles != null && query.RelatedRoles.Any())
            {
                var listRelatedRolesQuery = new List<QueryContainer>();
                foreach (var relatedRole in query.RelatedRoles)
                {
                    listRelatedRolesQuery.Add(new MatchQuery
                    {
                        Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("RelatedRoleCode")),
                        Query = "*" + relatedRole + "*",
                        MinimumShouldMatch = 100
                    });
                    searchQuery &= new BoolQuery { Should = listRelatedRolesQuery };
                }
            }
            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                searchQuery &= _esQueryHelper.BuildMetadataSearch(query, query.MinimumShouldMatch);
            }

            // The To and From bounds are separate inclusive range clauses on the same field, ANDed
            // together. With From set to day 1 and To set to day 10, only nodes modified on days 1
            // to 10 inclusive pass. Setting just one bound leaves the other side open.
            if (query.LastModifiedDateTo != null)
            {
                searchQuery &= new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")), LessThanOrEqualTo = query.LastModifiedDateTo.Value };
            }
            if (query.LastModifiedDateFrom != null)
            {
                searchQuery &= new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")), GreaterThanOrEqualTo = query.LastModifiedDateFrom.Value };
            }
            if (query.CreatedOnDateTo != null)
            {
                searchQuery &= new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")), LessThanOrEqualTo = query.CreatedOnDateTo.Value };
            }
            if (query.CreatedOnDateFrom != null)
            {
                searchQuery &= new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")), GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value };
            }
            // A should-only bool must still match at least one clause here. A node passes when its
            // publish start date or its publish end date is on or after the bound, so a node whose
            // window only ends after the bound still qualifies.
            if (query.PublishDateFrom != null)
            {
                var listPublishQuery = new List<QueryContainer>();
                listPublishQuery.Add(new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishStartDate")), GreaterThanOrEqualTo = query.PublishDateFrom.Value });
                listPublishQuery.Add(new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishEndDate")), GreaterThanOrEqualTo = query.PublishDateFrom.Value });
                searchQuery &= new BoolQuery { Should = listPublishQuery };
            }
            // Mirrors the From block: the node passes when either publish date is on or before the
            // bound. When both bounds are set, the two should groups are ANDed together.
            if (query.PublishDateTo != null)
            {
                var listPublishQuery = new List<QueryContainer>();
                listPublishQuery.Add(new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishStartDate")), LessThanOrEqualTo = query.PublishDateTo.Value });
                listPublishQuery.Add(new DateRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishEndDate")), LessThanOrEqualTo = query.PublishDateTo.Value });
                searchQuery &= new BoolQuery { Should = listPublishQuery };
            }
            // The raw JSON string is passed to Elasticsearch unchanged and ANDed with everything
            // above. An empty string adds nothing.
            if (!string.IsNullOrEmpty(query.RawQueryES))
            {
                searchQuery &= new RawQuery(query.RawQueryES);
            }
            return searchQuery;
        }
        /// <summary>
        /// Returns null when neither ListTextSearch nor FullTextSearch is set. The same field list
        /// from the helper feeds both clauses, and when both are present they are ANDed.
        /// </summary>
        public virtual QueryContainer BuildTextSearchQuery(NodeBaseQueryModel query)
        {
            QueryContainer searchQuery = null;
            var searchFields = _esQueryHelper.GetTextSearchFields();
            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                searchQuery &= _esQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, searchFields, query.MinimumShouldMatch);
            }
            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                searchQuery &= _esQueryHelper.BuildFullTextSearchQuery(query.FullTextSearch, searchFields, query.MinimumShouldMatch);
            }
            return searchQuery;
        }

        /// <summary>
        /// Builds the base filters first, so every node query keeps the deleted-node and
        /// application restrictions, then adds node-specific clauses.
        /// </summary>
        public virtual QueryContainer BuildSimpleNodeQuery(NodeQueryModel query, Guid applicationId)
        {
            QueryContainer searchQuery = BuildSimpleNodeBaseQuery(query, applicationId);

            if (!string.IsNullOrEmpty(query.Name))
            {
                // Name is matched as analysed text against Title. MinimumShouldMatch is read as a
                // percentage of the name's terms, so a value of 100 requires every term to be
                // present.
                searchQuery &= new MatchQuery
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.Title),
                    Query = query.Name,
                    MinimumShouldMatch = Nest.MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
                };
            }

            if (!string.IsNullOrWhiteSpace(query.Type))
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")), Value = query.Type };
            }
            if (query.WorkflowStatus != null && query.WorkflowStatus.Any())
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Metadata.Suffix("WorkflowStatus").Suffix("keyword")), Value = query.WorkflowStatus };
            }
            // Compares the enum name as a string, the same form the IncludeFile exclusion in the
            // base query relies on.
            if (query.NodeTypeObj != null)
            {
                searchQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")), Value = query.NodeTypeObj.Value.ToString() };
            }

            return searchQuery;
        }
        /// <summary>
        /// Calls the helper twice with the same expression. The second call maps the field "Name"
        /// to a sub-field of AdditionProperties, and that result is appended after the base sorts,
        /// so the base sorts take precedence.
        /// </summary>
        public virtual List<ISort> BuildSimpleSorts(string sortExpression)
        {
            List<ISort> listSort = _esQueryHelper.BuildSimpleBaseSorts(sortExpression);
            var metadataListSort = _esQueryHelper.BuildSimpleBaseSorts(sortExpression, field => field == "Name" ? Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Name").Suffix("Keyword")) : null);
            listSort.AddRange(metadataListSort);
            return listSort;
        }

        /// <summary>
        /// Returns null when ParentId is null or Guid.Empty, which leaves the query unrestricted by
        /// parent once the caller ANDs it in.
        /// </summary>
        public virtual QueryContainer BuildParentIdExpression(NodeQueryModel query)
        {
            QueryContainer searchQuery = null;
            if (query.ParentId != null && query.ParentId != Guid.Empty)
            {
                // A null GetRecursive counts as false, so only direct children are matched through
                // the single ParentId field.
                if (query.GetRecursive == null || !query.GetRecursive.Value)
                {
                    searchQuery &= new TermQuery
                    {
                        Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("ParentId").Suffix("keyword")),
                        Value = query.ParentId.Value
                    };
                }
                else
                {
                    // In the recursive case the term runs against ParentIds instead, so a node
                    // matches when the requested id appears among its ParentIds values rather than
                    // only as its direct parent.
                    searchQuery &= new TermQuery
                    {
                        Field = Infer.Field<SearchDocumentResponseModel>(x => x.ParentIds.Suffix("keyword")),
                        Value = query.ParentId.Value
                    };
                }
            }

            return searchQuery;
        }
    }
}
