/*
 * Logging contract with two levels: warnings, and errors with an optional exception.
 */
using System;

namespace SyneTec.Core.Abstractions
{
    public interface IUzLogger
    {
        void Warning(string message);
        void Error(string message, Exception exception = null);
    }
}
