/*
 * Gives mod code MelonLoader-style logging and events on top of BepInEx. Each logger instance
 * forwards every message to one BepInEx log source at the matching level, and each event hands its
 * two arguments to its subscribers.
 */
using BepInEx.Logging;

namespace MelonLoader
{
    public static class MelonLogger
    {
        /// <summary>A mod's logger, writing through its plugin's log source.</summary>
        public sealed class Instance
        {
            private readonly ManualLogSource _log;
            public Instance(ManualLogSource log) { _log = log; }
            public void Msg(string txt) => _log.LogInfo(txt);
            public void Warning(string txt) => _log.LogWarning(txt);
            public void Error(string txt) => _log.LogError(txt);
        }
    }

    /// <summary>Calls each subscriber in subscription order.</summary>
    public sealed class MelonEvent<T1, T2>
    {
        private readonly System.Collections.Generic.List<System.Action<T1, T2>> _handlers = new();
        public void Subscribe(System.Action<T1, T2> action) => _handlers.Add(action);

        public void Invoke(T1 arg1, T2 arg2)
        {
            // Looping over a copy lets a handler subscribe during Invoke without breaking the
            // loop; a handler added that way first runs on the next Invoke.
            foreach (var h in _handlers.ToArray()) h(arg1, arg2);
        }
    }
}
