/*
 * A named logger over a BepInEx log source. Every line goes to the source at its own level, so
 * BepInEx's settings decide what is shown; DebugEnabled only tells callers whether the work behind
 * a debug-only line (counting, tracing) is worth doing.
 */
using BepInEx.Logging;

namespace NorveLin.QuavavanFramework
{
    /// <summary>
    /// Writes one class's lines to its own BepInEx log source, named after that class.
    /// </summary>
    public sealed class QuavavanLogger
    {
        private readonly ManualLogSource _source;

        private QuavavanLogger(string name, bool debugEnabled)
        {
            _source = Logger.CreateLogSource(name);
            DebugEnabled = debugEnabled;
        }

        /// <summary>
        /// The flag given at creation: whether the caller's debug-only work should run. Debug lines
        /// are written either way.
        /// </summary>
        public bool DebugEnabled { get; }

        /// <summary>A logger named after <typeparamref name="T"/>.</summary>
        public static QuavavanLogger Create<T>(bool debugEnabled = true) => new(typeof(T).Name, debugEnabled);

        /// <summary>A logger for code that has no class of its own to be named after.</summary>
        public static QuavavanLogger Create(string name, bool debugEnabled = true) => new(name, debugEnabled);

        public void Debug(string message) => _source.LogDebug(message);

        public void Info(string message) => _source.LogInfo(message);

        public void Warning(string message) => _source.LogWarning(message);

        public void Error(string message) => _source.LogError(message);
    }
}
