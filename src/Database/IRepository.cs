using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace VisionFramework.Core.Database;

/// <summary>
/// EF Core仓储
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
/// <typeparam name="TDbContextLocator">实体所在数据库定位器</typeparam>
public interface IRepository<TEntity, TDbContextLocator>
    where TEntity : class, IEntity<TDbContextLocator>, new()
    where TDbContextLocator : class, IDbContextLocator
{
    /// <summary>
    /// 实体集合
    /// </summary>
    IQueryable<TEntity> Entities { get; }

    /// <summary>
    /// 更改跟踪器
    /// </summary>
    ChangeTracker ChangeTracker { get; }

    /// <summary>
    /// 动态切换数据库连接字符串
    /// </summary>
    void ChangeDatabase(string connectionString);

    /// <summary>
    /// 动态切换实体类型和DbContextLocator
    /// </summary>
    /// <typeparam name="TChangeEntity">目标实体类型</typeparam>
    /// <typeparam name="TChangeDbContextLocator">目标数据库定位器</typeparam>
    IRepository<TChangeEntity, TChangeDbContextLocator> Change<TChangeEntity, TChangeDbContextLocator>()
        where TChangeEntity : class, IEntity<TChangeDbContextLocator>, new()
        where TChangeDbContextLocator : class, IDbContextLocator;

    /// <summary>
    /// 新增实体并保存
    /// </summary>
    /// <param name="entity">实体</param>
    /// <param name="ignoreNullValues">是否忽略空值</param>
    EntityEntry<TEntity> InsertNow(TEntity entity, bool ignoreNullValues = false);

    /// <summary>
    /// 批量新增实体并保存
    /// </summary>
    /// <param name="entities">实体集合</param>
    void InsertNow(IEnumerable<TEntity> entities);

    /// <summary>
    /// 新增实体并保存（异步）
    /// </summary>
    /// <param name="entity">实体</param>
    /// <param name="ignoreNullValues">是否忽略空值</param>
    Task<EntityEntry<TEntity>> InsertNowAsync(TEntity entity, bool ignoreNullValues = false);

    /// <summary>
    /// 批量新增实体并保存（异步）
    /// </summary>
    /// <param name="entities">实体集合</param>
    Task InsertNowAsync(IEnumerable<TEntity> entities);

    /// <summary>
    /// 查找符合条件实体
    /// </summary>
    /// <param name="predicate">查询条件表达式</param>
    TEntity SingleOrDefault(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 更新实体
    /// </summary>
    /// <param name="entity">实体</param>
    EntityEntry<TEntity> Update(TEntity entity);

    /// <summary>
    /// 批量更新实体
    /// </summary>
    /// <param name="entities">实体集合</param>
    void Update(TEntity[] entities);

    /// <summary>
    /// 更新实体（异步）
    /// </summary>
    /// <param name="entity">实体</param>
    Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity);

    /// <summary>
    /// 批量更新实体（异步）
    /// </summary>
    /// <param name="entities">实体集合</param>
    Task UpdateAsync(TEntity[] entities);

    /// <summary>
    /// 保存所有变更到数据库
    /// </summary>
    int SaveNow();

    /// <summary>
    /// 附加实体到上下文
    /// </summary>
    /// <param name="entity">实体</param>
    EntityEntry<TEntity> Attach(TEntity entity);

    /// <summary>
    /// 取消实体跟踪
    /// </summary>
    /// <param name="entity">实体</param>
    void Detach(TEntity entity);

    /// <summary>
    /// 取消实体跟踪（object类型）
    /// </summary>
    /// <param name="entity">实体</param>
    void Detach(object entity);

    /// <summary>
    /// 获取实体状态
    /// </summary>
    /// <param name="entity">实体</param>
    EntityState EntityEntryState(TEntity entity);

    /// <summary>
    /// 修改实体状态
    /// </summary>
    /// <param name="entity">实体</param>
    /// <param name="entityState">实体状态</param>
    void ChangeEntityState(TEntity entity, EntityState entityState);

    /// <summary>
    /// 根据主键删除实体
    /// </summary>
    /// <param name="key">主键</param>
    bool DeleteByKey(object key);

    /// <summary>
    /// 删除实体
    /// </summary>
    /// <param name="key">主键</param>
    EntityEntry<TEntity> Delete(object key);

    /// <summary>
    /// 根据主键删除实体（异步）
    /// </summary>
    /// <param name="key">主键</param>
    Task<EntityEntry<TEntity>> DeleteAsync(object key);

    /// <summary>
    /// 统计满足条件记录数
    /// </summary>
    /// <param name="predicate">查询条件表达式</param>
    int Count(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 判断是否存在满足条件记录
    /// </summary>
    /// <param name="predicate">查询条件表达式</param>
    bool Any(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 判断是否存在满足条件记录
    /// </summary>
    /// <param name="predicate">查询条件表达式</param>
    bool IsExists(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 查询满足条件实体
    /// </summary>
    /// <param name="predicate">查询条件表达式</param>
    IQueryable<TEntity> Where(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 查询满足条件实体列表
    /// </summary>
    /// <param name="predicate">查询条件表达式</param>
    List<TEntity> GetList(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 获取可查询的实体集合
    /// </summary>
    /// <param name="tracking">是否跟踪实体</param>
    IQueryable<TEntity> AsQueryable(bool tracking = true);

    /// <summary>
    /// 插入实体（不保存）
    /// </summary>
    /// <param name="entity">实体</param>
    EntityEntry<TEntity> Insert(TEntity entity);

    /// <summary>
    /// 异步插入实体（不保存）
    /// </summary>
    /// <param name="entity">实体</param>
    Task<EntityEntry<TEntity>> InsertAsync(TEntity entity);

    /// <summary>
    /// 异步批量插入实体（不保存）
    /// </summary>
    /// <param name="entities">实体集合</param>
    Task InsertAsync(IEnumerable<TEntity> entities);

    /// <summary>
    /// 获取数据库连接
    /// </summary>
    DatabaseFacade Database { get; }

    /// <summary>
    /// 执行原生 SQL 查询（SELECT），返回实体列表
    /// </summary>
    /// <param name="sql">带参数占位符的 SQL，如 "SELECT * FROM users WHERE id = {0}"</param>
    /// <param name="parameters">参数值</param>
    /// <returns>查询结果集</returns>
    Task<List<T>> SqlQueryAsync<T>(string sql, params object[] parameters);

    /// <summary>
    /// 执行原生 SQL 非查询（INSERT/UPDATE/DELETE），返回影响行数
    /// </summary>
    /// <param name="sql">带参数占位符的 SQL，如 "UPDATE users SET name = {0} WHERE id = {1}"</param>
    /// <param name="parameters">参数值</param>
    /// <returns>影响的行数</returns>
    Task<int> SqlNonQueryAsync(string sql, params object[] parameters);

    /// <summary>
    /// 转换为分页列表
    /// </summary>
    /// <param name="predicate">查询条件</param>
    /// <param name="pageIndex">页码（从1开始）</param>
    /// <param name="pageSize">每页大小</param>
    /// <param name="orderBy">排序表达式</param>
    /// <param name="ascending">是否升序</param>
    Task<PagedList<TEntity>> ToPagedListAsync<TKey>(
        System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate,
        int pageIndex,
        int pageSize,
        System.Linq.Expressions.Expression<Func<TEntity, TKey>> orderBy,
        bool ascending = true);
    /// <summary>
    /// 异步统计满足条件记录数
    /// </summary>
    Task<int> CountAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步判断是否存在满足条件记录
    /// </summary>
    Task<bool> AnyAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步查找满足条件实体
    /// </summary>
    Task<TEntity> SingleOrDefaultAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步查询满足条件实体
    /// </summary>
    Task<List<TEntity>> WhereAsync(System.Linq.Expressions.Expression<Func<TEntity, bool>> predicate);

    /// <summary>
    /// 异步保存所有变更到数据库
    /// </summary>
    Task<int> SaveNowAsync();

    /// <summary>
    /// 异步根据主键删除实体（返回是否成功）
    /// </summary>
    Task<bool> DeleteByKeyAsync(object key);
}
