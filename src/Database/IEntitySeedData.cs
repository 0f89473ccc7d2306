/*
 * Contract that returns seed rows for an entity, given its context and entity builder.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace VisionFramework.Core.Database;

/// <summary>
/// 描述实体种子数据
/// </summary>
public interface IEntitySeedData
{
    object[] HasData(DbContext dbContext, EntityTypeBuilder entityBuilder);
}

/// <summary>
/// 描述指定实体的种子数据
/// </summary>
/// <typeparam name="TEntity">实体类型</typeparam>
public interface IEntitySeedData<TEntity> : IEntitySeedData, IPrivateModelBuilder
    where TEntity : class
{
}
