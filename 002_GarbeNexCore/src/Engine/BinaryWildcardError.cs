namespace GarbeNex.Core.Engine;

/// <summary>
/// Reasons a binary wildcard pattern can fail to compile.
/// </summary>
public enum BinaryWildcardError
{
    /// <summary>An open <c>(</c> has no matching <c>)</c>.</summary>
    UnclosedGroup,

    /// <summary>A stray <c>)</c> with no matching open.</summary>
    UnexpectedCloseParen,

    /// <summary>An open <c>[</c> has no matching <c>]</c>.</summary>
    UnclosedClass,

    /// <summary>A <c>[]</c> bracket expression with no contents.</summary>
    EmptyClass,

    /// <summary>A <c>[^]</c> bracket expression with no contents after the negation marker.</summary>
    EmptyNegation,

    /// <summary>A multi-byte choice was placed inside a bracket (negation or mixed).</summary>
    MultiByteNegation,

    /// <summary>A bracket range whose start code point is greater than its end (e.g. <c>[B-A]</c>).</summary>
    InvalidRange,

    /// <summary>A single-nibble pattern such as <c>$A</c> was used outside a bracket expression.</summary>
    IsolatedNibble,

    /// <summary>A character that isn't valid in this position (e.g. <c>$G</c>, or a literal fullwidth digit).</summary>
    InvalidChar,

    /// <summary>A <c>$</c> nibble marker isn't followed by a hex digit.</summary>
    InvalidDollar,

    /// <summary>A pattern mixes a plain backreference group with a nibble pattern (<c>\(n.n.)</c> then <c>$2...</c>).</summary>
    MixBackrefAndNibble,

    /// <summary>A nibble pattern refers to a backref group that doesn't exist in the pattern.</summary>
    BackrefToMissingGroup,

    /// <summary>A nibble pattern points at a <c>\(n.nnn)</c> group, but the backref group has no matching slot group in the pattern body.</summary>
    NibbleRefToMissingSlot,

    /// <summary>A nibble pattern points at a <c>\(n.nnn)</c> group, but the numbered group's body isn't a single <c>.</c> wildcard.</summary>
    NibbleRefToComplexSlot,

    /// <summary>Pattern bytes are empty after parsing.</summary>
    EmptySearchPattern,
}
