/*
 * Turns the pieces of a search request that searchers share into NEST objects over SearchDocument
 * fields, which the caller places into its own request; nothing is sent and no state is kept
 * between calls. Text and label searches become match queries with a minimum-match percentage,
 * while user, role and ACL conditions become a single any-of bool. Metadata filters nest three
 * levels: groups folded left to right, filters inside a group, and comparisons inside a filter,
 * each level joined by its own "AND", else OR. The public methods are virtual, so a searcher can
 * replace any one piece.
 */
using System.Linq.Expressions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.SearchService.Common
{
    /// <summary>
    /// Builds the parts of search queries on <see cref="SearchDocument"/>s that every searcher shares.
    /// </summary>
    public class EsQueryHelper : IEsQueryHelper
    {
        /// <summary>
        /// "Name,-CreatedOnDate": a leading minus sorts descending. Without a selector, CreatedOnDate,
        /// LastModifiedOnDate, Type, Name and ObjectType are known; a selector decides the field and leaves out the
        /// names it maps to null.
        /// </summary>
        public virtual List<ISort> BuildSimpleBaseSorts(string sortExpression, Func<string, Field> fieldSelector = null)
        {
            var sorts = new List<ISort>();
            // A null, empty or blank expression gives no sorts, so the engine keeps its default
            // order.
            if (string.IsNullOrWhiteSpace(sortExpression))
            {
                return sorts;
            }

            // Empty entries and the spaces around names are dropped: " Name , ,-CreatedOnDate"
            // gives the two items "Name" and "-CreatedOnDate".
            foreach (var item in sortExpression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Only a leading minus makes the order descending; TrimStart then strips every
                // leading plus or minus, so "+Name" is ascending on Name and "--Name" descending.
                var order = item.StartsWith('-') ? SortOrder.Descending : SortOrder.Ascending;
                var name = item.TrimStart('+', '-');
                // With a selector the built-in names are not consulted at all. Without one, dates
                // sort on the field itself and Type and Name on their keyword sub-field;
                // "Name,-CreatedOnDate" gives AdditionProperties.Name.keyword ascending, then
                // AdditionProperties.CreatedOnDate descending.
                var field = fieldSelector != null ? fieldSelector(name) : name switch
                {
                    "CreatedOnDate" or "LastModifiedOnDate" => Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(name)),
                    "Type" or "Name" => Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix(name).Suffix("keyword")),
                    "ObjectType" => Infer.Field<SearchDocument>(x => x.ObjectType.Suffix("keyword")),
                    _ => null
                };
                // A name that maps to null is skipped without an error; the remaining sorts keep
                // their order, and the first is the primary one.
                if (field != null)
                {
                    sorts.Add(new FieldSort { Field = field, Order = order });
                }
            }

            return sorts;
        }

        /// <summary>Any of the values.</summary>
        public virtual QueryContainer BuildListSearchQuery<T>(IEnumerable<T> values, Expression<Func<SearchDocument, object>> field)
        {
            // With Should clauses alone, at least one must match, so a document holding any one of
            // the values is found.
            return new BoolQuery
            {
                Should = values.Select(value => (QueryContainer)new TermQuery { Field = field, Value = value }).ToList()
            };
        }

        public virtual QueryContainer BuildLabelsSearchQuery(List<string> labels, double minimumShouldMatch)
        {
            // All labels go into one analysed match, so the percentage counts words, rounded down:
            // three one-word labels at 70 need 2 of them.
            return new MatchQuery
            {
                Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("Labels")),
                Query = string.Join(" ", labels),
                MinimumShouldMatch = MinimumShouldMatch.Percentage(minimumShouldMatch)
            };
        }

        public virtual QueryContainer BuildMetadataSearch(IListMetadataFilterQuery query, double minimumShouldMatch)
        {
            return BuildMetadataSearch(query.MetaDataQueries, minimumShouldMatch);
        }

        /// <summary>
        /// Each group's CombineOperators ("AND", else OR) joins it with the next group of the list.
        /// </summary>
        public virtual QueryContainer BuildMetadataSearch(List<MetadataFilterQuery> metaDataQueries, double minimumShouldMatch)
        {
            // Needs at least one group, since index 0 is read directly. Groups are folded strictly
            // left to right, with no precedence of AND over OR.
            var previous = metaDataQueries[0];
            var result = BuildMetadataFilterQuery(previous);
            foreach (var metaDataQuery in metaDataQueries.Skip(1))
            {
                var both = new List<QueryContainer> { result, BuildMetadataFilterQuery(metaDataQuery) };
                // The operator comes from the previous group: for A (AND), B (OR), C the loop
                // builds Must[A, B], then Should[Must[A, B], C], that is (A and B) or C. The last
                // group's CombineOperators is never read.
                result = previous.CombineOperators == "AND" ? new BoolQuery { Must = both } : new BoolQuery { Should = both };
                previous = metaDataQuery;
            }

            return result;
        }

        public virtual Fields GetTextSearchFields()
        {
            // Title weighs 10 and Code 5, against 1 for the rest; the weights change the score
            // only, not which documents match.
            return Infer.Field<SearchDocument>(x => x.Title, 10)
                .And<SearchDocument>(x => x.Code, 5)
                .And<SearchDocument>(x => x.Description)
                .And<SearchDocument>(x => x.Content)
                .And<SearchDocument>(x => x.SearchKeyword);
        }

        /// <summary>Any of the texts.</summary>
        public virtual QueryContainer BuildListTextSearchQuery(List<string> listTextSearch, Fields fields, double minimumShouldMatch)
        {
            // Each text becomes its own bool-prefix match over the fields, and the Should list
            // finds a document when any single text matches.
            return new BoolQuery
            {
                Should = listTextSearch.Select(text => BuildFullTextSearchQuery(text, fields, minimumShouldMatch)).ToList()
            };
        }

        /// <summary>The words of the text without Vietnamese signs, the last one as a prefix.</summary>
        public virtual QueryContainer BuildFullTextSearchQuery(string fullTextSearch, Fields fields, double minimumShouldMatch)
        {
            // BoolPrefix makes each analysed word a term clause and only the last a prefix clause.
            // The percentage is of the query's words: "annual rep" at 100 needs "annual" and a
            // word starting with "rep".
            return new MultiMatchQuery
            {
                Type = TextQueryType.BoolPrefix,
                Fields = fields,
                Query = Utils.RemoveVietnameseSign(fullTextSearch),
                MinimumShouldMatch = MinimumShouldMatch.Percentage(minimumShouldMatch)
            };
        }

        /// <summary>
        /// Documents whose ACL names one of the users (or that a user owns) or one of the roles (or whose related
        /// roles hold it); with includeEmptyACL also those without ACL. The Editable/Manage flags narrow the ACL
        /// items to that access type.
        /// </summary>
        public virtual QueryContainer BuildUserRoleExpression(IEnumerable<string> users, IEnumerable<string> roles,
            bool includeEmptyACL, bool includeEditableOnly, bool includeManageOnly, double minimumShouldMatch)
        {
            // Every condition goes into one Should list, so any single one is enough: ownership,
            // an ACL item, a related role or having no ACL.
            var conditions = new List<QueryContainer>();
            if (users != null && users.Any())
            {
                // One term per user on OwnerId.keyword, the whole value, so ownership needs an
                // exact id match.
                conditions.AddRange(users.Select(user => (QueryContainer)new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.OwnerId.Suffix("keyword")),
                    Value = user
                }));
                // ACL items are checked apart from ownership, so a user who does not own a
                // document still finds it through an item naming them.
                conditions.Add(BuildACLItemQuery(users, ObjectType.USER, includeEditableOnly, includeManageOnly));
            }

            if (roles != null && roles.Any())
            {
                conditions.AddRange(roles.Select(role => (QueryContainer)new MatchQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.AdditionProperties.Suffix("RelatedRoleCode")),
                    Query = "*" + role + "*",
                    MinimumShouldMatch = minimumShouldMatch
                }));
                conditions.Add(BuildACLItemQuery(roles, ObjectType.ROLE, includeEditableOnly, includeManageOnly));
            }

            if (includeEmptyACL)
            {
                // Must-not-exists on ACLItems finds documents without any ACL item, which a
                // missing list and an empty one both give.
                conditions.Add(new BoolQuery
                {
                    MustNot = new List<QueryContainer>
                    {
                        new ExistsQuery { Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems) }
                    }
                });
            }

            return new BoolQuery { Should = conditions };
        }

        private static QueryContainer BuildACLItemQuery(IEnumerable<string> objectIds, string objectType,
            bool includeEditableOnly, bool includeManageOnly)
        {
            // The item type is always required, so a user id cannot match a role entry with the
            // same text.
            var must = new List<QueryContainer>
            {
                new TermQuery { Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.objectType)).Suffix("keyword")), Value = objectType }
            };
            // When both flags are set, both access-type terms are required together.
            if (includeEditableOnly)
            {
                must.Add(new TermQuery { Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.accessType)).Suffix("keyword")), Value = AccessType.Editable });
            }

            if (includeManageOnly)
            {
                must.Add(new TermQuery { Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.accessType)).Suffix("keyword")), Value = AccessType.Manage });
            }

            // Because Must is present, the id terms would otherwise only add to the score;
            // MinimumShouldMatch = 1 makes one of the ids required.
            return new BoolQuery
            {
                Must = must,
                MinimumShouldMatch = 1,
                Should = objectIds.Select(objectId => (QueryContainer)new TermQuery
                {
                    Field = Infer.Field<SearchDocument>(x => x.ACLObject.ACLItems.Suffix(nameof(ACLItem.objectId)).Suffix("keyword")),
                    Value = objectId
                }).ToList()
            };
        }

        /// <summary>The group's filters joined by its LinkCombineOperators ("AND", else OR).</summary>
        private static QueryContainer BuildMetadataFilterQuery(MetadataFilterQuery metadataFilterQuery)
        {
            // A missing group or one without filters gives null instead of a query.
            if (metadataFilterQuery?.Filters == null || !metadataFilterQuery.Filters.Any())
            {
                return null;
            }

            var queries = metadataFilterQuery.Filters.Select(BuildMetadataFilterObjectQuery).ToList();
            return metadataFilterQuery.LinkCombineOperators == "AND" ? new BoolQuery { Must = queries } : new BoolQuery { Should = queries };
        }

        /// <summary>
        /// The comparisons on one field (EQ, LT, LE, GT, GE, INCLUDE; "null" for a missing field), joined by its
        /// LinkCombineOperators ("AND", else OR). TEXT values compare whole (keyword); INCLUDE is contained in the
        /// whole value, in any case.
        /// </summary>
        private static QueryContainer BuildMetadataFilterObjectQuery(MetadataFilterObject filter)
        {
            if (filter?.Compare == null || !filter.Compare.Any())
            {
                return null;
            }

            var queries = new List<QueryContainer>();
            foreach (var compare in filter.Compare)
            {
                var field = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(filter.FieldName));
                // The literal text "null", not a null reference, asks for documents missing the
                // field; the operator and data type are not read then.
                if (compare.FieldValues == "null")
                {
                    queries.Add(new BoolQuery { MustNot = new List<QueryContainer> { new ExistsQuery { Field = field } } });
                    continue;
                }

                var keywordField = Infer.Field<SearchDocument>(x => x.Metadata.Suffix(filter.FieldName).Suffix("keyword"));
                // TEXT compares the whole value through the keyword sub-field, so EQ "Red car"
                // needs exactly that value; other data types compare the field itself.
                var valueField = compare.DataType == "TEXT" ? keywordField : field;
                // Range bounds go in as terms on either field. INCLUDE always uses the keyword
                // field with wildcards on both sides and ignores case, so "abc" matches "XABCy".
                // An operator not listed here adds a null entry.
                queries.Add(compare.FieldOperator switch
                {
                    "EQ" => new TermQuery { Field = valueField, Value = compare.FieldValues },
                    "LT" => new TermRangeQuery { Field = valueField, LessThan = compare.FieldValues },
                    "LE" => new TermRangeQuery { Field = valueField, LessThanOrEqualTo = compare.FieldValues },
                    "GT" => new TermRangeQuery { Field = valueField, GreaterThan = compare.FieldValues },
                    "GE" => new TermRangeQuery { Field = valueField, GreaterThanOrEqualTo = compare.FieldValues },
                    "INCLUDE" => new WildcardQuery { Field = keywordField, Value = "*" + compare.FieldValues + "*", CaseInsensitive = true },
                    _ => null
                });
            }

            return filter.LinkCombineOperators == "AND" ? new BoolQuery { Must = queries } : new BoolQuery { Should = queries };
        }
    }
}
