/*
 * Wraps one MongoDB collection of TEntity as a repository, offering sync and async pairs for
 * insert, replace by id, bulk update, delete, count, existence checks and filtered, sorted, paged
 * and projected queries. The collection handle is resolved once in the constructor and is the only
 * state. The query, update and delete methods turn either a LINQ predicate or an "_id" equality
 * into a driver filter. They return the driver's own result types unchanged, so callers read
 * matched, modified or deleted counts from them. No call order is required beyond construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using MongoDB.Driver;

namespace VisionFramework.Core.Database;

/// <summary>
/// 实体定义
/// </summary>
/// <typeparam name="TEntity"></typeparam>
public class MongoDBRepository<TEntity, TKey> : IMongoDBRepository<TEntity, TKey>
    where TEntity : class, IMongoDBEntity<TKey>
{
    /// <summary>
    /// Fixed at construction. Every operation in this class runs against this handle.
    /// </summary>
    private readonly MongoDB.Driver.IMongoCollection<TEntity> _collection;

    /// <summary>
    /// 上下文实体
    /// </summary>
    public MongoDB.Driver.IMongoCollection<TEntity> Context
    {
        get
        {
            // Hands out the same handle, so callers can run driver operations not wrapped here
            // against the same collection.
            return _collection;
        }
    }

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="database"></param>
    /// <param name="collectionName"></param>
    public MongoDBRepository(MongoDB.Driver.IMongoDatabase database, string collectionName = null)
    {
        // When collectionName is null, the collection is named after the entity's CLR type, so an
        // entity class Order maps to the collection "Order".
        _collection = database.GetCollection<TEntity>(collectionName ?? typeof(TEntity).Name);
    }

    /// <summary>
    /// 插入单个文档
    /// </summary>
    /// <param name="entity">要插入的文档对象</param>
    public void Insert(TEntity entity)
    {
        // Null options and the default token use the driver's default insert settings, and the
        // call cannot be cancelled.
        _collection.InsertOne(entity, null, default);
    }

    /// <summary>
    /// 异步插入单个文档
    /// </summary>
    /// <param name="entity"></param>
    /// <returns></returns>
    public async Task InsertAsync(TEntity entity)
    {
        await _collection.InsertOneAsync(entity, null, default);
    }

    /// <summary>
    /// 批量插入文档
    /// </summary>
    /// <param name="entities">要插入的文档集合</param>
    public void BatchInsert(IEnumerable<TEntity> entities)
    {
        // With null options the driver performs an ordered insert, so a failing document stops the
        // ones after it and the driver throws.
        _collection.InsertMany(entities, null, default);
    }

    /// <summary>
    /// 异步批量插入文档
    /// </summary>
    public async Task BatchInsertAsync(IEnumerable<TEntity> entities)
    {
        await _collection.InsertManyAsync(entities, null, default);
    }

    /// <summary>
    /// 根据查询条件获取匹配的第一个文档对象
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public TEntity Get(Expression<Func<TEntity, bool>> predicate)
    {
        // Returns null when nothing matches. No sort is applied, so among several matches the one
        // returned follows the server's natural order.
        return _collection.Find(predicate).FirstOrDefault();
    }

    /// <summary>
    /// 异步根据查询条件获取匹配的第一个文档对象
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await _collection.Find(predicate).FirstOrDefaultAsync();
    }

    /// <summary>
    /// 根据主键完全替换匹配的文档
    /// <para>注意：如果是实体对象，则其他没提供的字段都修改成默认值，并没有合并功能</para>
    /// </summary>
    /// <param name="entity">替换的完整文档内容</param>
    /// <returns></returns>
    public MongoDB.Driver.ReplaceOneResult Update(TEntity entity)
    {
        // Matches on "_id" using entity.Id, so Id must be the field stored as the document's _id.
        var filter = MongoDB.Driver.Builders<TEntity>.Filter.Eq("_id", entity.Id);
        // Without upsert options, nothing is written when no document has this id, and the result
        // reports a MatchedCount of 0. Fields the entity leaves at their defaults overwrite the
        // stored values.
        return _collection.ReplaceOne(filter, entity);
    }

    /// <summary>
    /// 异步根据主键完全替换匹配的文档
    /// <para>注意：如果是实体对象，则其他没提供的字段都修改成默认值，并没有合并功能</para>
    /// </summary>
    /// <param name="entity">替换的完整文档内容</param>
    /// <returns></returns>
    public async Task<MongoDB.Driver.ReplaceOneResult> UpdateAsync(TEntity entity)
    {
        var filter = MongoDB.Driver.Builders<TEntity>.Filter.Eq("_id", entity.Id);
        return await _collection.ReplaceOneAsync(filter, entity);
    }

    /// <summary>
    /// 根据条件批量部分更新（类似 UpdateMany）
    /// </summary>
    /// <param name="predicate">查询条件</param>
    /// <param name="update">更新定义（例如：Builders<TEntity>.Update.Set(...)）</param>
    /// <returns></returns>
    public MongoDB.Driver.UpdateResult UpdateMany(Expression<Func<TEntity, bool>> predicate, MongoDB.Driver.UpdateDefinition<TEntity> update)
    {
        // Applies the update to every document the predicate matches. Documents whose fields
        // already hold the target values count as matched but not modified.
        return _collection.UpdateMany(predicate, update);
    }

    /// <summary>
    /// 异步根据条件批量部分更新（类似 UpdateManyAsync）
    /// </summary>
    /// <param name="predicate">查询条件</param>
    /// <param name="update">更新定义（例如：Builders<TEntity>.Update.Set(...)）</param>
    /// <returns></returns>
    public async Task<MongoDB.Driver.UpdateResult> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate, MongoDB.Driver.UpdateDefinition<TEntity> update)
    {
        return await _collection.UpdateManyAsync(predicate, update);
    }

    /// <summary>
    /// 根据主键删除匹配的文档
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public MongoDB.Driver.DeleteResult Delete(TKey key)
    {
        // Compares by value against _id, so key must be the same type that is stored as the id.
        var filter = MongoDB.Driver.Builders<TEntity>.Filter.Eq("_id", key);
        return _collection.DeleteOne(filter);
    }

    /// <summary>
    /// 根据查询条件删除匹配的第一个文档
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public MongoDB.Driver.DeleteResult Delete(Expression<Func<TEntity, bool>> predicate)
    {
        // Removes at most one document even when several match, so DeletedCount is 0 or 1.
        return _collection.DeleteOne(predicate);
    }

    /// <summary>
    /// 根据主键异步删除匹配的文档
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public async Task<MongoDB.Driver.DeleteResult> DeleteByKeyAsync(TKey key)
    {
        var filter = MongoDB.Driver.Builders<TEntity>.Filter.Eq("_id", key);
        return await _collection.DeleteOneAsync(filter);
    }

    /// <summary>
    /// 根据查询条件异步删除匹配的第一个文档
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public async Task<MongoDB.Driver.DeleteResult> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await _collection.DeleteOneAsync(predicate);
    }

    /// <summary>
    /// 根据查询条件统计数量
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public long Count(Expression<Func<TEntity, bool>> predicate)
    {
        // Counts on the server with the predicate as filter, giving an exact count rather than a
        // collection estimate.
        return _collection.CountDocuments(predicate);
    }

    /// <summary>
    /// 异步根据查询条件统计数量
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public async Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await _collection.CountDocumentsAsync(predicate);
    }

    /// <summary>
    /// 根据查询条件判断是否存在匹配的文档
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public bool Exists(Expression<Func<TEntity, bool>> predicate)
    {
        // Stops at the first match instead of counting every matching document.
        return _collection.Find(predicate).Any();
    }

    /// <summary>
    /// 根据查询条件异步判断是否存在匹配的文档
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public async Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await _collection.Find(predicate).AnyAsync();
    }

    /// <summary>
    /// 查询多个数据集
    /// </summary>
    /// <param name="predicate"></param>
    /// <returns></returns>
    public IEnumerable<TEntity> AsEnumerable(System.Linq.Expressions.Expression<System.Func<TEntity, bool>> predicate)
    {
        // Streams documents from the cursor as the caller enumerates, instead of loading them all
        // into a list as GetList does.
        return _collection.Find(predicate).ToEnumerable();
    }

    /// <summary>
    /// 异步查询多个数据集
    /// </summary>
    /// <returns></returns>
    public async Task<List<TEntity>> AsAsyncEnumerable(System.Linq.Expressions.Expression<System.Func<TEntity, bool>> predicate)
    {
        // Despite the name, the whole result is materialized. FindAsync is awaited for the cursor,
        // then ToListAsync drains it.
        return await (await _collection.FindAsync(predicate)).ToListAsync();
    }

    /// <summary>
    /// 根据查询条件查询匹配的数据集
    /// </summary>
    /// <param name="predicate">查询条件</param>
    /// <returns></returns>
    public IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate)
    {
        return _collection.Find(predicate).ToList();
    }

    /// <summary>
    /// 异步根据查询条件查询匹配的数据集
    /// </summary>
    /// <param name="predicate">查询条件</param>
    /// <returns></returns>
    public async Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate)
    {
        return await _collection.Find(predicate).ToListAsync();
    }

    /// <summary>
    /// 根据查询条件和排序查询匹配的数据集
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, MongoDB.Driver.SortDefinition<TEntity> sort)
    {
        // The sort runs on the server before results are read, so the list arrives already
        // ordered.
        return _collection.Find(predicate).Sort(sort).ToList();
    }

    /// <summary>
    /// 异步根据查询条件和排序查询匹配的数据集
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="sort"></param>
    /// <returns></returns>
    public async Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, MongoDB.Driver.SortDefinition<TEntity> sort)
    {
        // Same query as the synchronous overload, with the sort passed through FindOptions.
        return await (await _collection.FindAsync(predicate, new MongoDB.Driver.FindOptions<TEntity> { Sort = sort })).ToListAsync();
    }

    /// <summary>
    /// 获取分页数据的实体集合
    /// </summary>
    public List<TEntity> GetPagedList(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, MongoDB.Driver.SortDefinition<TEntity> sort)
    {
        // pageIndex is zero-based. For example, pageIndex 2 with pageSize 10 gives skip 20 and
        // returns the 21st to 30th documents of the sorted result.
        int skip = pageIndex * pageSize; // 跳过已处理的数据
        // Skip and Limit only give consistent pages over a fixed order. Without a sort, successive
        // pages can overlap or miss documents.
        return _collection.Find(predicate)
               .Sort(sort)
               .Skip(skip)
               .Limit(pageSize)
               .ToList();
    }

    /// <summary>
    /// 异步获取分页数据的实体集合
    /// </summary>
    public async Task<List<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, MongoDB.Driver.SortDefinition<TEntity> sort)
    {
        int skip = pageIndex * pageSize; // 跳过已处理的数据
        // Same paging as the synchronous version, expressed as FindOptions so the server applies
        // sort, skip and limit together.
        return await (await _collection.FindAsync(predicate, new MongoDB.Driver.FindOptions<TEntity>
        {
            Sort = sort,
            Skip = skip,
            Limit = pageSize
        })).ToListAsync();
    }

    /// <summary>
    /// 获取分页数据的投影集合
    /// </summary>
    public List<NewEntity> GetPagedList<NewEntity>(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, MongoDB.Driver.SortDefinition<TEntity> sort, Expression<Func<TEntity, NewEntity>> projectionDefinition)
    {
        int skip = pageIndex * pageSize; // 跳过已处理的数据
        // The driver translates the lambda into a server-side projection, so each document comes
        // back already shaped as NewEntity.
        MongoDB.Driver.ProjectionDefinition<TEntity, NewEntity> projection = MongoDB.Driver.Builders<TEntity>.Projection.Expression(projectionDefinition);
        // Filtering and sorting still use TEntity fields. The projection only shapes the documents
        // in the selected page.
        return _collection.Find(predicate)
               .Sort(sort)
               .Skip(skip)
               .Limit(pageSize)
               .Project(projection)
               .ToList();
    }

    /// <summary>
    /// 异步获取分页数据的投影集合
    /// </summary>
    public async Task<List<NewEntity>> GetPagedListAsync<NewEntity>(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, MongoDB.Driver.SortDefinition<TEntity> sort, Expression<Func<TEntity, NewEntity>> projectionDefinition)
    {
        int skip = pageIndex * pageSize; // 跳过已处理的数据
        MongoDB.Driver.ProjectionDefinition<TEntity, NewEntity> projection = MongoDB.Driver.Builders<TEntity>.Projection.Expression(projectionDefinition);

        // The two-type FindOptions makes the cursor yield NewEntity rather than TEntity.
        return await (await _collection.FindAsync(predicate, new MongoDB.Driver.FindOptions<TEntity, NewEntity>()
        {
            Sort = sort,
            Skip = skip,
            Limit = pageSize,
            Projection = projection
        })).ToListAsync();
    }
}
