namespace VisionFramework.Core.Database;

/// <summary>
/// MongoDB 实体接口
/// </summary>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IMongoDBEntity<TKey>
{
    /// <summary>
    /// 主键
    /// </summary>
    TKey Id { get; set; }

    /// <summary>
    /// 创建时间
    /// </summary>
    DateTime? CreatedTime { get; set; }

    /// <summary>
    /// 更新时间
    /// </summary>
    DateTime? UpdatedTime { get; set; }
}
