using System.Linq.Expressions;
using MongoDB.Driver;

namespace VisionFramework.Core.Database;

/// <summary>
/// MongoDB 仓储
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TKey">主键类型</typeparam>
public interface IMongoDBRepository<TEntity, TKey>
    where TEntity : class, IMongoDBEntity<TKey>
{
    /// <summary>
    /// 插入单个文档
    /// </summary>
    void Insert(TEntity entity);

    /// <summary>
    /// 异步插入单个文档
    /// </summary>
    Task InsertAsync(TEntity entity);

    /// <summary>
    /// 批量插入文档
    /// </summary>
    void BatchInsert(IEnumerable<TEntity> entities);

    /// <summary>
    /// 异步批量插入文档
    /// </summary>
    Task BatchInsertAsync(IEnumerable<TEntity> entities);

    /// <summary>
    /// 根据查询条件获取匹配的第一个文档对象
    /// </summary>
    TEntity Get(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步根据查询条件获取匹配的第一个文档对象
    /// </summary>
    Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据主键完全替换匹配的文档
    /// </summary>
    ReplaceOneResult Update(TEntity entity);

    /// <summary>
    /// 异步根据主键完全替换匹配的文档
    /// </summary>
    Task<ReplaceOneResult> UpdateAsync(TEntity entity);

    /// <summary>
    /// 根据条件批量部分更新
    /// </summary>
    UpdateResult UpdateMany(Expression<Func<TEntity, bool>> predicate, UpdateDefinition<TEntity> update);

    /// <summary>
    /// 异步根据条件批量部分更新
    /// </summary>
    Task<UpdateResult> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate, UpdateDefinition<TEntity> update);

    /// <summary>
    /// 根据主键删除匹配的文档
    /// </summary>
    DeleteResult Delete(TKey key);

    /// <summary>
    /// 根据查询条件删除匹配的第一个文档
    /// </summary>
    DeleteResult Delete(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据主键异步删除匹配的文档
    /// </summary>
    Task<DeleteResult> DeleteByKeyAsync(TKey key);

    /// <summary>
    /// 根据查询条件异步删除匹配的第一个文档
    /// </summary>
    Task<DeleteResult> DeleteAsync(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据查询条件统计数量
    /// </summary>
    long Count(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步根据查询条件统计数量
    /// </summary>
    Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据查询条件判断是否存在匹配的文档
    /// </summary>
    bool Exists(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据查询条件异步判断是否存在匹配的文档
    /// </summary>
    Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 查询多个数据集
    /// </summary>
    IEnumerable<TEntity> AsEnumerable(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步查询多个数据集
    /// </summary>
    Task<List<TEntity>> AsAsyncEnumerable(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据查询条件查询匹配的数据集
    /// </summary>
    IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步根据查询条件查询匹配的数据集
    /// </summary>
    Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 根据查询条件和排序查询匹配的数据集
    /// </summary>
    IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort);

    /// <summary>
    /// 异步根据查询条件和排序查询匹配的数据集
    /// </summary>
    Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort);

    /// <summary>
    /// 获取分页数据的实体集合（页码从 0 开始）
    /// </summary>
    List<TEntity> GetPagedList(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort);

    /// <summary>
    /// 异步获取分页数据的实体集合（页码从 0 开始）
    /// </summary>
    Task<List<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort);

    /// <summary>
    /// 获取分页数据的投影集合（页码从 0 开始）
    /// </summary>
    List<NewEntity> GetPagedList<NewEntity>(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort, Expression<Func<TEntity, NewEntity>> projectionDefinition);

    /// <summary>
    /// 异步获取分页数据的投影集合（页码从 0 开始）
    /// </summary>
    Task<List<NewEntity>> GetPagedListAsync<NewEntity>(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort, Expression<Func<TEntity, NewEntity>> projectionDefinition);
}
