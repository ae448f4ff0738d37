namespace GarbeNex.Core.Engine.Media;

/// <summary>
/// <see cref="Providers.IMediaMetadataProvider.Write"/> に渡す出力方針。
/// 現行の各 Provider は参照する項目を持たないため、型のみを定める。
/// </summary>
public sealed record MediaWriteOptions;
