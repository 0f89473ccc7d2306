/*
 * Contract for whole-model configuration, given the ModelBuilder and the DbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace VisionFramework.Core.Database;

/// <summary>
/// 实体拦截器接口定义
/// </summary>
public interface IEntityInterceptor
{
    void Configure(ModelBuilder modelBuilder, DbContext dbContext);
}
