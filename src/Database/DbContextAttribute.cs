using System;

namespace VisionFramework.Core.Database;

/// <summary>
/// 数据库上下文特性：用于标识实体所属的数据库上下文
/// 注意：此特性为向后兼容，建议使用 IEntity<TDbContextLocator> 接口替代
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class DbContextAttribute : Attribute
{
    /// <summary>
    /// DbContext 定位器类型
    /// </summary>
    public Type DbContextLocator { get; set; }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="dbContextLocator">DbContext 定位器类型</param>
    public DbContextAttribute(Type dbContextLocator)
    {
        DbContextLocator = dbContextLocator;
    }
}
