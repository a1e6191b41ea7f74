using System;

namespace Veldetix.Core;

/// <summary>DSL/tool failure with a stable error code and a model-readable message.</summary>
public sealed class DslException : Exception
{
    /// <summary>
    /// ErrorModel.Translate passes Code through unchanged as the reported error code.
    /// </summary>
    public string Code { get; }
    public DslException(string code, string message) : base(message) => Code = code;
}
