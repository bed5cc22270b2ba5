/*
 * Sets up a shared test host for xUnit: it connects the library's registrations to a freshly
 * created PostgreSQL database and to an Elasticsearch-style web app running in-process, then tears
 * both down. InitializeAsync creates the database, starts the web app, hooks a static job counter
 * into Hangfire's global filters, builds the host through BuildHost, creates the schema and starts
 * the host. DisposeAsync undoes these steps in reverse order. BuildHost can also make further
 * hosts on the same database with overridden settings. Tests share the fixture through the
 * TestHost collection and derive from HostTest to get their own scope and application id.
 */
using System.Text.Json.Nodes;
using GALREVAN.FileManagementService.Business;
using GALREVAN.IndexedFileService.Business;
using Hangfire;
using Hangfire.Client;
using Hangfire.InMemory;
using Hangfire.States;
using Hangfire.Storage;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;
using Xunit;

namespace GALREVAN.IndexedFileService.Business.Tests;

/// <summary>
/// What a host does for the library: configuration, logging, RegisterFileIndexComponents and a Hangfire in-memory
/// server, on a throw-away PostgreSQL database (server from GALREVAN_TEST_DB) and the Elasticsearch stand-in started
/// in-process on a free loopback port. Each test works in an application of its own.
/// </summary>
public sealed class TestHost : IAsyncLifetime
{
    public const string IndexName = "galrevan-tests";

    private WebApplication _elasticsearch;
    private string _database;

    public IHost Host { get; private set; }

    public List<ServiceDescriptor> Registered { get; private set; }

    public string ConnectionString { get; private set; }

    public string ElasticsearchUrl { get; private set; }

    public HttpClient Http { get; } = new HttpClient();

    public async Task InitializeAsync()
    {
        var server = Environment.GetEnvironmentVariable("GALREVAN_TEST_DB")
            ?? throw new InvalidOperationException("Set GALREVAN_TEST_DB to a PostgreSQL connection string (README).");
        // The "N" format gives 32 hex digits with no hyphens, so the name is a valid unquoted
        // PostgreSQL identifier and differs on each run.
        _database = "galrevan_test_" + Guid.NewGuid().ToString("N");
        await ExecuteAsync(server, $"CREATE DATABASE {_database}");
        ConnectionString = new NpgsqlConnectionStringBuilder(server) { Database = _database }.ConnectionString;

        // Port 0 lets the operating system pick a free port, and the address actually bound is
        // read back from Urls once the app has started.
        _elasticsearch = ElasticsearchStandIn.Program.Build(new[] { "--urls", "http://127.0.0.1:0" });
        await _elasticsearch.StartAsync();
        ElasticsearchUrl = _elasticsearch.Urls.First();

        // The counter goes in before the host and its Hangfire server start, so jobs are counted
        // from the moment they are created.
        GlobalJobFilters.Filters.Add(Jobs);
        Host = BuildHost(new Dictionary<string, string>(), services =>
        {
            services.AddHangfire(configuration => configuration.UseInMemoryStorage());
            services.AddHangfireServer(options => options.SchedulePollingInterval = TimeSpan.FromMilliseconds(100));
        });
        await using (var scope = Host.Services.CreateAsyncScope())
        {
            await scope.ServiceProvider.GetRequiredService<FileManagementDbContext>().Database.EnsureCreatedAsync();
        }

        await Host.StartAsync();
    }

    /// <summary>A host on the same database and stand-in; settings override the defaults.</summary>
    public IHost BuildHost(Dictionary<string, string> settings, Action<IServiceCollection> configure = null)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Configuration.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["DBSettings:ConnectionString"] = ConnectionString,
            ["ElasticSearchSettings:Url"] = ElasticsearchUrl,
            ["ElasticSearchSettings:IndexName"] = IndexName,
        });
        // This source is added after the defaults, so a key in settings overrides the same key
        // above, because later configuration sources take precedence.
        builder.Configuration.AddInMemoryCollection(settings);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // Taking a snapshot first lets Registered hold only the descriptors that
        // RegisterFileIndexComponents added, and the ??= operator keeps the first host's list.
        var before = builder.Services.ToList();
        builder.Services.RegisterFileIndexComponents(builder.Configuration);
        Registered ??= builder.Services.Except(before).ToList();
        // Runs after the library's registrations, so callers can add services on top of them.
        configure?.Invoke(builder.Services);
        return builder.Build();
    }

    public async Task DisposeAsync()
    {
        await Host.StopAsync();
        Host.Dispose();
        await _elasticsearch.StopAsync();
        // Clears idle pooled connections to the test database before it is dropped, and FORCE ends
        // any sessions that are still open.
        NpgsqlConnection.ClearAllPools();
        await ExecuteAsync(Environment.GetEnvironmentVariable("GALREVAN_TEST_DB"), $"DROP DATABASE IF EXISTS {_database} WITH (FORCE)");
    }

    /// <summary>The document as the stand-in returns it; null when it has none with that id.</summary>
    public async Task<JsonNode> GetDocumentAsync(Guid id)
    {
        var response = await Http.GetAsync($"{ElasticsearchUrl}/{IndexName}/_doc/{id}");
        // The null-conditional index yields null when the parsed body is null or has no _source.
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())?["_source"];
    }

    /// <summary>Waits until every job created on the host's storage has finished.</summary>
    public static async Task WaitForJobsAsync()
    {
        // Gives up after 200 polls of 50 ms each, about ten seconds, and returns without an error
        // even if jobs are still pending.
        for (var i = 0; i < 200 && Jobs.Finished < Jobs.Created; i++)
        {
            await Task.Delay(50);
        }
    }

    private static readonly JobCounter Jobs = new();

    private sealed class JobCounter : IClientFilter, IApplyStateFilter
    {
        public int Created;
        public int Finished;

        public void OnCreating(CreatingContext context)
        {
        }

        public void OnCreated(CreatedContext context)
        {
            // Only jobs created on the current global storage are counted.
            if (context.BackgroundJob != null && context.Storage == JobStorage.Current)
            {
                // Filters run on client and worker threads, so the counters are updated
                // atomically.
                Interlocked.Increment(ref Created);
            }
        }

        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            // A job counts as finished when it enters a final state such as Succeeded or Deleted.
            if (context.NewState.IsFinal && context.Storage == JobStorage.Current)
            {
                Interlocked.Increment(ref Finished);
            }
        }

        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }
    }

    private static async Task ExecuteAsync(string connectionString, string sql)
    {
        await using var connection = new NpgsqlConnection(connectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        await command.ExecuteNonQueryAsync();
    }
}

/// <summary>
/// Test classes marked with this collection name share a single TestHost instance.
/// </summary>
[CollectionDefinition(nameof(TestHost))]
public class TestHostCollection : ICollectionFixture<TestHost>
{
}

/// <summary>A test in an application of its own, with a scope of the shared host.</summary>
public abstract class HostTest : IDisposable
{
    protected readonly TestHost _host;
    /// <summary>
    /// xUnit creates a new class instance for each test, so every test gets its own application id.
    /// </summary>
    protected readonly Guid _appId = Guid.NewGuid();
    private readonly IServiceScope _scope;

    protected HostTest(TestHost host)
    {
        _host = host;
        // The scope lives as long as the test and is released in Dispose.
        _scope = host.Host.Services.CreateScope();
    }

    protected IServiceProvider Services => _scope.ServiceProvider;

    public void Dispose()
    {
        _scope.Dispose();
    }
}
