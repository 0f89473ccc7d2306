/*
 * Holds process-wide state shared by the extensions: the types of loaded assemblies, the built
 * service provider, and the startup instances gathered at registration.
 */
namespace VisionFramework.Core.ServiceLocator;

/// <summary>
/// 全局应用类
/// </summary>
public static class App
{
    /// <summary>
    /// 应用有效程序集中的类型（跳过无法加载类型的程序集）
    /// </summary>
    public static IEnumerable<Type> EffectiveTypes => AppDomain.CurrentDomain.GetAssemblies()
        .SelectMany(assembly =>
        {
            // The type list is rebuilt on every read, so assemblies loaded later are included; an
            // assembly whose GetTypes throws adds no types.
            try
            {
                return assembly.GetTypes();
            }
            catch (System.Exception ex)
            {
                Console.WriteLine($"跳过程序集 {assembly.FullName}，原因: {ex.Message}");
                return Array.Empty<Type>();
            }
        }).ToList();

    /// <summary>
    /// 应用服务提供器
    /// </summary>
    public static IServiceProvider? ServiceProvider { get; set; }

    /// <summary>
    /// 应用启动配置集合
    /// </summary>
    public static List<AppStartup.AppStartup> AppStartups { get; } = new();
}
