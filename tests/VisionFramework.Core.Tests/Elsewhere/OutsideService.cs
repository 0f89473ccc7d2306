using VisionFramework.Core.DependencyInjection;

namespace Elsewhere;

/// <summary>
/// 不在 Vision* 命名空间：约定注入应跳过
/// </summary>
public class OutsideService : IScoped { }
