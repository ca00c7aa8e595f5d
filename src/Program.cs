/*
 * Builds the web host by registering the helper service, the update downloader, JWT bearer
 * authentication, a policy holding one LoginRequirement, and SignalR, then serves the APIServer
 * hub at /api.
 */
using Server.Network;
using Server.Requirements;
using Server.Services;
using Shared.Interfaces;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddSingleton<IAppHelperService, AppHelperService>();
builder.Services.AddSingleton<UpdateDownloaderService>();
builder.Services.AddAuthentication().AddJwtBearer();
builder.Services.AddAuthorization(options =>
{
    options.AddPolicy(nameof(LoginRequirement), policy => policy.AddRequirements(new LoginRequirement()));
});
builder.Services.AddSignalR();

var app = builder.Build();

app.MapHub<APIServer>("/api");

app.Run();
