namespace VisionFramework.Core.DependencyInjection;

/// <summary>
/// 单例服务注册依赖
/// </summary>
public interface ISingleton
{
}
