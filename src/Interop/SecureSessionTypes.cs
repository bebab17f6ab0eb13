/*
 * Declares two immutable records, one pairing a raw reply body with its status code and one
 * carrying a public key with its signing delegate, plus an exception that keeps its message and an
 * associated domain.
 */
namespace Alretix.Updater.Interop;

/// <summary>
/// 原始响应正文与状态码记录（不可变）
/// </summary>
sealed record RawResponse(string Body, int StatusCode);

/// <summary>
/// 带签名委托的公钥记录
/// </summary>
sealed record SigningKey(string PublicKey, string KeyId, string Algorithm, Func<string, string> Sign);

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
