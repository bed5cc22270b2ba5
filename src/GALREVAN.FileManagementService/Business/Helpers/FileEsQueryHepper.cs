/*
 * Builds NEST Elasticsearch queries and sorts for file searches over the search document model.
 * BuildSimpleFileQuery ANDs a fixed application and not-deleted filter with one clause per filled
 * field of the FileQueryModel. BuildTextSearchQuery ANDs the list and full-text clauses over a
 * shared set of text fields. List, label, metadata, text and sort building are delegated to the
 * injected IEsQueryHelper; this class only decides which clauses apply and combines them.
 */
using Nest;
using System;
using System.Linq;
using GALREVAN.Framework.Common;
using GALREVAN.SearchService.Common;
using GALREVAN.Metadata.Models.Query;
using System.Collections.Generic;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.FileManagementService.Business.Helpers;

public class FileEsQueryHepper : IFileEsQueryHepper
{
    /// <summary>
    /// Does all the heavy query construction; this class never builds list, label, metadata or text
    /// clauses itself.
    /// </summary>
    private readonly IEsQueryHelper _esQueryHelper;

    public FileEsQueryHepper(IEsQueryHelper esQueryHelper)
    {
        _esQueryHelper = esQueryHelper;
    }

    /// <summary>
    /// Sort parsing is passed through unchanged to the shared helper.
    /// </summary>
    public virtual List<ISort> BuildSimpleSorts(string sortExpression)
    {
        return _esQueryHelper.BuildSimpleBaseSorts(sortExpression);
    }

    public virtual QueryContainer BuildSimpleFileQuery(FileQueryModel query, Guid applicationId)
    {
        // Starting from null works because NEST's && on QueryContainer returns the other side when
        // one side is null, so the first &= yields the application term alone.
        QueryContainer result = null;

        // Filter in 1 Application
        result &= new TermQuery
        {
            Field = Infer.Field<SearchDocumentResponseModel>(x => x.ApplicationId.Suffix("keyword")),
            Value = applicationId,
        };

        // Added unconditionally, so every result requires IsDeleted to be false; documents lacking
        // that property do not match the term either.
        result &= new TermQuery
        {
            Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsDeleted")),
            Value = false,
        };

        if (query.Id.HasValue)
        {
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.Id.Suffix("keyword")),
                Value = query.Id.Value,
            };
        }

        // A null or empty list adds nothing; if Id is also set, both clauses must hold.
        if (query.ListId != null && query.ListId.Any())
        {
            result &= _esQueryHelper.BuildListSearchQuery(query.ListId, x => x.Id.Suffix("keyword"));
        }

        if (query.OwnerId.HasValue)
        {
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.OwnerId.Suffix("keyword")),
                Value = query.OwnerId.Value,
            };
        }

        if (query.IsSearchable.HasValue)
        {
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsSearchable")),
                Value = query.IsSearchable.Value,
            };
        }

        if (query.Types != null && query.Types.Any())
        {
            // Types and the single Type below target the same keyword field and are ANDed when
            // both are given.
            result &= _esQueryHelper.BuildListSearchQuery(query.Types, x => x.AdditionProperties.Suffix("Type").Suffix("keyword"));
        }

        if (!string.IsNullOrWhiteSpace(query.Type))
        {
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")),
                Value = query.Type,
            };
        }

        if (query.Labels != null && query.Labels.Any())
        {
            // Labels and metadata clauses share one MinimumShouldMatch value from the query.
            result &= this._esQueryHelper.BuildLabelsSearchQuery(query.Labels.ToList(), query.MinimumShouldMatch);
        }

        if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
        {
            result &= this._esQueryHelper.BuildMetadataSearch(query, query.MinimumShouldMatch);
        }

        // Uses IsNullOrEmpty, so a whitespace-only extension still adds an exact keyword term.
        if (!string.IsNullOrEmpty(query.FileExtension))
        {
            result &= new TermQuery
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("FileExtension").Suffix("keyword")),
                Value = query.FileExtension,
            };
        }

        if (!string.IsNullOrEmpty(query.FileName))
        {
            // A match query on the analysed field rather than its keyword suffix, so it matches on
            // analysed terms instead of the exact whole name.
            result &= new MatchQuery
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("FileName")),
                Query = query.FileName,
            };
        }

        if (query.CreatedOnDateTo.HasValue)
        {
            // Upper and lower date bounds are separate inclusive clauses; with both set, a From
            // later than To matches nothing.
            result &= new DateRangeQuery()
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                LessThanOrEqualTo = query.CreatedOnDateTo.Value,
            };
        }

        if (query.CreatedOnDateFrom.HasValue)
        {
            result &= new DateRangeQuery()
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value,
            };
        }

        return result;
    }

    public virtual QueryContainer BuildTextSearchQuery(FileQueryModel query)
    {
        // Returns null when neither text input is supplied, so callers must allow for no text
        // clause.
        QueryContainer result = null;

        // Fetched once and reused by both text clauses.
        Fields textFields = this._esQueryHelper.GetTextSearchFields();

        if (query.ListTextSearch != null && query.ListTextSearch.Any())
        {
            result &= this._esQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, textFields, query.MinimumShouldMatch);
        }

        if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
        {
            result &= this._esQueryHelper.BuildFullTextSearchQuery(query.FullTextSearch, textFields, query.MinimumShouldMatch);
        }

        return result;
    }
}
