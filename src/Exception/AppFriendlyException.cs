using System;

namespace VisionFramework.Core.Exception;

/// <summary>
/// 友好异常
/// </summary>
public abstract class AppFriendlyException : System.Exception
{
    /// <summary>
    /// 错误消息
    /// </summary>
    public virtual string Message { get; protected set; } = string.Empty;

    /// <summary>
    /// 附加消息
    /// </summary>
    public virtual object Addition { get; set; } = null!;

    /// <summary>
    /// 错误模型
    /// </summary>
    public virtual object Model { get; protected set; } = null!;

    /// <summary>
    /// 错误编码
    /// </summary>
    public virtual object Status { get; protected set; } = 0;

    /// <summary>
    /// 初始化 <see cref="AppFriendlyException"/> 类型的新实例
    /// </summary>
    protected AppFriendlyException() : base() { }

    /// <summary>
    /// 初始化 <see cref="AppFriendlyException"/> 类型的新实例
    /// </summary>
    /// <param name="message">消息</param>
    protected AppFriendlyException(string message) : base(message)
    {
        Message = message;
    }

    /// <summary>
    /// 初始化 <see cref="AppFriendlyException"/> 类型的新实例
    /// </summary>
    /// <param name="message">消息</param>
    /// <param name="innerException">内部异常</param>
    protected AppFriendlyException(string message, System.Exception innerException) : base(message, innerException)
    {
        Message = message;
    }

}

/// <summary>
/// 支持 API 服务导出错误码中的错误码说明
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class ErrorCodeItemMetadataAttribute : Attribute
{
    /// <summary>
    /// 错误码
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// 详细描述
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// 初始化 <see cref="ErrorCodeItemMetadataAttribute"/> 类型的新实例
    /// </summary>
    /// <param name="code"></param>
    public ErrorCodeItemMetadataAttribute(string code)
    {
        Code = code;
    }

    /// <summary>
    /// 初始化 <see cref="ErrorCodeItemMetadataAttribute"/> 类型的新实例
    /// </summary>
    /// <param name="code">错误码</param>
    /// <param name="description">详细描述</param>
    public ErrorCodeItemMetadataAttribute(string code, string description)
    {
        Code = code;
        Description = description;
    }
}
