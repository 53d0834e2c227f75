/*
 * Outcome of an operation: a success flag and an error code that defaults to none.
 */
namespace BrasaRia.Desktop.Core.Models;
public sealed record OperationResult(bool Success,ErrorCode Error=ErrorCode.None);
