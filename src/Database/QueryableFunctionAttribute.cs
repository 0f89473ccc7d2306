/*
 * Marks static methods that get registered with the model as database functions.
 */
using System;

namespace VisionFramework.Core.Database;

/// <summary>
/// 启用动态查询特性
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class QueryableFunctionAttribute : Attribute
{
    public QueryableFunctionAttribute()
    {
    }
}
