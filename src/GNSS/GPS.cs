using System;

namespace Brimeto.LORVAREL.GNSS
{
	/// <summary>
	/// GPS satellite number range and week-number extension.
	/// </summary>
	public static class GPS
	{
		public const Int32 MinimumSVNum = 1;
		public const Int32 MaximumSVNum = 32;

		private static Int16 m_WeekNumberAdjustment;

		public static Int16 CurrentWeekNumber
		{
			set 
			{
				// Keeps only the multiple of 256 in the week number, the part lost by an 8-bit week number
				m_WeekNumberAdjustment = (Int16)((value / 256) * 256);
			}
		}

		public static Int16 ExtendGPSWeekNumberFrom8To16(Byte weekNumber)
		{
			// Returns 0 until CurrentWeekNumber has been set to 256 or more, so a caller cannot
			// tell "unknown" from week 0.
			if (m_WeekNumberAdjustment == 0)
			{
				return 0;
			}
			else
			{
				// Example: current week 1050 keeps 1024, so an 8-bit week 30 becomes 1054.
				return (Int16)(weekNumber + m_WeekNumberAdjustment);
			}
		}
	}
}
