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
