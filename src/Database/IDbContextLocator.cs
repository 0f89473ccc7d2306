namespace VisionFramework.Core.Database;

/// <summary>
/// 数据库上下文定位器
/// </summary>
public interface IDbContextLocator
{
}
