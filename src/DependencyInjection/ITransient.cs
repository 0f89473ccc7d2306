namespace VisionFramework.Core.DependencyInjection;

/// <summary>
/// 瞬时服务注册依赖
/// </summary>
public interface ITransient
{
}
