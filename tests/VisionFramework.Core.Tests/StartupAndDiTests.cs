/*
 * Tests startup discovery and ordering, convention-based service registration, case-insensitive
 * object mapping, locator-to-context mapping, controllers with CORS over real HTTP, and the
 * certificate validation callback. StartWeb builds a WebApplication whose application name is this
 * test assembly and binds it to a loopback port. It applies the caller's service setup before
 * Build and the pipeline setup after Build, then starts the app. Marks reads StartupMark instances
 * from the descriptors in registration order, which is how the startup ordering is observed.
 * App.AppStartups and ServicePointManager are static, so the tests reset them before use.
 */
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Reflection.Emit;
using Mapster;
using MapsterMapper;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using VisionFramework.Core.AppStartup;
using VisionFramework.Core.DI;
using VisionFramework.Core.Database.PostgreSql;
using VisionFramework.Core.DependencyInjection;
using VisionFramework.Core.Extensions;
using VisionFramework.Core.ServiceLocator;

namespace VisionFramework.Core.Tests;

public record StartupMark(string Name);

/// <summary>
/// The StartupOrder attribute and the Order property rank the two startups in opposite ways: by
/// attribute this one is first (1 against 2), by Order it is second (20 against 10).
/// </summary>
[StartupOrder(1)]
public class FirstStartup : AppStartup.AppStartup
{
    public override int Order => 20;
    public override void ConfigureServices(IServiceCollection services) => services.AddSingleton(new StartupMark("first"));
    public override void Configure(IApplicationBuilder app, IWebHostEnvironment env) =>
        app.Use((context, next) => { context.Response.Headers.Append("X-Startup", "first"); return next(context); });
}

[StartupOrder(2)]
public class SecondStartup : AppStartup.AppStartup
{
    public override int Order => 10;
    public override void ConfigureServices(IServiceCollection services) => services.AddSingleton(new StartupMark("second"));
    /// <summary>
    /// AddExtra is not an override; with AddStartups its mark "extra" shows up among the first two
    /// registrations.
    /// </summary>
    public void AddExtra(IServiceCollection services) => services.AddSingleton(new StartupMark("extra"));
    public override void Configure(IApplicationBuilder app, IWebHostEnvironment env) =>
        app.Use((context, next) => { context.Response.Headers.Append("X-Startup", "second"); return next(context); });
}

public interface IGreeter { string Greet(); }
/// <summary>
/// Greeter implements IScoped and IDisposable; the test expects it registered as itself and as
/// IGreeter, scoped, but not as IDisposable.
/// </summary>
public class Greeter : IGreeter, IScoped, IDisposable { public string Greet() => "hi"; public void Dispose() { } }
public class Clock : ITransient { }
public class Counter : ISingleton { }
public interface IFooStore { }
public class SqlFooStore : IFooStore { }
public class FooStoreSettings { }
public class FooStore : IFooStore { }
/// <summary>
/// Property names differ from Target's only in letter case (UserName/Username, Age/AGE), which lets
/// the mapping test check case-insensitive matching.
/// </summary>
public class Source { public string UserName { get; set; } = ""; public int Age { get; set; } }
public class Target { public string Username { get; set; } = ""; public int AGE { get; set; } }

[ApiController, Route("api/ping")]
public class PingController : ControllerBase
{
    [HttpGet] public string Get() => "pong";
}

public class StartupAndDiTests
{
    /// <summary>
    /// The cast assumes every StartupMark descriptor holds an instance, which holds because each
    /// one here comes from AddSingleton(new StartupMark(...)).
    /// </summary>
    private static List<string> Marks(IServiceCollection services) =>
        services.Where(d => d.ServiceType == typeof(StartupMark)).Select(d => ((StartupMark)d.ImplementationInstance!).Name).ToList();

    private static async Task<WebApplication> StartWeb(Action<WebApplicationBuilder> configure, Action<WebApplication> use)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ApplicationName = typeof(PingController).Assembly.GetName().Name });
        // Port 0 lets the operating system choose a free port; app.Urls then reports the bound
        // address the clients use.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        configure(builder);
        var app = builder.Build();
        use(app);
        await app.StartAsync();
        return app;
    }

    [Fact]
    public async Task Startups_ConfigureServicesByStartupOrder_AndConfigureByOrderAtTheAppStage()
    {
        // Cleared so that startups left in the static list by another run do not add to this one.
        App.AppStartups.Clear();
        await using var app = await StartWeb(b =>
        {
            b.Services.AddAppStartups(b.Configuration);
            // Services are registered in StartupOrder order (first, then second).
            Assert.Equal(new[] { "first", "second" }, Marks(b.Services));
        }, a => a.UseAppStartups().Run(context => context.Response.WriteAsync("ok")));
        Assert.Same(app.Services, App.ServiceProvider);

        var response = await new HttpClient().GetAsync(app.Urls.First());
        // Headers come back as second, first, so Configure runs in Order order (10 before 20), the
        // reverse of service registration.
        Assert.Equal(new[] { "second", "first" }, response.Headers.GetValues("X-Startup"));

        App.AppStartups.Clear();
        var services = new ServiceCollection().AddStartups();
        var marks = Marks(services);
        // Sorting the first two marks lets "extra" and "second" appear in either order, while the
        // third must be "first"; App.AppStartups then holds SecondStartup before FirstStartup.
        Assert.Equal(new[] { "extra", "second", "first" }, marks.Take(2).Order().Append(marks[2]));
        Assert.Equal(new[] { typeof(SecondStartup), typeof(FirstStartup) }, App.AppStartups.Select(s => s.GetType()));
    }

    [Fact]
    public void ConventionDi_RegistersVisionMarkedClasses_AndAssemblyResignMapsByName()
    {
        var services = new ServiceCollection().AddVisionFrameworkCore();
        bool Has(Type service, Type impl, ServiceLifetime life) =>
            services.Any(d => d.ServiceType == service && d.ImplementationType == impl && d.Lifetime == life);

        Assert.True(Has(typeof(IGreeter), typeof(Greeter), ServiceLifetime.Scoped) && Has(typeof(Greeter), typeof(Greeter), ServiceLifetime.Scoped));
        Assert.False(Has(typeof(IDisposable), typeof(Greeter), ServiceLifetime.Scoped));
        Assert.True(Has(typeof(Clock), typeof(Clock), ServiceLifetime.Transient) && Has(typeof(Counter), typeof(Counter), ServiceLifetime.Singleton));
        // The test expects Elsewhere.OutsideService to stay unregistered even though the
        // convention scan ran.
        Assert.DoesNotContain(services, d => d.ImplementationType == typeof(Elsewhere.OutsideService));

        // SqlFooStore is registered as IFooStore, scoped, but no registration is made for
        // IDisposable even though Greeter implements it.
        services.AssemblyResign(new[] { typeof(Greeter), typeof(SqlFooStore) }, new[] { typeof(IFooStore), typeof(IDisposable) });
        Assert.True(Has(typeof(IFooStore), typeof(SqlFooStore), ServiceLifetime.Scoped));
        Assert.DoesNotContain(services, d => d.ServiceType == typeof(IDisposable));

        var resigned = new ServiceCollection();
        // FooStoreSettings does not implement IFooStore, so only FooStore gives a descriptor and
        // Single succeeds.
        resigned.AssemblyResign(new[] { typeof(FooStoreSettings), typeof(FooStore) }, new[] { typeof(IFooStore) });
        Assert.Equal(typeof(FooStore), resigned.Single().ImplementationType);
    }

    [Fact]
    public void ObjectMapper_MapsNamesWithoutRegardToCase()
    {
        using var provider = new ServiceCollection().AddObjectMapper().BuildServiceProvider();
        using var scope = provider.CreateScope();
        var target = scope.ServiceProvider.GetRequiredService<IMapper>().Map<Target>(new Source { UserName = "ann", Age = 7 });
        Assert.Equal(("ann", 7), (target.Username, target.AGE));
    }

    [Fact]
    public void DbContextLocatorMapping_ResolvesTheLocatorToItsContext_PastAnAssemblyThatFailsToLoad()
    {
        // 已加载的程序集中有一个无法加载的类型（其基类所在的程序集不存在）
        var missing = new PersistedAssemblyBuilder(new AssemblyName("Missing.Dependency"), typeof(object).Assembly);
        var baseType = missing.DefineDynamicModule("Missing.Dependency").DefineType("Base", TypeAttributes.Public);
        baseType.CreateType();
        // Base exists only in Missing.Dependency, which is never saved or loaded, so Derived in
        // the loaded Broken.Types points to a base type that cannot be resolved.
        var broken = new PersistedAssemblyBuilder(new AssemblyName("Broken.Types"), typeof(object).Assembly);
        broken.DefineDynamicModule("Broken.Types").DefineType("Derived", TypeAttributes.Public, baseType).CreateType();
        using var image = new MemoryStream();
        broken.Save(image);
        Assembly.Load(image.ToArray());

        // The context is only resolved, never queried; the test expects the locator mapping to get
        // past the broken assembly and return the same scoped RepoDbContext for RepoLocator.
        var services = new ServiceCollection().AddVisionFrameworkCore()
            .AddPostgreSqlDbContext<RepoDbContext, RepoLocator>(Pg.Connection("vf_unused"))
            .AddDbContextLocatorMapping();
        using var provider = services.BuildServiceProvider();
        using var scope = provider.CreateScope();
        Assert.Same(scope.ServiceProvider.GetRequiredService<RepoDbContext>(), scope.ServiceProvider.GetRequiredService(typeof(RepoLocator)));
    }

    [Fact]
    public async Task RemoteRequest_Controllers_AndCors_AnswerOverHttp()
    {
        // The flag shows that the callback given to AddRemoteRequest actually ran before the app
        // started.
        var configured = false;
        await using var app = await StartWeb(b =>
        {
            b.Services.AddRemoteRequest(_ => configured = true);
            b.Services.AddVisionFrameworkControllers().AddVisionFrameworkCors();
        }, a => { a.UseCors(); a.MapControllers(); });
        Assert.True(configured);

        var client = app.Services.GetRequiredService<IHttpClientFactory>().CreateClient();
        // The Origin header makes this a cross-origin request, so the CORS middleware adds
        // Access-Control-Allow-Origin, expected to be "*".
        var request = new HttpRequestMessage(HttpMethod.Get, app.Urls.First() + "/api/ping") { Headers = { { "Origin", "http://elsewhere.test" } } };
        var response = await client.SendAsync(request);
        Assert.Equal("pong", await response.Content.ReadAsStringAsync());
        Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());

        var api = app.Services.GetRequiredService<IApiDescriptionGroupCollectionProvider>().ApiDescriptionGroups.Items;
        Assert.Contains(api.SelectMany(g => g.Items), d => d.RelativePath == "api/ping");
    }

#pragma warning disable SYSLIB0014
    [Fact]
    public void ApproveAllCerts_AddsTheValidationCallbackAsWritten()
    {
        // The callback is cleared first so the assertions see only what ApproveAllCerts installs:
        // acceptance with no policy errors and rejection on a name mismatch.
        ServicePointManager.ServerCertificateValidationCallback = null;
        new ServiceCollection().ApproveAllCerts();
        var callback = ServicePointManager.ServerCertificateValidationCallback!;
        Assert.True(callback(this, null, null, SslPolicyErrors.None));
        Assert.False(callback(this, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
    }
#pragma warning restore SYSLIB0014
}
