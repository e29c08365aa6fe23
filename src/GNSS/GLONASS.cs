/*
 * Holds the lowest and highest GLONASS satellite numbers, 1 and 24.
 */
using System;

namespace Brimeto.LORVAREL.GNSS
{
	public class GLONASS
	{
		public const Int32 MinimumSVNum = 1;
		public const Int32 MaximumSVNum = 24;
	}
}
