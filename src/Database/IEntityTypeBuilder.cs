/*
 * Contract for configuring one entity type in OnModelCreating, given its builder and the context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace VisionFramework.Core.Database;

/// <summary>
/// 描述实体如何在 OnModelCreating 中完成配置
/// </summary>
public interface IEntityTypeBuilder
{
    void Configure(EntityTypeBuilder entityBuilder, DbContext dbContext);
}

/// <summary>
/// 描述指定实体如何在 OnModelCreating 中完成配置
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public interface IEntityTypeBuilder<TEntity> : IEntityTypeBuilder, IPrivateModelBuilder
    where TEntity : class
{
}
