/*
 * Keeps a process-wide map from a locator type to the context type registered for it. Registration
 * adds or overwrites an entry, and lookup throws for a locator with no entry, so a locator must be
 * registered before it is checked. GetAllDescriptors returns the live dictionary, not a copy.
 */
using System;
using System.Collections.Concurrent;

namespace VisionFramework.Core.Database;

/// <summary>
/// 数据库渗透类
/// </summary>
internal static class Penetrates
{
    /// <summary>
    /// 数据库上下文类型映射关系
    /// </summary>
    internal static readonly ConcurrentDictionary<Type, Type> DbContextDescriptors = new ConcurrentDictionary<Type, Type>();

    /// <summary>
    /// 检查数据库上下文定位器是否已注册
    /// </summary>
    /// <param name="dbContextLocator">定位器类型</param>
    /// <param name="dbContextType">输出：如果已注册，则返回上下文类型</param>
    /// <returns>是否已注册</returns>
    internal static bool CheckDbContextLocator(Type dbContextLocator, out Type dbContextType)
    {
        // 1. 使用 TryGetValue（判断是否存在并取数据）
        // 这是 ConcurrentDictionary 最安全的判断方式
        if (DbContextDescriptors.TryGetValue(dbContextLocator, out dbContextType))
        {
            // The method returns true or throws, so callers never see false.
            return true;
        }

        // 2. 如果能走到这一行，说明“定位器”是没注册过的
        throw new InvalidOperationException($"数据库上下文定位器 [{dbContextLocator.Name}] 未注册，" +
            $"请先调用 services.RegisterDbContext<TDbContext, TDbContextLocator>() 进行注册");
    }

    /// <summary>
    /// 注册数据库上下文类型映射关系
    /// </summary>
    /// <param name="dbContextLocator">定位器类型</param>
    /// <param name="dbContextType">上下文类型</param>
    internal static void RegisterDbContextDescriptor(Type dbContextLocator, Type dbContextType)
    {
        // ConcurrentDictionary.AddOrUpdate 本身就是线程安全的
        DbContextDescriptors.AddOrUpdate(
            dbContextLocator,
            dbContextType,
            (key, value) => dbContextType);

        // Registering the same locator again replaces its context type, the last registration
        // wins, and every registration is logged.
        Console.WriteLine($"[Penetrates] 注册映射关系: {dbContextLocator.Name} -> {dbContextType.Name}");
    }

    /// <summary>
    /// 获取所有注册的类型映射关系（用于调试或批量处理）
    /// </summary>
    internal static ConcurrentDictionary<Type, Type> GetAllDescriptors()
    {
        // 直接返回字典更高效，但允许外部修改
        return DbContextDescriptors;
    }
}
