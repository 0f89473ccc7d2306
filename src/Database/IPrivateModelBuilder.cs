namespace VisionFramework.Core.Database;

/// <summary>
/// 参与模型构建的非实体类型
/// </summary>
public interface IPrivateModelBuilder
{
}
