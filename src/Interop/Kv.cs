/*
 * Declares two immutable records, one pairing a name with a count and one carrying a string
 * transform delegate, plus an exception that keeps its message and an associated domain.
 */
namespace Alretix.Updater.Interop;

/// <summary>
/// 名称与计数记录（不可变）
/// </summary>
sealed record NamedCount(string Name, int Count);

/// <summary>
/// 带转换委托的规则记录
/// </summary>
sealed record TransformRule(string Name, string Label, string Key, Func<string, string> Transform);

/// <summary>
/// 自定义异常类型（携带相关域名）
/// </summary>
/// <param name="message">异常消息</param>
/// <param name="domain">相关域名</param>
sealed class BlockerException(string message, string domain) : Exception(message)
{
    internal string MessageText { get; } = message;
    internal string Domain { get; } = domain;
}
