/*
 * Builds the example shop host by registering core services, startups, the PostgreSQL context for
 * the "Shop" connection string, controllers and CORS, then runs the startups before mapping the
 * controllers.
 */
using VisionFramework.Core.Database.PostgreSql;
using VisionFramework.Core.Extensions;
using VisionFramework.Example;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddVisionFrameworkCore();
builder.Services.AddAppStartups(builder.Configuration);
builder.Services.AddPostgreSqlDbContext<ShopDbContext, ShopLocator>(builder.Configuration.GetConnectionString("Shop")!);
builder.Services.AddVisionFrameworkControllers();
builder.Services.AddVisionFrameworkCors();

var app = builder.Build();

app.UseCors();
app.UseAppStartups();
app.MapControllers();

app.Run();
