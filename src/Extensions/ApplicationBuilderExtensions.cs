/*
 * Runs the configure phase of the startups collected during service registration, in ascending
 * Order, after publishing the built provider to App.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using VisionFramework.Core.ServiceLocator;

namespace VisionFramework.Core.Extensions;

/// <summary>
/// 应用中间件配置扩展
/// </summary>
public static class ApplicationBuilderExtensions
{
    /// <summary>
    /// 设置应用服务提供器，并按 Order 从小到大调用各 AppStartup 的 Configure
    /// </summary>
    /// <param name="app"></param>
    /// <returns></returns>
    public static IApplicationBuilder UseAppStartups(this IApplicationBuilder app)
    {
        // This is set before any Configure runs, so startups can resolve services through
        // App.ServiceProvider.
        App.ServiceProvider = app.ApplicationServices;
        var env = app.ApplicationServices.GetRequiredService<IWebHostEnvironment>();

        foreach (var appStartup in App.AppStartups.OrderBy(startup => startup.Order))
        {
            appStartup.Configure(app, env);
        }

        return app;
    }
}
