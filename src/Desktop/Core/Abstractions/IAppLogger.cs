/*
 * Defines the logging contract with info, warning and error levels, each taking an optional
 * correlation id.
 */
namespace BrasaRia.Desktop.Core.Abstractions;
public interface IAppLogger
{
    void Info(string message,string? correlationId=null);
    void Warn(string message,string? correlationId=null);
    void Error(string message,Exception? exception=null,string? correlationId=null);
}
