/*
 * Minimal host that registers SharpDocs services from configuration and maps its endpoints.
 */
using SharpDocs;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSharpDocs(builder.Configuration);

var app = builder.Build();
app.MapSharpDocs();
app.Run();
