namespace GarbeNex.Core.Engine.Media;

/// <summary>緯度・経度の位置情報。</summary>
public sealed record MediaGeoLocation(double Latitude, double Longitude);
