/*
 * Contract for computing an entity's table name from the DbContext.
 */
using Microsoft.EntityFrameworkCore;

namespace VisionFramework.Core.Database;

/// <summary>
/// 描述实体动态表名
/// </summary>
public interface IEntityDynamicTableName
{
    string GetTableName(DbContext dbContext);
}
