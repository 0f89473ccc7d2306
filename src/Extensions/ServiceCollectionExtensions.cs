/*
 * Extends service registration for the framework. AddVisionFrameworkCore registers the open
 * repository and the mapper, then scans loaded types for the scoped, transient and singleton
 * marker interfaces. AddAppStartups finds AppStartup classes, creates them, stores them in
 * App.AppStartups and runs their ConfigureServices, leaving Configure for UseAppStartups after the
 * host is built. RegisterDbContext and AddDbContextLocatorMapping tie locator types to contexts,
 * and the remaining methods add HTTP client, controller and CORS setup.
 */
using System.Reflection;
using Microsoft.AspNetCore.Cors.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Configuration;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Mapster;
using MapsterMapper;
using VisionFramework.Core.AppStartup;
using VisionFramework.Core.DI;
using VisionFramework.Core.ServiceLocator;
using VisionFramework.Core.Database;
using VisionFramework.Core.DependencyInjection;

namespace VisionFramework.Core.Extensions;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// 添加VisionFramework核心服务
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection AddVisionFrameworkCore(this IServiceCollection services)
    {
        // This is an open generic registration: a request for IRepository<Product, ShopLocator> is
        // served by Repository<Product, ShopLocator>, one per scope.
        services.AddScoped(typeof(IRepository<,>), typeof(Repository<,>));
        
        // 初始化对象映射器
        services.AddObjectMapper();
        
        // 添加依赖注入
        {
            // 查找所有类型
            var implementationTypes = App.EffectiveTypes.Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition);

            // 遍历所有实现了Scoped接口的类型
            foreach (var implementationType in implementationTypes)
            {
                // Only types whose namespace starts with "Vision" are considered; a type with no
                // namespace is skipped because the null-conditional result is not true.
                if(implementationType.Namespace?.StartsWith("Vision") != true) continue;

                // 服务接口类型
                if (typeof(IScoped).IsAssignableFrom(implementationType)) 
                {
                    // 查找实现的接口类型
                    var serviceTypes = implementationType.GetInterfaces()
                        .Where(x => x != typeof(IScoped) && !x.FullName.StartsWith("System.")).ToList();
                    
                    // 如果找到了实现的接口，注册<接口,实现类>
                    if (serviceTypes.Any())
                    {
                        foreach (var item in serviceTypes)
                        {
                            // Each interface other than the marker and System ones gets its own
                            // mapping to this class, so a class with two such interfaces yields
                            // two registrations plus one for the class itself.
                            services.AddScoped(item,implementationType);
                        }
                    }

                    // 注册实现类自身
                    services.AddScoped(implementationType);
                }
                
                // The three marker checks are independent, so a class implementing more than one
                // marker is registered under each lifetime. When such a service type is resolved
                // singly, the registration added last takes effect.
                if (typeof(ITransient).IsAssignableFrom(implementationType)) 
                {
                    var serviceTypes = implementationType.GetInterfaces()
                        .Where(x => x != typeof(ITransient) && !x.FullName.StartsWith("System."))
                        .ToList();
                    
                    if (serviceTypes.Any())
                    {
                        foreach (var item in serviceTypes)
                        {
                            services.AddTransient(item,implementationType);
                        }
                    }

                    services.AddTransient(implementationType);
                }
                
                if (typeof(ISingleton).IsAssignableFrom(implementationType)) 
                {
                    var serviceTypes = implementationType.GetInterfaces()
                        .Where(x => x != typeof(ISingleton) && !x.FullName.StartsWith("System."))
                        .ToList();
                    
                    if (serviceTypes.Any())
                    {
                        foreach (var item in serviceTypes)
                        {
                            services.AddSingleton(item, implementationType);
                        }
                    }

                    // Singleton registrations by interface and by class are separate descriptors,
                    // so resolving the interface and resolving the class yield two different
                    // instances.
                    services.AddSingleton(implementationType);
                }
            }
        }
        
        return services;
    }

    /// <summary>
    /// 注册数据库上下文与定位器的映射关系
    /// </summary>
    /// <typeparam name="TDbContext">数据库上下文</typeparam>
    /// <typeparam name="TDbContextLocator">数据库上下文定位器</typeparam>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection RegisterDbContext<TDbContext, TDbContextLocator>(this IServiceCollection services)
        where TDbContext : DbContext
        where TDbContextLocator : class, IDbContextLocator
    {
        // Records the locator-to-context pair with Penetrates, whose lookup the factory below
        // depends on.
        Penetrates.RegisterDbContextDescriptor(typeof(TDbContextLocator), typeof(TDbContext));

        // 仓储通过定位器从当前作用域解析数据库上下文
        services.TryAddScoped<Func<Type, IScoped?, DbContext>>(serviceProvider => (dbContextLocator, _) =>
        {
            // The factory receives a locator type, gets the matching context type from Penetrates
            // and resolves that context from the scope it was created in. TryAddScoped keeps only
            // the first factory, which serves every registered locator, and the second parameter
            // is ignored.
            Penetrates.CheckDbContextLocator(dbContextLocator, out var dbContextType);
            return (DbContext)serviceProvider.GetRequiredService(dbContextType);
        });

        return services;
    }

    /// <summary>
    /// 自动注册DbContextLocator映射
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection AddDbContextLocatorMapping(this IServiceCollection services)
    {
        // 查找所有继承自AppDbContext的类
        var dbContextTypes = App.EffectiveTypes
            .Where(t => t.IsClass && !t.IsAbstract && !t.IsGenericTypeDefinition &&
                       t.BaseType != null && t.BaseType.IsGenericType &&
                       t.BaseType.GetGenericTypeDefinition() == typeof(AppDbContext<,>))
            .ToList();

        // Only classes whose direct base is AppDbContext<,> are found; a class that derives from
        // such a context is skipped.
        foreach (var dbContextType in dbContextTypes)
        {
            // 获取泛型参数 <TDbContext, TDbContextLocator>
            var genericArgs = dbContextType.BaseType!.GetGenericArguments();
            if (genericArgs.Length == 2)
            {
                // Example: ShopDbContext : AppDbContext<ShopDbContext, ShopLocator> gives
                // ShopDbContext and ShopLocator, and resolving ShopLocator then returns the
                // scope's ShopDbContext instance.
                var tDbContext = genericArgs[0];
                var tDbContextLocator = genericArgs[1];

                // 确保TDbContext就是当前类型
                if (tDbContext == dbContextType && typeof(IDbContextLocator).IsAssignableFrom(tDbContextLocator))
                {
                    // 注册映射：IDbContextLocator -> DbContextType
                    services.AddScoped(tDbContextLocator, serviceProvider => serviceProvider.GetRequiredService(tDbContext)); 
                    
                    Console.WriteLine($"已注册DbContext映射: {tDbContextLocator.Name} -> {tDbContext.Name}");
                }
            }
        }

        return services;
    }

    /// <summary>
    /// 添加AppStartup配置
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configuration"></param>
    /// <returns></returns>
    public static IServiceCollection AddAppStartups(this IServiceCollection services, IConfiguration configuration)
    {
        Console.WriteLine($"应用程序基础目录: {AppContext.BaseDirectory}");
        var baseDir = AppContext.BaseDirectory;
        
        // Candidate startup types are collected in two passes: first the assemblies already
        // loaded, then a fixed list of assembly files from the base directory.
        var startupTypes = new List<Type>();
        
        // 首先尝试从当前已加载的程序集中查找
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        Console.WriteLine($"已加载的程序集数量: {loadedAssemblies.Length}");
        
        foreach (var assembly in loadedAssemblies)
        {
            // GetTypes can throw for an assembly whose types fail to load; such an assembly is
            // logged and skipped without stopping the scan.
            try
            {
                // The query is lazy, so Any and Count below evaluate it again over the same
                // assembly.
                var types = assembly.GetTypes()
                    .Where(type => type.IsClass && !type.IsAbstract && 
                                typeof(AppStartup.AppStartup).IsAssignableFrom(type) && 
                                type != typeof(AppStartup.AppStartup));
                startupTypes.AddRange(types);
                
                if (types.Any())
                {
                    Console.WriteLine($"在程序集 {assembly.FullName} 中发现 {types.Count()} 个AppStartup类型");
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"扫描程序集 {assembly.FullName} 时出错: {ex.Message}");
            }
        }
        
        // 尝试从基目录加载可能尚未加载的程序集
        var assembliesToLoad = new[] { 
            "VisionCenter.DoMain", 
            "VisionCenter.Api", 
            "VisionCenter.Service",
            "VisionFramework.ApiAuthorization"
        };
        
        foreach (var assemblyName in assembliesToLoad)
        {
            try
            {
                // 检查是否已加载
                var alreadyLoaded = loadedAssemblies.FirstOrDefault(a => a.GetName().Name == assemblyName) != null;
                // An assembly already in the domain was covered by the first pass, so only missing
                // ones are loaded from baseDir. A name with no file there is logged and skipped.
                if (!alreadyLoaded)
                {
                    // 尝试加载程序集
                    var assemblyPath = Path.Combine(baseDir, $"{assemblyName}.dll");
                    if (File.Exists(assemblyPath))
                    {
                        Console.WriteLine($"尝试加载程序集: {assemblyPath}");
                        // LoadFrom adds the assembly to the current domain, so later
                        // App.EffectiveTypes reads include its types. A failure in loading or in
                        // GetTypes falls to the catch and is logged.
                        var assembly = Assembly.LoadFrom(assemblyPath);
                        
                        var types = assembly.GetTypes()
                            .Where(type => type.IsClass && !type.IsAbstract && 
                                                           typeof(AppStartup.AppStartup).IsAssignableFrom(type) && 
                                                           type != typeof(AppStartup.AppStartup));
                        startupTypes.AddRange(types);
                        
                        if (types.Any())
                        {
                            Console.WriteLine($"在程序集 {assemblyName} 中发现 {types.Count()} 个AppStartup类型");
                        }
                    }
                    else
                    {
                        Console.WriteLine($"程序集文件不存在: {assemblyPath}");
                    }
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"加载程序集 {assemblyName} 时出错: {ex.Message}");
            }
        }
        
        // 按顺序排序
        startupTypes = startupTypes
            .Distinct()
            .OrderBy(type => type.GetCustomAttribute<StartupOrderAttribute>()?.Order ?? 0)
            .ToList();
            
        // startupTypes is now deduplicated and sorted by ascending StartupOrder value, with 0 for
        // classes without the attribute. For example, orders -1, none and 5 run as -1, 0, 5, and
        // ties stay in discovery order.
        Console.WriteLine($"总共发现 {startupTypes.Count} 个AppStartup实现类:");
        foreach (var startupType in startupTypes)
        {
            Console.WriteLine($"  - {startupType.FullName} (程序集: {startupType.Assembly.GetName().Name})");
        }

        foreach (var startupType in startupTypes)
        {
            try
            {
                // Activator needs a public parameterless constructor; if it is missing or the
                // constructor throws, the catch logs and rethrows.
                var appStartup = Activator.CreateInstance(startupType) as AppStartup.AppStartup;
                if (appStartup != null)
                {
                    // The instance is stored so UseAppStartups can call its Configure after the
                    // host is built, while ConfigureServices runs here, when services can still be
                    // added.
                    App.AppStartups.Add(appStartup);
                    // 在注册服务之前执行ConfigureServices
                    appStartup.ConfigureServices(services);
                    Console.WriteLine($"成功配置AppStartup: {startupType.FullName}");
                }
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"配置AppStartup失败 {startupType.FullName}: {ex.Message}");
                Console.WriteLine($"错误详情: {ex}");
                
                // 提供更详细的诊断信息
                if (ex.Message.Contains("Unable to resolve service") || ex.Message.Contains("DbContext"))
                {
                    // These hints print only when the message mentions unresolved services or
                    // DbContext.
                    Console.WriteLine($"注意: 这个错误通常是因为在AppStartup中尝试使用依赖注入，但此时DI容器还没有完全配置好。");
                    Console.WriteLine($"建议: 在AppStartup中只注册服务，不要尝试解析服务。");
                }

                // The failure is rethrown, so one failing startup stops registration and the
                // remaining startups are not configured.
                throw;
            }
        }

        return services;
    }

    /// <summary>
    /// Offers another way to discover startups: it scans App.EffectiveTypes, creates startups in
    /// descending StartupOrder value and adds them to App.AppStartups. It then calls, by
    /// reflection, every public instance void method whose first parameter is IServiceCollection,
    /// passing services.
    /// </summary>
    public static IServiceCollection AddStartups(this IServiceCollection services)
    {
        // 排序（从大到小）
        var startupTypes = App.EffectiveTypes
            .Where(u => typeof(AppStartup.AppStartup).IsAssignableFrom(u) && u is { IsClass: true, IsAbstract: false, IsGenericType: false })
            .OrderByDescending(u => GetStartupOrder(u));
        // Ties keep discovery order because OrderByDescending is stable; for example, orders 10, 0
        // and -2 are handled in that sequence.
        foreach (var startupType in startupTypes)
        {
            if (Activator.CreateInstance(startupType) is AppStartup.AppStartup appStartup)
            {
                App.AppStartups.Add(appStartup);

                // 查找返回值是void,参数列表1个或者多个且第一个参数是IServiceCollection的公共实例方法
                var methodInfos = startupType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .Where(u => u.ReturnType == typeof(void) 
                                && u.GetParameters().Length > 0 
                                && u.GetParameters().First().ParameterType == typeof(IServiceCollection));
                if(methodInfos.Any())
                {
                    foreach (var methodInfo in methodInfos)
                    {
                        methodInfo.Invoke(appStartup, [services]);
                    }
                }
            }
        }
        return services;
    }
    
    /// <summary>
    /// Reads the StartupOrder attribute, returning 0 when a class lacks it.
    /// </summary>
    private static int GetStartupOrder(Type type)
    {
        return type.GetCustomAttribute<StartupOrderAttribute>()?.Order ?? 0;
    }
    
    /// <summary>
    /// 设置HTTP请求处理器
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configure"></param>
    /// <param name="includeDefaultHttpClient"></param>
    /// <returns></returns>
    public static IServiceCollection AddRemoteRequest(
        this IServiceCollection services, Action<IServiceCollection>? configure = null, bool includeDefaultHttpClient = true)
    {
        // The default client is registered under the empty name with a fresh HttpClientHandler as
        // its primary handler, before configure adds further clients.
        if (includeDefaultHttpClient)
        {
            services.AddHttpClient(string.Empty).ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());
        }

        configure?.Invoke(services);
        return services;
    }

    public static void ApproveAllCerts(this IServiceCollection services)
    {
        System.Net.ServicePointManager.ServerCertificateValidationCallback += (sender, certificate, chain, errors) => errors == System.Net.Security.SslPolicyErrors.None;
    }
    
    /// <summary>
    /// 添加控制器服务
    /// </summary>
    /// <param name="services"></param>
    /// <returns></returns>
    public static IServiceCollection AddVisionFrameworkControllers(this IServiceCollection services)
    {
        // Registers MVC controllers and the endpoint metadata explorer used by API description
        // tools.
        services.AddControllers();
        
        // API Endpoint 文档说明
        services.AddEndpointsApiExplorer();
        
        return services;
    }

    /// <summary>
    /// 添加跨域配置
    /// </summary>
    /// <param name="services"></param>
    /// <param name="configureOptions"></param>
    /// <returns></returns>
    public static IServiceCollection AddVisionFrameworkCors(this IServiceCollection services, Action<CorsOptions>? configureOptions = null)
    {
        services.AddCors(options =>
        {
            options.AddDefaultPolicy(policy =>
            {
                // The default policy allows any origin, header and method, and the app applies it
                // through UseCors. configureOptions runs afterwards, so it can add named policies
                // or replace the default.
                policy.AllowAnyOrigin()
                    .AllowAnyHeader()
                    .AllowAnyMethod();
            });
            
            configureOptions?.Invoke(options);
        });
        
        return services;
    }
}

/// <summary>
/// 启动顺序特性
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class StartupOrderAttribute : Attribute
{
    /// <summary>
    /// Lower values run first in AddAppStartups and later in AddStartups; classes without the
    /// attribute count as 0.
    /// </summary>
    public int Order { get; }
    
    public StartupOrderAttribute(int order)
    {
        Order = order;
    }
}
