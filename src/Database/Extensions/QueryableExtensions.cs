/*
 * Runs two queries per call to build one page: a COUNT over the whole source, then a Skip/Take
 * fetch of one page. Both results and the page arguments go into a PagedList. The second overload
 * sorts by the given key before paging.
 */
using Microsoft.EntityFrameworkCore;

namespace VisionFramework.Core.Database.Extensions;

/// <summary>
/// IQueryable 扩展方法
/// </summary>
public static class QueryableExtensions
{
    /// <summary>
    /// 转换为分页列表
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <param name="source">查询源</param>
    /// <param name="pageIndex">页码（从1开始）</param>
    /// <param name="pageSize">每页大小</param>
    /// <returns>分页结果</returns>
    public static async Task<PagedList<T>> ToPagedListAsync<T>(
        this IQueryable<T> source,
        int pageIndex,
        int pageSize)
    {
        // Counted before paging, so totalCount covers every page, not just the rows returned.
        var totalCount = await source.CountAsync();
        // pageIndex is 1-based: page 3 with pageSize 20 skips 40 rows and takes up to 20.
        var items = await source
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return new PagedList<T>(items, pageIndex, pageSize, totalCount);
    }

    /// <summary>
    /// 转换为分页列表（带排序）
    /// </summary>
    /// <typeparam name="T">实体类型</typeparam>
    /// <typeparam name="TKey">排序键类型</typeparam>
    /// <param name="source">查询源</param>
    /// <param name="pageIndex">页码（从1开始）</param>
    /// <param name="pageSize">每页大小</param>
    /// <param name="orderBy">排序表达式</param>
    /// <param name="ascending">是否升序</param>
    /// <returns>分页结果</returns>
    public static async Task<PagedList<T>> ToPagedListAsync<T, TKey>(
        this IQueryable<T> source,
        int pageIndex,
        int pageSize,
        System.Linq.Expressions.Expression<Func<T, TKey>> orderBy,
        bool ascending = true)
    {
        var totalCount = await source.CountAsync();
        // Sorting comes before Skip/Take so each page is a slice of one consistent order; passing
        // false for ascending reverses it.
        var query = ascending ? source.OrderBy(orderBy) : source.OrderByDescending(orderBy);
        var items = await query
            .Skip((pageIndex - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return new PagedList<T>(items, pageIndex, pageSize, totalCount);
    }
}
