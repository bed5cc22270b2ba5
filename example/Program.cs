// The host's part, and no more: configuration, console logging, a Hangfire in-memory server and
// RegisterFileIndexComponents. It saves each folder name as a node of one new application (the after-saved
// interceptor enqueues the indexing), waits for Hangfire, then prints the names the search engine finds.
// dotnet run --project example -- "<search text>" "<folder name>" ...
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.IndexedFileService.Business;
using Hangfire;
using Hangfire.InMemory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The first argument is the search text and every later one is a folder name, so fewer than two
// leave nothing to search.
if (args.Length < 2)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- \"<search text>\" \"<folder name>\" ...");
    return 1;
}

// Rooting content at the binary's folder lets configuration files be found whatever directory the
// command is run from.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Services.RegisterFileIndexComponents(builder.Configuration);
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
// A short polling interval moves failed jobs waiting for a retry back to the queue quickly, so the
// wait loop below ends sooner.
builder.Services.AddHangfireServer(options => options.SchedulePollingInterval = TimeSpan.FromMilliseconds(200));
using var host = builder.Build();

using (var scope = host.Services.CreateScope())
{
    // The schema must exist before the server starts, or the first indexing job could hit missing
    // tables.
    await scope.ServiceProvider.GetRequiredService<FileManagementDbContext>().Database.EnsureCreatedAsync();
}

await host.StartAsync();
// A fresh application id limits the search to the nodes saved in this run.
var applicationId = Guid.NewGuid();
var folderNames = args.Skip(1).ToList();
using (var scope = host.Services.CreateScope())
{
    var nodeService = scope.ServiceProvider.GetRequiredService<INodeService>();
    foreach (var folderName in folderNames)
    {
        // Each save runs the after-saved interceptors, which enqueue exactly one indexing job per
        // folder.
        await nodeService.SaveAsync(applicationId, new NodeEntity { Name = folderName }, new RequestUser());
    }
}

// One indexing job a saved folder: wait until each has run, or failed and waits for its retry, and none is enqueued
// or processing.
var monitoring = JobStorage.Current.GetMonitoringApi();
while (monitoring.EnqueuedCount("default") > 0 || monitoring.ProcessingCount() > 0
       || monitoring.SucceededListCount() + monitoring.FailedCount() + monitoring.ScheduledCount() < folderNames.Count)
{
    await Task.Delay(100);
}

using (var scope = host.Services.CreateScope())
{
    var found = await scope.ServiceProvider.GetRequiredService<INodeService>().GetAllAsync(applicationId,
        new NodeQueryModel { UseSearchEngine = true, FullTextSearch = args[0] });
    foreach (var node in found.Content)
    {
        Console.WriteLine(node.Name);
    }
}

await host.StopAsync();
return 0;
