/*
 * Extension methods on IServiceCollection. One pairs interface types with implementation types by
 * name and registers each pair as scoped. The other configures Mapster's global settings and
 * registers them with a scoped IMapper. The two methods share no state, so they can be called in
 * either order.
 */
using System.Reflection;
using Mapster;
using MapsterMapper;
using Microsoft.Extensions.DependencyInjection;

namespace VisionFramework.Core.DI;

/// <summary>
/// 依赖注入管理器
/// </summary>
public static class DIManager
{
    /// <summary>
    /// 解决接口与实现分离可能出现的无法按约定注入问题
    /// </summary>
    /// <param name="serviceCollection"></param>
    /// <param name="typesImpl"></param>
    /// <param name="typesInterface"></param>
    public static void AssemblyResign(this IServiceCollection serviceCollection, IEnumerable<Type> typesImpl,
        IEnumerable<Type> typesInterface)
    {
        // For each interface, the first character is dropped, and an implementation with exactly
        // the remaining name is preferred. Failing that, the first type whose name contains it is
        // used: IOrderService maps to OrderService, or else to something like DefaultOrderService.
        // An interface with no match is skipped without error.
        foreach (var type in typesInterface)
        {
            //移除接口前缀 I
            string typeName = type.Name.Substring(1);

            // 定义Linq查询条件，查找对应的实现类型：名称与接口去掉前缀后相同的类型优先，其次为名称包含它的类型
            var implementationType = typesImpl.FirstOrDefault(w => w.Name == typeName) ?? typesImpl.FirstOrDefault(w => w.Name.Contains(typeName));
            //注册依赖注入关系
            if (implementationType != null)
            {
                // AddScoped appends rather than replaces, so an interface listed twice gets two
                // registrations.
                serviceCollection.AddScoped(type, implementationType);
            }
        }
    }
    
    /// <summary>
    /// 添加对象映射器
    /// </summary>
    /// <param name="services"></param>
    /// <param name="assemblies"></param>
    /// <returns></returns>
    public static IServiceCollection AddObjectMapper(this IServiceCollection services, params Assembly[] assemblies)
    {
        // GlobalSettings is process-wide, so the changes below affect every mapping that uses it,
        // not only this container.
        var typeAdapterConfig = TypeAdapterConfig.GlobalSettings;
        if (assemblies is { Length: > 0 })
        {
            typeAdapterConfig.Scan(assemblies);
        }
        // The next NameMatchingStrategy call overrides this one, so the composed
        // Flexible-then-IgnoreCase converters are what take effect.
        typeAdapterConfig.Default.NameMatchingStrategy(NameMatchingStrategy.Flexible).PreserveReference(true);
        // 在 Flexible 的基础上再忽略大小写，而不是以 IgnoreCase 取代 Flexible
        typeAdapterConfig.Default.NameMatchingStrategy(new NameMatchingStrategy
        {
            SourceMemberNameConverter = name => NameMatchingStrategy.IgnoreCase.SourceMemberNameConverter(NameMatchingStrategy.Flexible.SourceMemberNameConverter(name)),
            DestinationMemberNameConverter = name => NameMatchingStrategy.IgnoreCase.DestinationMemberNameConverter(NameMatchingStrategy.Flexible.DestinationMemberNameConverter(name))
        }).PreserveReference(true);

        // The same global config object is registered, and the ServiceMapper resolves it.
        services.AddSingleton(typeAdapterConfig);
        services.AddScoped<IMapper, ServiceMapper>();

        return services;
    }
}
