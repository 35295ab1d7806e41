namespace Oblatix.ManicTime.Shared.Helpers
{
	public static class ColorHelper
	{
		/// <summary>
		/// An ARGB colour as "#RRGGBB"; -9456156 gives "#6FB6E4".
		/// </summary>
		public static string ToRgbString(this int argb)
		{
			return "#" + (argb & 0xFFFFFF).ToString("X6");
		}
	}
}
