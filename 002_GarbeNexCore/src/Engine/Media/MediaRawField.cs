namespace GarbeNex.Core.Engine.Media;

/// <summary>One preserved raw metadata field, e.g. an ID3 frame or an ISOBMFF box.</summary>
public sealed record MediaRawField(string Standard, string TagId, string DisplayName, string Value);
