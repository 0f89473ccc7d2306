namespace VisionFramework.Core.Database;

/// <summary>
/// 实体接口：指定实体所属的数据库上下文定位器
/// </summary>
/// <typeparam name="TDbContextLocator">数据库上下文定位器</typeparam>
public interface IEntity<TDbContextLocator>
    where TDbContextLocator : class, IDbContextLocator
{
}
