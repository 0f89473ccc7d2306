#pragma warning disable CS8618

using System;
using System.Collections.Generic;

namespace VisionFramework.Core.Database;

/// <summary>
/// PagedList 分页结果
/// </summary>
public class PagedList<TEntity>
{
    /// <summary>
    /// 当前页面（从 1 开始）
    /// </summary>
    public int PageIndex { get; set; }

    /// <summary>
    /// 单页的最大数量
    /// </summary>
    public int PageSize { get; set; }

    /// <summary>
    /// 计算后总数据量
    /// </summary>
    public int TotalCount { get; set; }

    /// <summary>
    /// 计算后总页数
    /// </summary>
    public int TotalPages => (int)Math.Ceiling((double)TotalCount / PageSize);

    /// <summary>
    /// 当前页数据
    /// </summary>
    public IList<TEntity> Items { get; set; }

    /// <summary>
    /// 是否有上一页
    /// </summary>
    public bool HasPreviousPage => PageIndex > 1;

    /// <summary>
    /// 是否有下一页
    /// </summary>
    public bool HasNextPage => PageIndex < TotalPages;

    public PagedList(
        IList<TEntity> items,
        int pageIndex,
        int pageSize,
        int totalCount)
    {
        Items = items ?? new List<TEntity>();
        PageIndex = pageIndex;
        PageSize = pageSize;
        TotalCount = totalCount;
    }

    /// <summary>
    /// 静态方法：创建空分页结果（防止空引用）
    /// </summary>
    public static PagedList<TEntity> Empty(int pageIndex = 1, int pageSize = 10)
    {
        return new PagedList<TEntity>(new List<TEntity>(), pageIndex, pageSize, 0);
    }
}

#pragma warning restore CS8618
