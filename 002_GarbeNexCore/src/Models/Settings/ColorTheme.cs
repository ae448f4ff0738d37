/*
 * Theme choices; Auto is 0, the value an unset setting takes.
 */
namespace GarbeNex.Core.Models.Settings
{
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
	}
}
