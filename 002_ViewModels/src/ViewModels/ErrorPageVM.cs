/*
 * Captures a title, a message, and an exception's message, source and stack trace as read-only
 * strings for an error view. Source and stack trace may be null.
 */
namespace TelteVex.ViewModels;

public class ErrorPageVM
{
    public string Title { get; }
    public string Message { get; }

    public string ExceptionMessage { get; }
    public string? ExceptionSource { get; }
    public string? ExceptionStackTrace { get; }

    public ErrorPageVM(string title, string message, Exception exception)
    {
        Title = title;
        Message = message;

        ExceptionMessage = exception.Message;
        ExceptionSource = exception.Source;
        ExceptionStackTrace = exception.StackTrace;
    }
}
