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
            foreach (var h in _handlers.ToArray()) h(arg1, arg2);
        }
    }
}

namespace MelonLoader.Preferences
{
    using BepInEx.Configuration;

    public abstract class ValueValidator
    {
        /// <summary>The BepInEx form, so the config file keeps the value acceptable too.</summary>
        public abstract AcceptableValueBase ToAcceptable(System.Type type);
    }

    public class ValueRange<T> : ValueValidator where T : System.IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public ValueRange(T min, T max) { MinValue = min; MaxValue = max; }
        public override AcceptableValueBase ToAcceptable(System.Type type) => new AcceptableValueRange<T>(MinValue, MaxValue);
    }
}

/// <summary>Display hints read by BepInEx's configuration manager.</summary>
internal sealed class ConfigurationManagerAttributes
{
    public string DispName;
    public bool? Browsable;
    public int? Order;
    public string Category;
}
