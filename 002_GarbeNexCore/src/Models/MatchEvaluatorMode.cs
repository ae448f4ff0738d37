namespace GarbeNex.Core.Models
{
    /// <summary>v6.2: how an Enhance_evl payload is evaluated (TValue.NoDisplay / TValue.Return).</summary>
    public enum MatchEvaluatorMode { NoDisplay, Return }
}
