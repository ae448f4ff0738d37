namespace GarbeNex.App.ViewModels;

/// <summary>Conversion the assist window runs between text and hex / decimal / binary / Base64.</summary>
public enum BinaryConvertType
{
    HexToString,
    StringToHex,
    DecimalToString,
    BinaryToString,
    Base64ToString,
    StringToBase64,
}
