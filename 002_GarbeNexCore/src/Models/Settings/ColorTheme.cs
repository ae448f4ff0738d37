namespace GarbeNex.Core.Models.Settings
{
	/// <summary>
	/// Auto is the default, so a fresh settings object follows the system theme.
	/// </summary>
	public enum ColorTheme
	{

		Auto,
		Light,
		Dark,

		HcLight,

		HcDark,

		Custom,
		Custom1,
		Custom2,
		Custom3,
		// 別名 (画面側の呼び名)。値は同じで、settings.json には先に宣言した名前で書かれる。
		Default = Auto,
		HighContrastLight = HcLight,
		HighContrastDark = HcDark,
	}
}
