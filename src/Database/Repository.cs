/*
 * Wraps one DbContext and the DbSet of a single entity type, with the context chosen by a locator
 * type. The constructor resolves the context once, through a factory delegate taken from the
 * service provider. Every query, insert, update, delete, raw SQL call and save then goes through
 * that one context, so tracked changes build up across method calls. Insert, Update, Delete,
 * Attach and the state methods only change tracking; rows reach the database on SaveNow,
 * SaveNowAsync or the *Now insert methods. Change builds a repository over another context through
 * the global ServiceLocator, and ChangeDatabase points the shared context at a new connection
 * string.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using System.Linq.Expressions;
using VisionFramework.Core.Database.Extensions;
using VisionFramework.Core.DependencyInjection;

namespace VisionFramework.Core.Database
{
    /// <summary>
    /// 通用数据存储库
    /// </summary>
    /// <remarks>
    /// 构造仓储工厂。
    /// 通过 TDbContextLocator 从容器中解析数据库上下文。
    /// </remarks>
    public class Repository<TEntity, TDbContextLocator> : IRepository<TEntity, TDbContextLocator>
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        #region 字段及构造函数

        /// <summary>
        /// Resolved once per repository and never disposed by this class, so its lifetime is set by
        /// whatever the factory returns.
        /// </summary>
        private readonly DbContext _dbContext;
        private readonly DbSet<TEntity> _dbSet;

        public Repository(IServiceProvider serviceProvider)
        {
            // The factory delegate is looked up by its exact Func type and called with the locator
            // type and a null scope. If the delegate is not registered, or it returns null,
            // construction fails with InvalidOperationException.
            _dbContext = serviceProvider.GetService<Func<Type, IScoped?, DbContext>>()?.Invoke(typeof(TDbContextLocator), null)
                ?? throw new InvalidOperationException("无法解析数据库上下文定位器 [" + typeof(TDbContextLocator).Name + "]");
            _dbSet = _dbContext.Set<TEntity>();
        }

        #endregion

        #region 属性

        /// <summary>
        /// Gives the same tracked query as AsQueryable(true).
        /// </summary>
        public IQueryable<TEntity> Entities => _dbSet.AsQueryable();

        public ChangeTracker ChangeTracker => _dbContext.ChangeTracker;
        public DbContext DynamicContext => _dbContext;
        #endregion

        #region 方法
        /// <summary>
        /// 查询实体
        /// </summary>
        public IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate) => _dbSet.Where(predicate);

        /// <summary>
        /// 查询实体
        /// </summary>
        public async Task<List<TEntity>> WhereAsync(Expression<Func<TEntity, bool>> predicate)
            => await _dbSet.Where(predicate).ToListAsync();

        /// <summary>
        /// 查询实体
        /// </summary>
        public TEntity? SingleOrDefault(Expression<Func<TEntity, bool>> predicate) => _dbSet.SingleOrDefault(predicate);

        /// <summary>
        /// 查询实体
        /// </summary>
        public async Task<TEntity?> SingleOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => await _dbSet.SingleOrDefaultAsync(predicate);
        /// <summary>
        /// 查询实体的数量
        /// </summary>
        public int Count(Expression<Func<TEntity, bool>> predicate) => _dbSet.Count(predicate);

        /// <summary>
        /// 查询实体的数量
        /// </summary>
        public async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => await _dbSet.CountAsync(predicate);

        /// <summary>
        /// 是否存在实体
        /// </summary>
        public bool Any(Expression<Func<TEntity, bool>> predicate) => _dbSet.Any(predicate);

        /// <summary>
        /// 是否存在实体
        /// </summary>
        public async Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate) => await _dbSet.AnyAsync(predicate);

        /// <summary>
        /// 是否存在实体
        /// </summary>
        public bool IsExists(Expression<Func<TEntity, bool>> predicate) => _dbSet.Any(predicate);

        /// <summary>
        /// 根据条件获取实体列表
        /// </summary>
        public List<TEntity> GetList(Expression<Func<TEntity, bool>> predicate) => _dbSet.Where(predicate).ToList();

        /// <summary>
        /// 获取实体列表
        /// </summary>
        public IQueryable<TEntity> AsQueryable(bool tracking = true)
        {
            // With tracking off, the results are not in ChangeTracker, so edits to them are not
            // saved unless they are passed to Update or Attach first.
            return tracking
                ? _dbSet.AsQueryable()
                : _dbSet.AsNoTracking();
        }
        /// <summary>
        /// 插入实体
        /// </summary>
        public EntityEntry<TEntity> Insert(TEntity entity) => _dbSet.Add(entity);

        /// <summary>
        /// 插入实体
        /// </summary>
        public async Task<EntityEntry<TEntity>> InsertAsync(TEntity entity) => await _dbSet.AddAsync(entity);

        /// <summary>
        /// 插入实体集合
        /// </summary>
        public async Task InsertAsync(IEnumerable<TEntity> entities) => await _dbSet.AddRangeAsync(entities);

        /// <summary>
        /// 查询数据库
        /// </summary>
        public DatabaseFacade Database => _dbContext.Database;

        /// <summary>
        /// 执行SQL查询并返回结果集
        /// </summary>
        public async Task<List<T>> SqlQueryAsync<T>(string sql, params object[] parameters)
            => await _dbContext.Database.SqlQueryRaw<T>(sql, parameters).ToListAsync();

        /// <summary>
        /// 执行SQL非查询操作
        /// </summary>
        public async Task<int> SqlNonQueryAsync(string sql, params object[] parameters) => await _dbContext.Database.ExecuteSqlRawAsync(sql, parameters);

        /// <summary>
        /// 插入实体立即保存
        /// </summary>
        /// <param name="entity">实体</param>
        /// <param name="ignoreNullValues">是否忽略空值</param>
        public EntityEntry<TEntity> InsertNow(TEntity entity, bool ignoreNullValues = false)
        {
            // SaveChanges flushes every pending change in the shared context, not only this
            // entity, so earlier Update or Delete calls are written too.
            var result = Insert(entity);
            _dbContext.SaveChanges();
            return result;
        }

        /// <summary>
        /// 插入实体集合立即保存
        /// </summary>
        /// <param name="entities">实体集合</param>
        public void InsertNow(IEnumerable<TEntity> entities)
        {
            ArgumentNullException.ThrowIfNull(entities);
            // A lazy sequence is materialized once, so Count and AddRange see the same items and
            // the source query is not run twice.
            var entityList = entities as IReadOnlyCollection<TEntity> ?? entities.ToList();
            // An empty input returns without saving, so other pending changes stay unsaved in that
            // case.
            if (entityList.Count == 0) return;

            _dbSet.AddRange(entityList);
            _dbContext.SaveChanges();
        }

        /// <summary>
        /// 插入实体立即保存
        /// </summary>
        /// <param name="entity">实体</param>
        /// <param name="ignoreNullValues">是否忽略空值</param>
        public async Task<EntityEntry<TEntity>> InsertNowAsync(TEntity entity, bool ignoreNullValues = false)
        {
            var entry = await _dbSet.AddAsync(entity);
            // As in InsertNow, this saves everything the context is tracking.
            await _dbContext.SaveChangesAsync();
            return entry;
        }

        /// <summary>
        /// 插入实体集合立即保存
        /// </summary>
        /// <param name="entities">实体集合</param>
        public async Task InsertNowAsync(IEnumerable<TEntity> entities)
        {
            ArgumentNullException.ThrowIfNull(entities);
            // Same single-materialization step as the synchronous overload: a lazy LINQ query of 3
            // items is run once and gives a 3-item list.
            var entityList = entities as IReadOnlyCollection<TEntity> ?? entities.ToList();
            if (entityList.Count == 0) return;

            await _dbSet.AddRangeAsync(entityList);
            // Also saves every other change already pending in the context.
            await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// 更新实体
        /// </summary>
        public EntityEntry<TEntity> Update(TEntity entity) => _dbSet.Update(entity);

        /// <summary>
        /// 更新多个实体
        /// </summary>
        public void Update(params TEntity[] entities) => _dbSet.UpdateRange(entities);

        /// <summary>
        /// 更新实体
        /// </summary>
        public Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity) => Task.FromResult(_dbSet.Update(entity));

        /// <summary>
        /// 更新多个实体
        /// </summary>
        public Task UpdateAsync(params TEntity[] entities)
        {
            // UpdateRange marks the entities Modified at once, with no I/O, so a completed task is
            // returned and nothing is written until a save.
            _dbSet.UpdateRange(entities);
            return Task.CompletedTask;
        }

        /// <summary>
        /// 删除指定主键的实体
        /// </summary>
        public EntityEntry<TEntity> Delete(object key)
        {
            // 获取实体并删除
            var entity = _dbSet.Find(key);
            // Find returns an instance the context already tracks without a query, and otherwise
            // queries by primary key.
            if (entity is not null)
            {
                // Remove only marks the entity Deleted; the row goes away on the next save.
                return _dbSet.Remove(entity);
            }

            // A missing key throws instead of returning null; DeleteByKey and DeleteByKeyAsync
            // turn this into false.
            throw new InvalidOperationException($"Entity with key {key} not found");
        }

        /// <summary>
        /// 删除指定主键的记录
        /// </summary>
        public bool DeleteByKey(object key)
        {
            // The catch takes any exception, so a database error inside Find also gives false, the
            // same as a missing key.
            try
            {
                Delete(key);
                // True means the entity is marked Deleted, not that the row is already gone.
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 异步删除指定主键的记录
        /// </summary>
        public async Task<bool> DeleteByKeyAsync(object key)
        {
            try
            {
                await DeleteAsync(key);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 删除指定主键的实体
        /// </summary>
        public async Task<EntityEntry<TEntity>> DeleteAsync(object key)
        {
            // FindAsync follows the same lookup order as Find: tracked instances first, then the
            // database.
            var entity = await _dbSet.FindAsync(key);
            if (entity is not null)
            {
                return _dbSet.Remove(entity);
            }
            throw new InvalidOperationException($"Entity with key {key} not found");
        }

        /// <summary>
        /// 获取实体状态
        /// </summary>
        public EntityState EntityEntryState(TEntity entity)
        {
            // An entity the context does not track reports Detached.
            return _dbContext.Entry(entity).State;
        }

        /// <summary>
        /// 附加实体
        /// </summary>
        public EntityEntry<TEntity> Attach(TEntity entity) => _dbSet.Attach(entity);

        /// <summary> 
        /// 安全分离实体：总是尝试分离（靠状态判断） 
        /// </summary> 
        public void Detach(TEntity entity) => Detach(entity as object);
        /// <summary>
        /// Takes object so that an entity of any type the context tracks can be detached; null is
        /// ignored.
        /// </summary>
        public void Detach(object? entity)
        {
            if (entity == null) return;

            var entry = _dbContext.Entry(entity);

            // 只有当实体已被跟踪时才分离 
            if (entry.State != EntityState.Detached)
            {
                // Once detached, an Added entity is not inserted and a Modified entity is not
                // updated on the next save.
                entry.State = EntityState.Detached;
            }
        }

        /// <summary>
        /// 更改实体状态
        /// </summary>
        public void ChangeEntityState(TEntity entity, EntityState entityState)
        {
            // Setting a state on an untracked entity also attaches it; for example, Modified marks
            // all its properties for update on the next save.
            _dbContext.Entry(entity).State = entityState;
        }

        /// <summary>
        /// 保存所有更改
        /// </summary>
        /// <returns>受影响的行数</returns>
        public int SaveNow() => _dbContext.SaveChanges();

        /// <summary>
        ///  保存所有更改
        /// </summary>
        /// <returns>受影响的行数</returns>
        public async Task<int> SaveNowAsync() => await _dbContext.SaveChangesAsync();

        /// <summary>
        /// 更改数据库派生
        /// </summary>
        public IRepository<TChangeEntity, TChangeDbContextLocator> Change<TChangeEntity, TChangeDbContextLocator>()
            where TChangeEntity : class, IEntity<TChangeDbContextLocator>, new()
            where TChangeDbContextLocator : class, IDbContextLocator
        {
            // The new repository is built from the global ServiceLocator provider, not from the
            // one this instance used, so its context comes from that provider's factory and is
            // resolved apart from this repository's.
            return new Repository<TChangeEntity, TChangeDbContextLocator>(ServiceLocator.App.ServiceProvider ?? throw new InvalidOperationException("ServiceProvider未初始化"));
        }

        /// <summary>
        /// 查询（排序）并转换为分页数据
        /// </summary>
        public async Task<PagedList<TEntity>> ToPagedListAsync<TKey>(Expression<Func<TEntity, bool>> predicate, int pageIndex, int pageSize, Expression<Func<TEntity, TKey>> orderBy, bool ascending = true)
        {
            // The filter is applied before ordering, so ordering and paging cover only the
            // matching rows.
            var query = _dbSet.Where(predicate);

            if (!ascending)
                query = query.OrderByDescending(orderBy);
            else
                query = query.OrderBy(orderBy);

            // Paging is done by the ToPagedListAsync extension on the ordered query.
            return await query.ToPagedListAsync(pageIndex, pageSize);
        }
        /// <summary>
        /// Retargets the shared context, so every later call through this repository uses the new
        /// database.
        /// </summary>
        public void ChangeDatabase(string connectionString)
        {
            try
            {
                // A null or empty string is rejected before the connection is touched.
                if (string.IsNullOrEmpty(connectionString))
                {
                    throw new InvalidOperationException("数据库连接字符串未找到，connectionString: " + connectionString);
                }
                // An open connection is closed first, so the new connection string is used the
                // next time the connection opens.
                if (_dbContext.Database.GetDbConnection().State != System.Data.ConnectionState.Closed)
                    _dbContext.Database.CloseConnection();

                _dbContext.Database.SetConnectionString(connectionString);
            }
            catch (System.Exception ex)
            {
                // Every failure, including the empty-string check above, is rethrown as
                // InvalidOperationException with the original exception as its inner exception.
                throw new InvalidOperationException("数据库切换失败: " + ex.Message, ex);
            }
        }
        #endregion
    }
}
