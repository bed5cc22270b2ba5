// Stand-in for the Elasticsearch server, which no package registry serves. An in-memory ASP.NET Core app that
// answers what NEST 7.17 sends from this library: the product check (GET /), index exists/create/get, bulk indexing,
// GET and DELETE by id, and _search with the query kinds the library builds (bool, term, match, multi_match, range,
// exists, wildcard). It is not Elasticsearch: no analyzers beyond lower-case word tokens, no scoring (hits come in
// insertion order unless sorted), one node, nothing persisted.
// Start: dotnet run --project stubs/Elasticsearch -- --urls http://127.0.0.1:9200
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ElasticsearchStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        // Everything lives in this process's memory, so a restart loses every index and document;
        // Elasticsearch keeps them on disk.
        var indices = new Indices();

        app.Use(async (context, next) =>
        {
            context.Response.Headers["X-Elastic-Product"] = "Elasticsearch";
            try
            {
                await next();
            }
            catch (QueryException ex)
            {
                context.Response.StatusCode = 400;
                await context.Response.WriteAsync(Error("parsing_exception", ex.Message, 400).ToJsonString());
            }
        });

        app.MapGet("/", () => Json(new JsonObject
        {
            ["name"] = "stand-in",
            ["cluster_name"] = "elasticsearch",
            ["cluster_uuid"] = "stand-in",
            ["version"] = new JsonObject
            {
                ["number"] = "7.17.5",
                ["build_flavor"] = "default",
                ["build_type"] = "tar",
                ["lucene_version"] = "8.11.1",
                ["minimum_wire_compatibility_version"] = "6.8.0",
                ["minimum_index_compatibility_version"] = "6.0.0-beta1"
            },
            ["tagline"] = "You Know, for Search"
        }));

        app.MapMethods("/{index}", new[] { "HEAD" }, (string index) =>
            Results.StatusCode(indices.Find(index) == null ? 404 : 200));

        app.MapGet("/{index}", (string index) => indices.Find(index) is { } found
            ? Json(new JsonObject { [index] = new JsonObject { ["aliases"] = new JsonObject(), ["mappings"] = found.Mappings.DeepClone(), ["settings"] = new JsonObject() } })
            : IndexNotFound(index));

        app.MapPut("/{index}", async (string index, HttpRequest request) =>
        {
            if (indices.Find(index) != null)
            {
                return Json(Error("resource_already_exists_exception", $"index [{index}] already exists", 400), 400);
            }

            var body = await ReadJsonAsync(request);
            // Only the mappings of the body are kept. Settings are dropped, and GET answers an
            // empty settings object, whereas Elasticsearch stores them and reports defaults such
            // as the shard count.
            indices.GetOrCreate(index).Mappings = body?["mappings"]?.DeepClone() ?? new JsonObject();
            return Json(new JsonObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = index });
        });

        app.MapGet("/{index}/_doc/{id}", (string index, string id) =>
        {
            var source = indices.Find(index)?.Get(id);
            var result = new JsonObject { ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["found"] = source != null };
            if (source == null)
            {
                return Json(result, 404);
            }

            // Version, sequence number and primary term are fixed here; Elasticsearch raises them
            // each time a document is written.
            result["_version"] = 1;
            result["_seq_no"] = 0;
            result["_primary_term"] = 1;
            result["_source"] = source.DeepClone();
            return Json(result);
        });

        app.MapDelete("/{index}/_doc/{id}", (string index, string id) =>
        {
            var deleted = indices.Find(index)?.Delete(id) == true;
            return Json(WriteResult(index, id, deleted ? "deleted" : "not_found"), deleted ? 200 : 404);
        });

        app.MapPost("/{index}/_bulk", (string index, HttpRequest request) => BulkAsync(indices, index, request));

        app.MapPost("/{index}/_search", async (string index, HttpRequest request) =>
        {
            var found = indices.Find(index);
            return found == null ? IndexNotFound(index) : Json(found.Search((JsonObject)await ReadJsonAsync(request) ?? new JsonObject(), index));
        });

        return app;
    }

    private static async Task<IResult> BulkAsync(Indices indices, string defaultIndex, HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        // A body without a final newline is accepted; Elasticsearch rejects a bulk request that
        // does not end with one.
        var lines = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var items = new JsonArray();
        for (var i = 0; i < lines.Length; i++)
        {
            var action = JsonNode.Parse(lines[i])!.AsObject().First();
            var index = action.Value?["_index"]?.GetValue<string>() ?? defaultIndex;
            var id = action.Value?["_id"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
            // Only the index action is handled. Create, update and delete, which Elasticsearch
            // accepts, fail the whole request here with a 400, after the lines before them have
            // been stored.
            if (action.Key != "index")
            {
                throw new QueryException($"Malformed action/metadata line [{i + 1}], unknown action [{action.Key}]");
            }

            // A stored document is searchable at once; Elasticsearch shows it to searches only
            // after the next refresh.
            var created = indices.GetOrCreate(index).Put(id, JsonNode.Parse(lines[++i])!.AsObject());
            var item = WriteResult(index, id, created ? "created" : "updated");
            item["status"] = created ? 201 : 200;
            items.Add(new JsonObject { [action.Key] = item });
        }

        // errors is always false, since no item can fail here.
        return Json(new JsonObject { ["took"] = 1, ["errors"] = false, ["items"] = items });
    }

    private static JsonObject WriteResult(string index, string id, string result)
    {
        return new JsonObject
        {
            ["_index"] = index,
            ["_type"] = "_doc",
            ["_id"] = id,
            ["_version"] = 1,
            ["result"] = result,
            ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 },
            ["_seq_no"] = 0,
            ["_primary_term"] = 1
        };
    }

    private static async Task<JsonNode> ReadJsonAsync(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }

    private static IResult IndexNotFound(string index)
    {
        return Json(Error("index_not_found_exception", $"no such index [{index}]", 404), 404);
    }

    private static JsonObject Error(string type, string reason, int status)
    {
        return new JsonObject
        {
            ["error"] = new JsonObject { ["root_cause"] = new JsonArray(new JsonObject { ["type"] = type, ["reason"] = reason }), ["type"] = type, ["reason"] = reason },
            ["status"] = status
        };
    }

    private static IResult Json(JsonNode body, int status = 200)
    {
        return Results.Content(body.ToJsonString(), "application/json; charset=UTF-8", null, status);
    }
}

internal class QueryException : Exception
{
    public QueryException(string message) : base(message)
    {
    }
}

internal class Indices
{
    private readonly Dictionary<string, Index> _indices = new();

    public Index Find(string name)
    {
        lock (_indices)
        {
            return _indices.GetValueOrDefault(name);
        }
    }

    public Index GetOrCreate(string name)
    {
        lock (_indices)
        {
            if (!_indices.TryGetValue(name, out var index))
            {
                _indices[name] = index = new Index();
            }

            return index;
        }
    }
}

internal class Index
{
    private readonly Dictionary<string, (long Order, JsonObject Source)> _documents = new();
    private long _nextOrder;

    public JsonNode Mappings { get; set; } = new JsonObject();

    /// <summary>True when the document is new.</summary>
    public bool Put(string id, JsonObject source)
    {
        lock (_documents)
        {
            var isNew = !_documents.TryGetValue(id, out var stored);
            _documents[id] = (isNew ? _nextOrder++ : stored.Order, source);
            return isNew;
        }
    }

    public JsonObject Get(string id)
    {
        lock (_documents)
        {
            return _documents.TryGetValue(id, out var stored) ? stored.Source : null;
        }
    }

    public bool Delete(string id)
    {
        lock (_documents)
        {
            return _documents.Remove(id);
        }
    }

    public JsonObject Search(JsonObject body, string indexName)
    {
        List<KeyValuePair<string, (long Order, JsonObject Source)>> documents;
        lock (_documents)
        {
            documents = _documents.OrderBy(x => x.Value.Order).ToList();
        }

        var query = body["query"];
        // There is no scoring: every hit gets 1.0, and unsorted hits keep insertion order, where
        // Elasticsearch ranks them by relevance.
        var hits = documents.Where(x => Query.Matches(query, x.Value.Source)).ToList();
        if (body["sort"] is { } sort)
        {
            hits = Query.Sort(hits, sort);
        }

        // from and size have no upper limit, and the total is always exact. By default
        // Elasticsearch refuses from + size above 10,000 and reports totals beyond 10,000 as
        // "gte".
        var from = body["from"]?.GetValue<int>() ?? 0;
        var size = body["size"]?.GetValue<int>() ?? 10;
        var page = new JsonArray(hits.Skip(from).Take(size).Select(x => (JsonNode)new JsonObject
        {
            ["_index"] = indexName,
            ["_type"] = "_doc",
            ["_id"] = x.Key,
            ["_score"] = 1.0,
            ["_source"] = x.Value.Source.DeepClone()
        }).ToArray());

        return new JsonObject
        {
            ["took"] = 1,
            ["timed_out"] = false,
            ["_shards"] = new JsonObject { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 },
            ["hits"] = new JsonObject
            {
                ["total"] = new JsonObject { ["value"] = hits.Count, ["relation"] = "eq" },
                ["max_score"] = 1.0,
                ["hits"] = page
            }
        };
    }
}

/// <summary>
/// The query DSL evaluated against a document's source.
/// </summary>
internal static class Query
{
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    public static bool Matches(JsonNode query, JsonObject source)
    {
        if (query is not JsonObject clauses)
        {
            return true;
        }

        foreach (var (kind, body) in clauses)
        {
            var matches = kind switch
            {
                "bool" => Bool(body!.AsObject(), source),
                "term" => Field(body, out var term) is var field && Values(source, field).Any(x => Same(x, Value(term), field.EndsWith(".keyword"))),
                "match" => Match(body, source),
                "multi_match" => MultiMatch(body!.AsObject(), source),
                "range" => Range(body, source),
                "wildcard" => Wildcard(body, source),
                "exists" => Values(source, body!["field"]!.GetValue<string>()).Any(),
                _ => throw new QueryException($"unknown query [{kind}]")
            };
            if (!matches)
            {
                return false;
            }
        }

        return true;
    }

    public static List<KeyValuePair<string, (long Order, JsonObject Source)>> Sort(
        List<KeyValuePair<string, (long Order, JsonObject Source)>> hits, JsonNode sort)
    {
        IOrderedEnumerable<KeyValuePair<string, (long Order, JsonObject Source)>> ordered = null;
        foreach (var item in sort is JsonArray array ? array.ToList() : new List<JsonNode> { sort })
        {
            var (field, descending) = item is JsonObject o
                ? (o.First().Key, (o.First().Value is JsonObject options ? options["order"] : o.First().Value)?.ToString() == "desc")
                : (item!.GetValue<string>(), false);
            var comparer = Comparer<JsonNode>.Create((a, b) => a == null ? (b == null ? 0 : 1) : b == null ? -1 : (descending ? -1 : 1) * Compare(a, b));
            Func<KeyValuePair<string, (long Order, JsonObject Source)>, JsonNode> key = x => Values(x.Value.Source, field).FirstOrDefault();
            ordered = ordered == null ? hits.OrderBy(key, comparer) : ordered.ThenBy(key, comparer);
        }

        return ordered?.ToList() ?? hits;
    }

    private static bool Bool(JsonObject body, JsonObject source)
    {
        var must = Clauses(body["must"]).Concat(Clauses(body["filter"])).ToList();
        var should = Clauses(body["should"]);
        if (!must.All(x => Matches(x, source)) || Clauses(body["must_not"]).Any(x => Matches(x, source)))
        {
            return false;
        }

        if (!should.Any())
        {
            return true;
        }

        // When must or filter is present, an explicit minimum_should_match of 0 still needs one
        // should clause here, because Required never returns less than 1; Elasticsearch then needs
        // none.
        var required = body["minimum_should_match"] is { } minimum ? Required(minimum, should.Count) : must.Any() ? 0 : 1;
        return should.Count(x => Matches(x, source)) >= required;
    }

    private static bool Match(JsonNode body, JsonObject source)
    {
        var field = Field(body, out var options);
        var text = options is JsonObject o ? o["query"] : options;
        var exact = field.EndsWith(".keyword");
        var words = exact ? new List<string> { Text(text) } : Tokens(Text(text));
        var fieldWords = Terms(source, field).ToHashSet();
        var required = Required((options as JsonObject)?["minimum_should_match"], words.Count);
        return words.Any() && words.Count(fieldWords.Contains) >= required;
    }

    /// <summary>Each word may match in any of the fields; with bool_prefix the last word is a prefix.</summary>
    private static bool MultiMatch(JsonObject body, JsonObject source)
    {
        var words = Tokens(Text(body["query"]));
        var fieldWords = body["fields"]!.AsArray()
            .SelectMany(x => Values(source, x!.GetValue<string>().Split('^')[0]))
            .SelectMany(x => Tokens(Text(x))).ToHashSet();
        var prefix = body["type"]?.GetValue<string>() == "bool_prefix";
        var matched = words.Select((word, i) => prefix && i == words.Count - 1
            ? fieldWords.Any(x => x.StartsWith(word, StringComparison.Ordinal))
            : fieldWords.Contains(word)).Count(x => x);
        return words.Any() && matched >= Required(body["minimum_should_match"], words.Count);
    }

    private static bool Range(JsonNode body, JsonObject source)
    {
        var field = Field(body, out var bounds);
        var dates = !field.EndsWith(".keyword");
        // Values are compared as numbers whenever both parse, even on a .keyword field, where
        // Elasticsearch compares the strings; so "9" < "10" here but not there.
        return Values(source, field).Any(value => bounds!.AsObject().All(bound => bound.Key switch
        {
            "gt" => Compare(value, EndOfDay(bound.Value, dates)) > 0,
            "gte" => Compare(value, bound.Value) >= 0,
            "lt" => Compare(value, bound.Value) < 0,
            "lte" => Compare(value, EndOfDay(bound.Value, dates)) <= 0,
            _ => true
        }));
    }

    /// <summary>
    /// "*" any characters, "?" one, against the whole value of a ".keyword" field, else against one of its
    /// lower-case tokens; the pattern is not analysed, so case counts unless case_insensitive.
    /// </summary>
    private static bool Wildcard(JsonNode body, JsonObject source)
    {
        var field = Field(body, out var options);
        var ignoreCase = (options as JsonObject)?["case_insensitive"]?.GetValue<bool>() == true;
        var pattern = new Regex("^" + Regex.Escape(Text(Value(options))).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
            RegexOptions.Singleline | RegexOptions.CultureInvariant | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None));
        return Terms(source, field).Any(pattern.IsMatch);
    }

    /// <summary>A date bound without a time, as gt/lte read it on a date field: the last millisecond of that day.</summary>
    private static JsonNode EndOfDay(JsonNode bound, bool dates)
    {
        return dates && DateTime.TryParseExact(Text(bound), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day)
            ? JsonValue.Create(day.AddDays(1).AddMilliseconds(-1).ToString("o"))
            : bound;
    }

    /// <summary>
    /// How many of <paramref name="count"/> optional clauses must match: a number, or a percent rounded down;
    /// at least one, at most all of them.
    /// </summary>
    private static int Required(JsonNode minimumShouldMatch, int count)
    {
        var text = minimumShouldMatch == null ? "1" : Text(minimumShouldMatch).Trim();
        var required = text.EndsWith('%')
            ? (int)Math.Floor(count * double.Parse(text.TrimEnd('%'), CultureInfo.InvariantCulture) / 100)
            : int.Parse(text, CultureInfo.InvariantCulture);
        required = required < 0 ? count + required : required;
        return Math.Clamp(required, 1, Math.Max(count, 1));
    }

    private static List<JsonNode> Clauses(JsonNode node)
    {
        return node switch
        {
            null => new List<JsonNode>(),
            JsonArray array => array.ToList(),
            _ => new List<JsonNode> { node }
        };
    }

    /// <summary>The field a term/match/range body names, and what it says of it.</summary>
    private static string Field(JsonNode body, out JsonNode options)
    {
        var field = body!.AsObject().First(x => !x.Key.StartsWith('_') && x.Key != "boost");
        options = field.Value;
        return field.Key;
    }

    private static JsonNode Value(JsonNode options)
    {
        return options is JsonObject o ? o["value"] : options;
    }

    /// <summary>The values at the path; arrays give each element. A trailing ".keyword" is the whole value.</summary>
    private static List<JsonNode> Values(JsonObject source, string path)
    {
        if (path.EndsWith(".keyword"))
        {
            path = path[..^".keyword".Length];
        }

        IEnumerable<JsonNode> current = new[] { source };
        foreach (var segment in path.Split('.'))
        {
            current = current.SelectMany(Flatten).OfType<JsonObject>()
                .Select(x => x.TryGetPropertyValue(segment, out var child) ? child : null)
                .Where(x => x != null);
        }

        return current.SelectMany(Flatten).Where(x => x != null).ToList();
    }

    /// <summary>What the field indexes: the whole values of a ".keyword" field, else their lower-case tokens.</summary>
    private static IEnumerable<string> Terms(JsonObject source, string field)
    {
        var exact = field.EndsWith(".keyword");
        return Values(source, field).SelectMany(x => exact ? new List<string> { Text(x) } : Tokens(Text(x)));
    }

    private static IEnumerable<JsonNode> Flatten(JsonNode node)
    {
        return node is JsonArray array ? array.SelectMany(Flatten) : new[] { node };
    }

    /// <summary>
    /// A string field without ".keyword" is text: the term is one of its lower-case tokens. Else the whole value.
    /// </summary>
    private static bool Same(JsonNode value, JsonNode term, bool exact)
    {
        return !exact && value.GetValueKind() == JsonValueKind.String
            ? Tokens(Text(value)).Contains(Text(term))
            : Text(value) == Text(term);
    }

    /// <summary>Numbers as numbers, dates as dates, else the texts.</summary>
    private static int Compare(JsonNode a, JsonNode b)
    {
        string x = Text(a), y = Text(b);
        if (double.TryParse(x, NumberStyles.Float, CultureInfo.InvariantCulture, out var dx)
            && double.TryParse(y, NumberStyles.Float, CultureInfo.InvariantCulture, out var dy))
        {
            return dx.CompareTo(dy);
        }

        const DateTimeStyles styles = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
        if (DateTime.TryParse(x, CultureInfo.InvariantCulture, styles, out var tx)
            && DateTime.TryParse(y, CultureInfo.InvariantCulture, styles, out var ty))
        {
            return tx.CompareTo(ty);
        }

        return string.CompareOrdinal(x, y);
    }

    private static List<string> Tokens(string text)
    {
        return Word.Matches(text ?? string.Empty).Select(x => x.Value.ToLowerInvariant()).ToList();
    }

    private static string Text(JsonNode node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString();
    }
}
