/*
 * Turns node search models into NEST query containers for an Elasticsearch index of SearchDocument
 * records, and turns sort expressions into sort lists. BuildSimpleNodeQuery starts from the result
 * of BuildSimpleNodeBaseQuery and then ANDs on name, type, workflow-status and node-type filters,
 * so every base filter also applies to the full node query. Each filter is added with &= and only
 * when its input is present, so a field left unset adds no clause. BuildParentIdExpression builds
 * its own container and is not called by the other builders here. BuildSimpleSorts builds its sort
 * list through the shared helper.
 */
using Nest;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Common.Helper;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.IndexedFileService.Business.Helpers
{

    public static class NodeSearchQueryExtensions
    {
        /// <summary>
        /// Builds the filters shared by all node searches. Every clause is combined with AND, so a
        /// document must satisfy each filter the model sets.
        /// </summary>
        public static QueryContainer BuildSimpleNodeBaseQuery(this NodeBaseQueryModel query, Guid applicationId)
        {
            // Starting from null works because NEST's & operator on a null container returns the
            // other operand. The first clause becomes the root, and later ones are merged into a
            // bool must.
            QueryContainer queryContainer = null;
            // Soft-deleted documents are always excluded: AdditionProperties.IsDeleted must be
            // exactly false.
            queryContainer &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsDeleted")),
                Value = false
            };

            // Scopes results to one application by an exact match on the keyword subfield of the
            // application id string.
            queryContainer &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.ApplicationId.Suffix("keyword")),
                Value = applicationId.ToString()
            };
            // Unless files are requested, a must_not clause drops nodes whose NodeTypeObj keyword
            // is the string File.
            if (!query.IncludeFile)
            {
                queryContainer &= new BoolQuery
                {
                    MustNot = new List<QueryContainer> {
                        new TermQuery
                        {
                            Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")),
                            Value = "File"
                        }
                    }
                };
            }
            // Shared threshold of 100 percent: every analysed token of the input text must match,
            // not just some of them.
            MinimumShouldMatch percentage = MinimumShouldMatch.Percentage(100.0);
            if (query.Id.HasValue)
            {
                // The id is matched as analysed text with the full-token threshold, not as a
                // single exact term.
                queryContainer &= new MatchQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.Id),
                    Query = query.Id.Value.ToString(),
                    MinimumShouldMatch = percentage
                };
            }
            // A null list and an empty list both mean no filter. The helper builds the clause that
            // matches any of the given ids.
            if (query.ListId != null && query.ListId.Any())
            {
                queryContainer &= SearchQueryHelper.BuildListSearchQuery<Guid>(query.ListId, x => x.Id);
            }
            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                queryContainer &= SearchQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, query.MinimumShouldMatch);
            }
            // Null, empty or whitespace-only full text adds no clause.
            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                queryContainer &= SearchQueryHelper.BuildFullTextSearchQuery(query.FullTextSearch, query.MinimumShouldMatch);
            }
            // Owner is matched exactly on the keyword subfield of the id string.
            if (query.OwnerId.HasValue)
            {
                queryContainer &= new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword")),
                    Value = query.OwnerId.Value.ToString()
                };
            }
            if (query.Types != null && query.Types.Any())
            {
                queryContainer &= SearchQueryHelper.BuildListSearchQuery<string>(query.Types, x => x.AdditionProperties.Suffix("Type").Suffix("keyword"));
            }
            if (query.Labels != null && query.Labels.Any())
            {
                queryContainer &= SearchQueryHelper.BuildListSearchQuery<string>(query.Labels, x => x.AdditionProperties.Suffix("Labels").Suffix("keyword"));
            }
            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                queryContainer &= SearchQueryHelper.BuildListSearchQuery(query.WorkflowState, x => x.AdditionProperties.Suffix("WorkflowState").Suffix("keyword"));
            }
            if (!query.IncludeFile)
            {
                queryContainer &= new BoolQuery
                {
                    MustNot = new List<QueryContainer> {
     new TermQuery
     {
         Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")),
         Value = NodeTypeEnum.File
     }
                }
                };
            }
            // bool.ToString yields True or False, and that text is matched against the analysed
            // IsPublish field.
            if (query.IsPublish.HasValue)
            {
                queryContainer &= new MatchQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsPublish")),
                    Query = query.IsPublish.Value.ToString()
                };
            }
            if (query.IsSearchable.HasValue)
            {
                // Uses the keyword subfield of IsSearchable, with the text from bool.ToString.
                queryContainer &= new MatchQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("IsSearchable").Suffix("keyword")),
                    Query = query.IsSearchable.Value.ToString()
                };
            }
            if (query.RelatedRoles != null && query.RelatedRoles.Any())
            {
                // Each role in the list becomes one should alternative, searched with the role
                // wrapped in asterisks and the full-token threshold.
                List<QueryContainer> relatedRoleQueries = new List<QueryContainer>();
                foreach (string relatedRole in query.RelatedRoles)
                {
                    relatedRoleQueries.Add(new MatchQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("RelatedRoleCode")),
                        Query = "*" + relatedRole + "*",
                        MinimumShouldMatch = percentage
                    });
                    queryContainer &= new BoolQuery
                    {
                        Should = relatedRoleQueries
                    };
                }
            }
            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                // Metadata filters are built by another extension on the same model, using the
                // caller's threshold.
                queryContainer &= query.BuildMetadataSearch(query.MinimumShouldMatch);
            }
            // From and To are separate range clauses on the same field. Setting only one leaves
            // the other end open, and setting both gives an inclusive window.
            if (query.LastModifiedDateFrom.HasValue)
            {
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")),
                    GreaterThanOrEqualTo = query.LastModifiedDateFrom.Value
                };
            }
            if (query.LastModifiedDateTo.HasValue)
            {
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")),
                    LessThanOrEqualTo = query.LastModifiedDateTo.Value
                };
            }
            if (query.CreatedOnDateFrom.HasValue)
            {
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value
                };
            }
            if (query.CreatedOnDateTo.HasValue)
            {
                queryContainer &= new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    LessThanOrEqualTo = query.CreatedOnDateTo.Value
                };
            }
            // A bool with only should clauses passes a document if at least one clause holds. Here
            // that means the publish start or the publish end is on or after PublishDateFrom.
            if (query.PublishDateFrom.HasValue)
            {
                List<QueryContainer> publishFromQueries = new List<QueryContainer>();
                publishFromQueries.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                    GreaterThanOrEqualTo = query.PublishDateFrom.Value
                });
                publishFromQueries.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                    GreaterThanOrEqualTo = query.PublishDateFrom.Value
                });
                queryContainer &= new BoolQuery
                {
                    Should = publishFromQueries
                };
            }
            // Mirrors the From filter: the publish start or the publish end must fall on or before
            // PublishDateTo.
            if (query.PublishDateTo.HasValue)
            {
                List<QueryContainer> publishToQueries = new List<QueryContainer>();
                publishToQueries.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                    LessThanOrEqualTo = query.PublishDateTo.Value
                });
                publishToQueries.Add(new DateRangeQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                    LessThanOrEqualTo = query.PublishDateTo.Value
                });
                queryContainer &= new BoolQuery
                {
                    Should = publishToQueries
                };
            }
            // The raw Elasticsearch JSON is added as given and ANDed with every clause above. An
            // empty or null string is skipped.
            if (!string.IsNullOrEmpty(query.RawQueryES))
            {
                queryContainer &= new RawQuery(query.RawQueryES);
            }
            // Never null, because the deleted flag and application clauses are always added.
            return queryContainer;
        }

        /// <summary>
        /// Extends the base query with filters that exist only on NodeQueryModel. Because it calls
        /// BuildSimpleNodeBaseQuery first, the deleted, application and file rules always apply.
        /// </summary>
        public static QueryContainer BuildSimpleNodeQuery(this NodeQueryModel query, Guid applicationId)
        {
            #region [ METADATAs ]
            var queryContainer = query.BuildSimpleNodeBaseQuery(applicationId);
            if (!string.IsNullOrEmpty(query.Name))
            {
                // bool_prefix treats the last word of Name as a prefix, so "annual rep" can match
                // a title "Annual Report". The caller's MinimumShouldMatch is read as a percentage
                // of the words.
                queryContainer &= new MultiMatchQuery()
                {
                    Type = TextQueryType.BoolPrefix,
                    Fields = Infer.Field<SearchDocument>(x => x.Title),
                    Query = query.Name,
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch),
                };
            }
            // Exact keyword match on a single Type. This is ANDed with any Types list filter from
            // the base query.
            if (!string.IsNullOrWhiteSpace(query.Type))
            {
                queryContainer &= new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")),
                    Value = query.Type
                };
            }
            if (query.WorkflowStatus != null
                && query.WorkflowStatus.Any())
            {
                queryContainer &= new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix("WorkflowStatus").Suffix("keyword")),
                    Value = query.WorkflowStatus
                };
            }
            // The enum value is turned into its name and matched exactly on the NodeTypeObj
            // keyword subfield.
            if (query.NodeTypeObj != null)
            {
                queryContainer &= new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")),
                    Value = query.NodeTypeObj.Value.ToString()
                };
            }

            #endregion

            return queryContainer;
        }

        /// <summary>
        /// Builds sort descriptors from one sort expression in two passes over the same text
        /// through the shared helper.
        /// </summary>
        public static List<ISort> BuildSimpleSorts(this string sortExpression)
        {
            var orders = SearchQueryHelper.BuildSimpleBaseSorts(sortExpression);

            // The second pass maps field names through this lambda. Only Name is mapped, to the
            // AdditionProperties Name subfield, and any other name returns null from the mapper.
            var additionOrders = SearchQueryHelper.BuildSimpleBaseSorts(sortExpression, x =>
            {
                switch (x)
                {
                    case "Name":
                        return Infer.Field<SearchDocument>(y => y.AdditionProperties.Suffix("Name").Suffix("Keyword"));
                    default:
                        return null;
                };

            });
            // The first-pass sorts stay ahead of the mapped ones, so they decide the order first.
            orders.AddRange(additionOrders);
            return orders;
        }

        /// <summary>
        /// Parent folder filter
        /// </summary>
        /// <param name="query">Node query.</param>
        /// <returns></returns>
        public static QueryContainer BuildParentIdExpression(this NodeQueryModel query)
        {
            // Stays null when no parent filter applies, so the caller gets null back instead of an
            // empty clause.
            QueryContainer queryContainer = null;
            // Guid.Empty is treated the same as a missing parent.
            if (query.ParentId.HasValue && query.ParentId != Guid.Empty)
            {
                // `is true` makes a null GetRecursive count as false. Recursive search matches the
                // id in the ParentIds field, and the default matches only the ParentId keyword.
                var parentIdField = query.GetRecursive is true
                ? Infer.Field<SearchDocument>(x => x.ParentIds)
                : Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("ParentId").Suffix("keyword"));
                queryContainer &= new TermQuery()
                {
                    Field = parentIdField,
                    Value = query.ParentId.Value.ToString(),
                };
            }
            return queryContainer;
        }
    }
}
