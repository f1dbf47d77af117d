using GallaLor.SyncService;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

// The GallaLor Sync Service: one worker that sends the uploads and telemetry queued in
// ProgramConfig.DatabaseFilePath to the portal, on a pipe notice and on a timer.
var builder = Host.CreateApplicationBuilder(args);
// Singleton, so the worker and anything else resolving the queue database share one instance.
builder.Services.AddSingleton<GallaLorQueueDatabase>();
builder.Services.AddHostedService<GallaLorSyncWorker>();
builder.Build().Run();
