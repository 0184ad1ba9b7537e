/*
 * Wraps each Sanquhar log event in a LoggerMessage delegate built once in a static field, so
 * callers write structured events through ILogger extension methods without parsing a message
 * template on every call. Event IDs are grouped by area: the 1000s for sending, the 2000s for
 * template rendering and caching, and the 3000s for address validation. Every event carries a
 * correlation ID as its first property, so the sending, rendering and validation records of one
 * operation can be joined. Only the send-failure event passes an exception; every other method
 * passes null.
 */
using Microsoft.Extensions.Logging;

namespace Lorvivio.Sanquhar.Logging;

/// <summary>
/// High-performance structured logging for Sanquhar using precompiled LoggerMessage delegates.
/// </summary>
public static class LoggingExtensions
{
    #region Event IDs - Sending (1000-1999)

    /// <summary>
    /// The delegate returned by Define checks whether Information is enabled before formatting, so
    /// a disabled level costs only that check. The generic arguments must match the placeholders in
    /// order, so the single string fills {CorrelationId}.
    /// </summary>
    private static readonly Action<ILogger, string, Exception?> _emailSendingStarted =
        LoggerMessage.Define<string>(
            LogLevel.Information,
            new EventId(1001, "EmailSendingStarted"),
            "Starting email send operation. CorrelationId: {CorrelationId}");

    /// <summary>
    /// RecipientCount is an int property, so structured sinks can keep it as a number instead of
    /// text.
    /// </summary>
    private static readonly Action<ILogger, string, int, Exception?> _emailSentSuccessfully =
        LoggerMessage.Define<string, int>(
            LogLevel.Information,
            new EventId(1002, "EmailSentSuccessfully"),
            "Email sent successfully. CorrelationId: {CorrelationId}, RecipientCount: {RecipientCount}");

    /// <summary>
    /// Logged at Error. ErrorType is a separate string property, and the exception itself arrives
    /// as the delegate's last argument from LogEmailSendFailed.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _emailSendFailed =
        LoggerMessage.Define<string, string>(
            LogLevel.Error,
            new EventId(1003, "EmailSendFailed"),
            "Email send failed. CorrelationId: {CorrelationId}, ErrorType: {ErrorType}");

    #endregion

    #region Event IDs - Rendering (2000-2999)

    /// <summary>
    /// Debug level, so rendering-start records appear only when Debug is enabled for the logger's
    /// category.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _templateRenderingStarted =
        LoggerMessage.Define<string, string>(
            LogLevel.Debug,
            new EventId(2001, "TemplateRenderingStarted"),
            "Starting template rendering. CorrelationId: {CorrelationId}, TemplateName: {TemplateName}");

    private static readonly Action<ILogger, string, string, Exception?> _templateRendered =
        LoggerMessage.Define<string, string>(
            LogLevel.Information,
            new EventId(2002, "TemplateRendered"),
            "Template rendered successfully. CorrelationId: {CorrelationId}, TemplateName: {TemplateName}");

    /// <summary>
    /// The hit and miss events share one message shape and differ only in event ID (2003 and 2004),
    /// so counting both per TemplateName gives a hit ratio.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _templateCacheHit =
        LoggerMessage.Define<string, string>(
            LogLevel.Debug,
            new EventId(2003, "TemplateCacheHit"),
            "Template cache hit. CorrelationId: {CorrelationId}, TemplateName: {TemplateName}");

    private static readonly Action<ILogger, string, string, Exception?> _templateCacheMiss =
        LoggerMessage.Define<string, string>(
            LogLevel.Debug,
            new EventId(2004, "TemplateCacheMiss"),
            "Template cache miss. CorrelationId: {CorrelationId}, TemplateName: {TemplateName}");

    #endregion

    #region Event IDs - Validation (3000-3999)

    private static readonly Action<ILogger, string, int, Exception?> _emailValidationStarted =
        LoggerMessage.Define<string, int>(
            LogLevel.Debug,
            new EventId(3001, "EmailValidationStarted"),
            "Starting email validation. CorrelationId: {CorrelationId}, EmailCount: {EmailCount}");

    /// <summary>
    /// Warning level; the rejected address is written into the Email property exactly as given.
    /// </summary>
    private static readonly Action<ILogger, string, string, Exception?> _emailValidationFailed =
        LoggerMessage.Define<string, string>(
            LogLevel.Warning,
            new EventId(3002, "EmailValidationFailed"),
            "Email validation failed. CorrelationId: {CorrelationId}, Email: {Email}");

    #endregion

    #region Public Extension Methods

    public static void LogEmailSendingStarted(this ILogger logger, string correlationId)
    {
        _emailSendingStarted(logger, correlationId, null);
    }

    public static void LogEmailSentSuccessfully(this ILogger logger, string correlationId, int recipientCount)
    {
        _emailSentSuccessfully(logger, correlationId, recipientCount, null);
    }

    /// <summary>
    /// Unlike the other methods, this one takes an exception and forwards it as the entry's
    /// exception, so sinks record its type and stack trace next to ErrorType.
    /// </summary>
    public static void LogEmailSendFailed(this ILogger logger, string correlationId, string errorType, Exception exception)
    {
        _emailSendFailed(logger, correlationId, errorType, exception);
    }

    public static void LogTemplateRenderingStarted(this ILogger logger, string correlationId, string templateName)
    {
        _templateRenderingStarted(logger, correlationId, templateName, null);
    }

    public static void LogTemplateRendered(this ILogger logger, string correlationId, string templateName)
    {
        _templateRendered(logger, correlationId, templateName, null);
    }

    public static void LogTemplateCacheHit(this ILogger logger, string correlationId, string templateName)
    {
        _templateCacheHit(logger, correlationId, templateName, null);
    }

    public static void LogTemplateCacheMiss(this ILogger logger, string correlationId, string templateName)
    {
        _templateCacheMiss(logger, correlationId, templateName, null);
    }

    public static void LogEmailValidationStarted(this ILogger logger, string correlationId, int emailCount)
    {
        _emailValidationStarted(logger, correlationId, emailCount, null);
    }

    public static void LogEmailValidationFailed(this ILogger logger, string correlationId, string email)
    {
        _emailValidationFailed(logger, correlationId, email, null);
    }

    #endregion
}
