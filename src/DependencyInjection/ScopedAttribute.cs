namespace VisionFramework.Core.DependencyInjection;

/// <summary>
/// 定义作用域相关声明标签特性
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface, AllowMultiple = false)]
public class ScopedAttribute : Attribute
{
}
