namespace VisionFramework.Core.DependencyInjection;

/// <summary>
/// 作用域服务注册依赖
/// </summary>
public interface IScoped
{
}
