/*
 * Turns a search request into an Elasticsearch query through the NEST client, and also compacts
 * JSON text and parses a comma-separated sort string. BuildSimpleQuery is the entry point. It
 * starts from a null QueryContainer and ANDs in one clause per filter the request supplies. It
 * delegates access control to BuildUserRoleExpression and metadata conditions to
 * BuildMetadataFilterExpression. BuildMetadataFilterExpression calls
 * BuildMetadataFilterQueryExpression for each filter group, which calls
 * BuildMetadataFilterObjectExpression for each field condition. The helpers keep no state, so each
 * call builds a fresh query tree.
 */
using System;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Entities;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;

namespace GALREVAN.IndexedFileService.Business.Helpers;
using Nest;
public static class IndexHelper
{
    /// <summary>
    /// Parses the text into a JsonDocument and writes it back with WriteIndented false, so the
    /// result is the same JSON with the whitespace between tokens removed. Text that is not valid
    /// JSON makes Parse throw before anything is written.
    /// </summary>
    public static string PrettifyJsonString(string json)
    {
        // The document is disposed at the end of the method, after serialization has already
        // copied its content into the returned string.
        using var jsonLoaded = JsonDocument.Parse(json);
        var returnedJson = JsonSerializer.Serialize(jsonLoaded, new JsonSerializerOptions
        {
            WriteIndented = false
        });

        return returnedJson;
    }

    /// <summary>
    /// Each comma-separated item names one sortable field, with an optional leading sign for
    /// direction. Sorts are emitted in the order the items appear, so earlier items take
    /// precedence. For example, "-Name,CreatedOnDate" yields AdditionProperties.Name.keyword
    /// descending, then AdditionProperties.CreatedOnDate ascending.
    /// </summary>
    public static List<ISort> BuildSimpleSort(string sort)
    {
        List<ISort> sortList = new List<ISort>();
        foreach (var item in sort.Split(","))
        {
            // Only a leading '-' gives descending order; a leading '+' or no sign gives ascending.
            var sortOrder = item.FirstOrDefault() == '-' ? SortOrder.Descending : SortOrder.Ascending;
            // Every '+' and '-' in the item is stripped, not just the leading one, before the name
            // is compared.
            var field = item.Replace("+", "").Replace("-", "");

            // The name must equal one of the property names below exactly, including case; any
            // other item adds no sort and is skipped silently.
            switch (field)
            {
                case nameof(SearchDocument.CreatedOnDate):
                    sortList.Add(new FieldSort
                    {
                        Field = Infer.Field<SearchDocument>(x =>
                            x.AdditionProperties.Suffix(nameof(SearchDocument.CreatedOnDate))),
                        Order = sortOrder
                    });
                    continue;
                case nameof(SearchDocument.LastModifiedOnDate):
                    sortList.Add(new FieldSort
                    {
                        Field = Infer.Field<SearchDocument>(x =>
                            x.AdditionProperties.Suffix(nameof(SearchDocument.LastModifiedOnDate))),
                        Order = sortOrder
                    });
                    continue;
                // Type and Name sort on their keyword subfields, which hold the whole value as one
                // term, while the two dates sort on the field itself.
                case nameof(SearchDocument.Type):
                    sortList.Add(new FieldSort
                    {
                        Field = Infer.Field<SearchDocument>(x =>
                            x.AdditionProperties.Suffix(nameof(SearchDocument.Type)).Suffix("keyword")),
                        Order = sortOrder
                    });
                    continue;
                case nameof(SearchDocument.Name):
                    sortList.Add(new FieldSort
                    {
                        Field = Infer.Field<SearchDocument>(x =>
                            x.AdditionProperties.Suffix(nameof(SearchDocument.Name)).Suffix("keyword")),
                        Order = sortOrder
                    });
                    continue;
                // ObjectType is read from the document root rather than from AdditionProperties.
                case nameof(SearchDocument.ObjectType):
                    sortList.Add(new FieldSort
                    {
                        Field = Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword")),
                        Order = sortOrder
                    });
                    continue;
            }
        }

        return sortList;
    }

    /// <summary>
    /// Every clause is joined with &amp;=, so a document must satisfy all of them. Each list-type
    /// filter is wrapped in its own bool of should clauses, so at least one entry of that list must
    /// match. Precondition: query must also be a MetadataQuery instance, because the metadata and
    /// ParentId checks below cast with as and dereference the result.
    /// </summary>
    public static QueryContainer BuildSimpleQuery(Guid applicationId, NodeQueryModel query)
    {
        #region [ - BASE QUERY - ]

        // Starts as null; the NEST && operator returns the other operand when one side is null, so
        // the first &= simply takes the first clause.
        QueryContainer result = null!;

        //Check IsDeleted
        result &= new TermQuery
        {
            Field = Infer.Field<SearchDocument>(x =>
                x.AdditionProperties.Suffix(nameof(SearchDocument.IsDeleted))),
            Value = false
        };

        //Check Application Id
        result &= new TermQuery
        {
            Field = Infer.Field<SearchDocument>(x =>
                x.ApplicationId.Suffix("keyword")),
            Value = applicationId.ToString()
        };

        //Check không thỏa mãn điều kiện là Node File
        result &= new BoolQuery()
        {
            MustNot = new List<QueryContainer>
            {
                new TermQuery
                {
                    // Documents whose NodeTypeObj keyword is "File" are excluded on every call,
                    // whatever the request's IncludeFile flag says.
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.NodeTypeObj)).Suffix("keyword")),
                    Value = "File"
                }
            }
        };

        //Check nếu có Id
        if (query.Id != null)
        {
            // A 100 percent minimum-should-match requires every analyzed token of the id text to
            // be present in the Id field.
            result &= new MatchQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.Id),
                Query = query.Id.ToString(),
                MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
            };
        }

        //Check nếu có Id
        if (query.ListId != null && query.ListId.Any())
        {
            // Builds one exact keyword term per id. The whole set is ANDed in as a single
            // should-only bool, so a document passes when it matches any one of the listed ids.
            var listId = new List<QueryContainer>
            {
            };
            foreach (var id in query.ListId)
            {
                listId.Add(new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.Id.Suffix("keyword")),
                    Value = id
                });
            }
            result &= new BoolQuery() { Should = listId };
        }
        //Check nếu có Text Search
        if (query.ListTextSearch != null && query.ListTextSearch.Any())
        {
            var listTextSearch = new List<QueryContainer>
            {
            };
            foreach (var textSearch in query.ListTextSearch)
            {
                // Each search text becomes a bool-prefix multi-match, in which the last word is
                // matched as a prefix. Title hits are boosted 5 times and Description hits 3 times
                // over SearchKeyword and Content. The request's MinimumShouldMatch percentage sets
                // how many words of that one text must match.
                listTextSearch.Add(new MultiMatchQuery()
                {
                    Type = TextQueryType.BoolPrefix,
                    Fields = Infer.Field<SearchDocument>(x => x.Title, 5)
                        .And<SearchDocument>(x => x.Description, 3)
                        .And<SearchDocument>(x => x.SearchKeyword)
                        .And<SearchDocument>(x => x.Content),
                    Query = Utils.RemoveVietnameseSign(textSearch),
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
                });
            }
            // The texts are alternatives: a document needs to satisfy only one of them, but that
            // one clause is required.
            result &= new BoolQuery() { Should = listTextSearch };
        }

        if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
        {
            // Unlike ListTextSearch, this single text is required directly, using the same fields,
            // boosts and normalisation through Utils.RemoveVietnameseSign.
            result &= new MultiMatchQuery()
            {
                Type = TextQueryType.BoolPrefix,
                Fields = Infer.Field<SearchDocument>(x => x.Title, 5)
                    .And<SearchDocument>(x => x.Description, 3)
                    .And<SearchDocument>(x => x.SearchKeyword)
                    .And<SearchDocument>(x => x.Content),
                Query = Utils.RemoveVietnameseSign(query.FullTextSearch),
                MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
            };
        }

        //check nếu có name
        if (!string.IsNullOrEmpty(query.Name))
        {
            // Name is searched against Title only and is passed as given, without the
            // RemoveVietnameseSign step applied to the other text searches.
            result &= new MultiMatchQuery
            {
                Type = TextQueryType.BoolPrefix,
                Fields = Infer.Field<SearchDocument>(x =>
                    x.Title),
                Query = query.Name,
                MinimumShouldMatch = MinimumShouldMatch.Percentage(query.MinimumShouldMatch)
            };
        }

        //Check nếu có Owner
        if (query.OwnerId != null)
        {
            // OwnerId is compared as an exact string on the keyword subfield, so its ToString form
            // must equal the stored value.
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.OwnerId.Suffix("keyword")),
                Value = query.OwnerId.ToString()
            };
        }

        //Check nếu có Type
        if (query.Types != null && query.Types.Any())
        {
            // Types gives a set of alternatives (any one Type), while the single Type filter below
            // adds a separate required match. If both are supplied, both must hold.
            var listTypes = new List<QueryContainer>
            {
            };
            foreach (var type in query.Types)
            {
                listTypes.Add(new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.Type)).Suffix("keyword")),
                    Value = type
                });
            }
            result &= new BoolQuery() { Should = listTypes };
        }

        //Check nếu có Type
        if (!string.IsNullOrWhiteSpace(query.Type))
        {
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.Type)).Suffix("keyword")),
                Value = query.Type
            };
        }

        //Check nếu có WorkflowStatus
        if (query.WorkflowStatus != null && query.WorkflowStatus.Any())
        {
            // A terms query passes when the keyword field equals any of the listed statuses.
            result &= new TermsQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.Metadata.Suffix(nameof(SearchDocument.WorkflowStatus)).Suffix("keyword")),
                Terms = query.WorkflowStatus
            };
        }

        //Check nếu có WorkflowState
        if (query.WorkflowState != null && query.WorkflowState.Any())
        {
            result &= new TermsQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.Metadata.Suffix(nameof(SearchDocument.WorkflowState)).Suffix("keyword")),
                Terms = query.WorkflowState
            };
        }

        //Check nếu có label
        if (query.Labels != null && query.Labels.Any())
        {
            // Labels are joined with spaces into one match text; for example, ["a","b"] becomes "a
            // b". A match query uses OR between tokens by default, so a document carrying any one
            // of the label tokens passes.
            result &= new MatchQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.Labels))),
                Query = string.Join(" ", query.Labels)
            };
        }

        //Check nếu includeFile
        if (query.IncludeFile == false)
        {
            // This adds a second exclusion on the same field as the base clause. Here the compared
            // value is the NodeTypeEnum member rather than the string "File".
            result &= new BoolQuery()
            {
                MustNot = new List<QueryContainer>
                {
                    new TermQuery
                    {
                        Field = Infer.Field<SearchDocument>(x =>
                            x.AdditionProperties.Suffix(nameof(SearchDocument.NodeTypeObj)).Suffix("keyword")),
                        Value = NodeTypeEnum.File
                    }
                }
            };
        }

        //Check nếu có node type
        if (query.NodeTypeObj != null)
        {
            // The node type's ToString output is matched exactly against the keyword subfield.
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.NodeTypeObj)).Suffix("keyword")),
                Value = query.NodeTypeObj.ToString()
            };
        }

        //Check nếu có IsPublish
        if (query.IsPublish != null)
        {
            // A nullable bool prints as "True" or "False", and that text goes through the field's
            // analyzer.
            result &= new MatchQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.IsPublish))),
                Query = query.IsPublish.ToString()
            };
        }

        //Check nếu có IsSearchable
        if (query.IsSearchable != null)
        {
            // This compares on the keyword subfield, so "True" or "False" must equal the stored
            // term exactly, including case.
            result &= new MatchQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.IsSearchable)).Suffix("keyword")),
                Query = query.IsSearchable.ToString()
            };
        }

        //Check nếu có RelatedRoles

        if (query.RelatedRoles != null && query.RelatedRoles.Any())
        {
            // Each role becomes a match query against RelatedRoleCode that requires all of its
            // analyzed tokens.
            var listRelatedRoles = new List<QueryContainer>
            {
            };
            foreach (var role in query.RelatedRoles)
            {
                listRelatedRoles.Add(new MatchQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.RelatedRoleCode))
                    ),
                    Query = "*" + role + "*",
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                });
                result &= new BoolQuery() { Should = listRelatedRoles };
            }
        }

        //Check nếu có MetaData

        if ((query as MetadataQuery).MetaDataQueries != null &&
            (query as MetadataQuery).MetaDataQueries.Any())
        {
            result &= (query as MetadataQuery).MetaDataQueries.BuildMetadataFilterExpression(query.MinimumShouldMatch);
        }

        //Check nếu có User or Role
        if (query.Roles != null || query.Users != null)
        {
            // This runs when either list is non-null, even if that list is empty. In that case
            // BuildUserRoleExpression may return a bool with no clauses, depending on
            // includeEmptyACL.
            result &= BuildUserRoleExpression(query.Users, query.Roles, query.IncludeEmptyACL,
                query.IncludeEditableOnly, query.IncludeManageOnly, query.MinimumShouldMatch);
        }

        #region [ - Filter ParentId - ]

        //Check nếu có ParentId - Filter child by ParentId
        if ((query as MetadataQuery).ParentId != null &&
            (query as MetadataQuery).ParentId != Guid.Empty)
        {
            // GetRecursive is compared with true, so null or false limits the result to direct
            // children via the ParentId keyword. True matches any document whose ParentIds list
            // contains the id, which takes in descendants at any depth.
            if (query.GetRecursive == true)
            {
                result &= new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.ParentIds),
                    Value = (query as MetadataQuery).ParentId.ToString()
                };
            }
            else
            {
                result &= new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.ParentId)).Suffix("keyword")),
                    Value = (query as MetadataQuery).ParentId.ToString()
                };
            }
        }

        #endregion

        #region [ -Filter Date- ]

        //Check nếu có LastModifiedDateFrom
        if (query.LastModifiedDateFrom != null)
        {
            // The From and To bounds become separate inclusive range clauses. Both are ANDed, so
            // supplying both gives a closed window, and supplying one leaves the other side open.
            result &= new DateRangeQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.LastModifiedOnDate))),
                GreaterThanOrEqualTo = query.LastModifiedDateFrom.Value
            };
        }

        //Check nếu có LastModifiedDateTo
        if (query.LastModifiedDateTo != null)
        {
            result &= new DateRangeQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.LastModifiedOnDate))),
                LessThanOrEqualTo = query.LastModifiedDateTo.Value
            };
        }

        //Check nếu có CreatedOnDateFrom
        if (query.CreatedOnDateFrom != null)
        {
            result &= new DateRangeQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.CreatedOnDate))),
                GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value
            };
        }

        //Check nếu có CreatedOnDateTo
        if (query.CreatedOnDateTo != null)
        {
            result &= new DateRangeQuery
            {
                Field = Infer.Field<SearchDocument>(x =>
                    x.AdditionProperties.Suffix(nameof(SearchDocument.CreatedOnDate))),
                LessThanOrEqualTo = query.CreatedOnDateTo.Value
            };
        }

        #endregion

        #region Raw Query

        if (!string.IsNullOrEmpty(query.RawQueryES))
        {
            // The caller's Elasticsearch JSON is added as one more required clause exactly as
            // written.
            result &= new RawQuery(query.RawQueryES);
        }
        #endregion

        // The base clauses are always present, so the result is never null here.
        return result;

        #endregion
    }

    /// <summary>
    /// Build user and role filter
    /// </summary>
    /// <param name="queryUsers">User which have permission</param>
    /// <param name="queryRoles">Role which have permission</param>
    public static QueryContainer BuildUserRoleExpression(IEnumerable<string>? queryUsers,
        IEnumerable<string>? queryRoles, bool includeEmptyACL, bool includeEditableOnly, bool includeManageOnly,
        double queryMinimumShouldMatch)
    {
        // Collects alternatives that are combined by the final should-only bool. A document passes
        // access control when any single entry matches.
        var innerShouldConditions = new List<QueryContainer>();

        // For users there are two routes in. A document passes if any listed user is its owner
        // (one outer alternative per user), or if it matches the combined user ACL bool built
        // after the loop.
        if (queryUsers != null && queryUsers.Any())
        {
            var shouldQueryList = new List<QueryContainer>();
            var mustQueryList = new List<QueryContainer>();

            foreach (var item in queryUsers)
            {
                shouldQueryList.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.ACLObject.ACLItems.Suffix(nameof(ACLItem.objectId)).Suffix("keyword")),
                    Value = item
                });

                innerShouldConditions.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword")),
                    Value = item
                });
            }

            // The ACL bool requires an ACL item of object type USER. Its MinimumShouldMatch of 1
            // also requires at least one listed user id among the ACL object ids.
            mustQueryList.Add(new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.objectType)).Suffix("keyword")),
                Value = ObjectType.USER
            });
            // When both access flags are set, both Editable and Manage terms become required on
            // the accessType field.
            if (includeEditableOnly)
            {
                mustQueryList.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.accessType)).Suffix("keyword")),
                    Value = AccessType.Editable
                });
            }

            if (includeManageOnly)
            {
                mustQueryList.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.accessType)).Suffix("keyword")),
                    Value = AccessType.Manage
                });
            }

            innerShouldConditions.Add(new BoolQuery()
            {
                Must = mustQueryList,
                MinimumShouldMatch = 1,
                Should = shouldQueryList
            });
        }

        // Roles mirror the user branch. Each role adds an outer RelatedRoleCode match alternative
        // using the caller's minimum-should-match value directly, and the ACL bool requires object
        // type ROLE plus at least one listed role id.
        if (queryRoles != null && queryRoles.Any())
        {
            var shouldQueryList = new List<QueryContainer>();
            var mustQueryList = new List<QueryContainer>();
            foreach (var item in queryRoles)
            {
                shouldQueryList.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.ACLObject.ACLItems.Suffix(nameof(ACLItem.objectId)).Suffix("keyword")),
                    Value = item
                });
                innerShouldConditions.Add(new MatchQuery
                {
                    Field = Infer.Field<SearchDocument>(x =>
                        x.AdditionProperties.Suffix(nameof(SearchDocument.RelatedRoleCode))
                    ),
                    Query = "*" + item + "*",
                    MinimumShouldMatch = queryMinimumShouldMatch
                });
            }

            mustQueryList.Add(new TermQuery()
            {
                Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.objectType)).Suffix("keyword")),
                Value = ObjectType.ROLE
            });

            if (includeEditableOnly)
            {
                mustQueryList.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.accessType)).Suffix("keyword")),
                    Value = AccessType.Editable
                });
            }

            if (includeManageOnly)
            {
                mustQueryList.Add(new TermQuery()
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.accessType)).Suffix("keyword")),
                    Value = AccessType.Manage
                });
            }

            //Append to innerShouldConditions
            innerShouldConditions.Add(new BoolQuery()
            {
                Must = mustQueryList,
                MinimumShouldMatch = 1,
                Should = shouldQueryList
            });
        }

        // Adds an alternative for documents with no ACLItems field at all, so entries without
        // access lists pass as well.
        if (includeEmptyACL)
        {
            innerShouldConditions.Add(new BoolQuery()
            {
                MustNot = new List<QueryContainer>()
                {
                    new ExistsQuery()
                    {
                        Field =
                            Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems)
                    }
                }
            });
        }

        // Example: users ["u1"], roles ["r1"] and includeEmptyACL true give five alternatives:
        // owner u1, the user ACL bool, the r1 RelatedRoleCode match, the role ACL bool, and no
        // ACL. Any one of them is enough.
        return new BoolQuery()
        {
            Should = innerShouldConditions
        };
    }

    /// <summary>
    /// Folds the groups from left to right. At each step the running result is combined with the
    /// next group using the CombineOperators of the group just consumed: "AND" gives must, and any
    /// other value gives should. For groups A (AND), B (OR), C, the result is (A must B) should C.
    /// The list must contain at least one element, or the index access throws.
    /// </summary>
    public static QueryContainer BuildMetadataFilterExpression(this List<MetadataFilterQuery> queryMetaDataQueries,
        double queryMinimumShouldMatch
    )
    {
        var firstElement = queryMetaDataQueries[0];
        var firstElementResult = BuildMetadataFilterQueryExpression(firstElement, queryMinimumShouldMatch);

        // With a single group the loop is skipped, and that group's expression is returned
        // unchanged, which may be null if the group has no filters.
        if (queryMetaDataQueries.Count >= 2)
        {
            for (int i = 1; i < queryMetaDataQueries.Count; i++)
            {
                var queryMetaData = queryMetaDataQueries[i];
                var queryResult = BuildMetadataFilterQueryExpression(queryMetaData, queryMinimumShouldMatch);

                var shouldQueryContainerList = new List<QueryContainer>();
                shouldQueryContainerList.Add(firstElementResult!);
                shouldQueryContainerList.Add(queryResult!);

                if (firstElement.CombineOperators == "AND")
                {
                    firstElementResult = new BoolQuery()
                    {
                        Must = shouldQueryContainerList
                    };

                    // firstElement moves forward so the next iteration reads this group's
                    // operator. This is why each operator links its own group to the one that
                    // follows.
                    firstElement = queryMetaData;
                }
                else
                {
                    firstElementResult = new BoolQuery()
                    {
                        Should = shouldQueryContainerList
                    };

                    firstElement = queryMetaData;
                }
            }
        }

        return firstElementResult;
    }

    /// <summary>
    /// A null group, or one without filters, returns null. Otherwise each filter object becomes one
    /// clause, and the clauses are combined by the group's LinkCombineOperators.
    /// </summary>
    public static QueryContainer BuildMetadataFilterQueryExpression(
        this MetadataFilterQuery metadataFilterQuery, double queryMinimumShouldMatch
    )
    {
        if (metadataFilterQuery == null || metadataFilterQuery.Filters == null || !metadataFilterQuery.Filters.Any())
        {
            return null!;
        }

        var queryList = new List<QueryContainer>();

        foreach (var metadataFilterObject in metadataFilterQuery.Filters)
        {
            var queryContainer = BuildMetadataFilterObjectExpression(metadataFilterObject, queryMinimumShouldMatch);

            queryList.Add(queryContainer);
        }

        // The comparison is exact and case-sensitive; any value other than "AND", including null,
        // combines the clauses as alternatives.
        if (metadataFilterQuery.LinkCombineOperators == "AND")
        {
            return new BoolQuery() { Must = queryList };
        }

        return new BoolQuery() { Should = queryList };
    }

    /// <summary>
    /// Each Compare entry of the object yields at most one clause on Metadata.&lt;FieldName&gt;.
    /// The object's LinkCombineOperators then decides whether all clauses must hold ("AND") or any
    /// one of them may.
    /// </summary>
    public static QueryContainer BuildMetadataFilterObjectExpression(
        this MetadataFilterObject metadataFilterObject, double queryMinimumShouldMatch
    )
    {
        if (metadataFilterObject == null || metadataFilterObject.Compare == null ||
            !metadataFilterObject.Compare.Any())
        {
            return null!;
        }

        var queryList = new List<QueryContainer>();
        foreach (var compare in metadataFilterObject.Compare)
        {
            // The literal text "null" asks for documents where the metadata field is missing, not
            // for a stored value of "null".
            if (compare.FieldValues == "null")
            {
                queryList.Add(new BoolQuery()
                {
                    MustNot = new List<QueryContainer>
                    {
                        new ExistsQuery
                        {
                            Field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(
                                metadataFilterObject.FieldName)),
                        }
                    }
                });
                continue;
            }

            // The field defaults to the metadata field itself; only the "TEXT" data type switches
            // to the keyword subfield, which holds the whole value as one exact term.
            var field = Infer.Field<SearchDocument>(x =>
                x.Metadata.Suffix(metadataFilterObject.FieldName));

            //Keyword object
            if (compare.DataType == "TEXT")
            {
                field = Infer.Field<SearchDocument>(x =>
                    x.Metadata.Suffix(metadataFilterObject.FieldName)
                        .Suffix("keyword"));
            }

            switch (compare.FieldOperator)
            {
                case "EQ":
                    queryList.Add(new TermQuery()
                    {
                        Field = field,
                        Value = compare.FieldValues
                    });
                    break;
                // Range bounds are passed as strings and interpreted by Elasticsearch according to
                // the target field's mapping. On the keyword subfield, the comparison follows term
                // order.
                case "LT":
                    queryList.Add(new TermRangeQuery()
                    {
                        Field = field,
                        LessThan = compare.FieldValues
                    });
                    break;
                case "LE":
                    queryList.Add(new TermRangeQuery()
                    {
                        Field = field,
                        LessThanOrEqualTo = compare.FieldValues
                    });
                    break;
                case "GT":
                    queryList.Add(new TermRangeQuery()
                    {
                        Field = field,
                        GreaterThan = compare.FieldValues
                    });
                    break;
                case "GE":
                    queryList.Add(new TermRangeQuery()
                    {
                        Field = field,
                        GreaterThanOrEqualTo = compare.FieldValues
                    });
                    break;
                // INCLUDE always uses the keyword subfield, whatever the DataType. The value is
                // wrapped in wildcards and matched case-insensitively, so "abc" becomes "*abc*"
                // and matches a stored "xABCy".
                case "INCLUDE":
                    queryList.Add(new WildcardQuery
                    {
                        Field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(metadataFilterObject.FieldName).Suffix("keyword")),
                        Value = "*" + compare.FieldValues + "*",
                        CaseInsensitive = true
                    });
                    // Operators outside this set add no clause, so such a compare entry is ignored
                    // without error.
                    break;
            }
        }

        // As with groups, only the exact text "AND" requires every comparison; anything else lets
        // any single comparison satisfy the object.
        if (metadataFilterObject.LinkCombineOperators == "AND")
        {
            return new BoolQuery()
            {
                Must = queryList
            };
        }

        return new BoolQuery()
        {
            Should = queryList
        };
    }
}
