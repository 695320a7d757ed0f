/*
 * Logger that discards every message; its private constructor makes the shared static Instance the
 * only way to obtain one.
 */
namespace SyneTec.Core.Abstractions
{
    public sealed class NullUzLogger : IUzLogger
    {
        private NullUzLogger() { }
        public void Warning(string message) { }
        public void Error(string message, System.Exception exception = null) { }
        public static readonly NullUzLogger Instance = new NullUzLogger();
    }
}
