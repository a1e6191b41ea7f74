/*
 * Maps any exception to a stable (code, message) pair, trying the switch arms top to bottom.
 */
using System;
using System.Collections.Generic;

namespace Veldetix.Core;

/// <summary>Maps common framework/DSL exceptions to stable error codes + clear messages.</summary>
public static class ErrorModel
{
    /// <summary>
    /// Order matters. An InvalidOperationException with an inner exception, as thrown by
    /// RhinoUi.Invoke, is unwrapped first, so a wrapped KeyNotFoundException gives REF_UNKNOWN.
    /// Only a bare one gives ENGINE.
    /// </summary>
    public static (string Code, string Message) Translate(Exception ex) => ex switch
    {
        DslException d                     => (d.Code, d.Message),
        InvalidOperationException { InnerException: Exception inner } => Translate(inner),
        TimeoutException                   => ("UI_TIMEOUT", ex.Message),
        KeyNotFoundException               => ("REF_UNKNOWN", ex.Message),
        FormatException                    => ("ARG_FORMAT", ex.Message),
        ArgumentException                  => ("ARG_INVALID", ex.Message),
        InvalidOperationException          => ("ENGINE", ex.Message),
        _                                  => ("INTERNAL", ex.GetType().Name + ": " + ex.Message)
    };
}
