/*
 * Compiler output records: success flag, diagnostics with code, severity and line/column, elapsed
 * milliseconds and compiled bytes.
 */
namespace Veldetix.Core;

public sealed record CompileDiagnostic(
    string Code,
    string Message,
    string Severity,
    int Line,
    int Column);

public sealed record CompileResult(
    bool Success,
    CompileDiagnostic[] Diagnostics,
    long CompileMs,
    byte[] Bytes);
