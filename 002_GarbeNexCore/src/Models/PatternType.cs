namespace GarbeNex.Core.Models
{
	/// <summary>
	/// Normal is the default, so an unset pattern is treated as plain literal text.
	/// </summary>
	public enum PatternType
	{

		Normal,

		Wildcard,

		Regex,

		Enhance,

		Binary,

		/// <summary>v6.2 TValue.Grep: regex search with named output capture groups.</summary>
		Grep,
	}
}
