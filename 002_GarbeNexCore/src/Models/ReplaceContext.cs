/*
 * Immutable record bundling the text to process, the search and substitution strings with their
 * options, regex options, evaluator mode and output settings for one replace run.
 */
using System;
using System.Text.RegularExpressions;
using GarbeNex.Core.Constants;

namespace GarbeNex.Core.Models;

public sealed record ReplaceContext
{
    /// <summary>
    /// One of three required properties; an object initializer that omits LoadText, SearchString or
    /// SubstString does not compile.
    /// </summary>
    public required string LoadText { get; init; }

    public required string SearchString { get; init; }

    public string SearchOpt { get; init; } = "";

    public required string SubstString { get; init; }

    public string SubstOpt { get; init; } = "";

    /// <summary>
    /// Left unset, this is RegexOptions.None, the zero value of the enum.
    /// </summary>
    public RegexOptions RegOpt { get; init; }

    public MatchEvaluatorMode Mode { get; init; }

    public bool ConfirmScreenEnabled { get; init; }

    /// <summary>出力に使う改行文字。</summary>
    public string LineEnding { get; init; } = "\r\n";

    public GrepOutputMode GrepOutputMode { get; init; }

    /// <summary>既定は無制限 (<see cref="Regex.InfiniteMatchTimeout"/>)。</summary>
    public TimeSpan MatchTimeout { get; init; } = Regex.InfiniteMatchTimeout;
}

