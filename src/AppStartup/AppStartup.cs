using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting;

namespace VisionFramework.Core.AppStartup;

/// <summary>
/// 应用启动基类
/// </summary>
public abstract class AppStartup
{
    /// <summary>
    /// 方法在应用初始化阶段被调用，用于添加服务进应用
    /// </summary>
    /// <param name="services"></param>
    public virtual void ConfigureServices(IServiceCollection services)
    {
    }

    /// <summary>
    /// 配置应用中间件
    /// </summary>
    /// <param name="app"></param>
    /// <param name="env"></param>
    public virtual void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
    }

    /// <summary>
    /// 配置中间件执行顺序，值越小优先级越高
    /// </summary>
    public virtual int Order => 0;
}
