/*
 * Orders anything that exposes a logged time and a sequence number, first by time and then by the
 * number; it is used to sort and compare record names.
 */
using System;
using System.Collections;

namespace Agilent.B1500.Logging
{
	internal class CalibLoggedOrderComparer : IComparer
	{
		public int Compare(object x, object y)
		{
			try
			{
				ICalibLoggedOrder lhs = (ICalibLoggedOrder)x;
				ICalibLoggedOrder rhs = (ICalibLoggedOrder)y;
				return Compare(lhs, rhs);
			}
			catch (System.InvalidCastException)
			{
				// Values that don't implement ICalibLoggedOrder are reported as ArgumentException.
				throw new System.ArgumentException();
			}
		}

		public static int Compare(ICalibLoggedOrder lhs, ICalibLoggedOrder rhs)
		{
			if ((lhs == null) || (rhs == null))
			{
				// Nulls sort first: null versus non-null gives 0 - 1 = -1, and two nulls give 0.
				return ((lhs == null) ? 0 : 1)
					 - ((rhs == null) ? 0 : 1);
			}
			else
			{
				return CompareCalibLoggedOrder(lhs, rhs);
			}
		}


		private static int CompareCalibLoggedOrder(ICalibLoggedOrder lhs, ICalibLoggedOrder rhs)
		{
			if (lhs.CalibLoggedTime < rhs.CalibLoggedTime)
			{
				// Only the sign matters; the extremes are returned rather than -1 and 1.
				return Int32.MinValue;
			}
			else if (lhs.CalibLoggedTime > rhs.CalibLoggedTime)
			{
				return Int32.MaxValue;
			}
			else if (lhs.CalibLoggedTimeOrder < rhs.CalibLoggedTimeOrder)
			{
				return Int32.MinValue;
			}
			else if (lhs.CalibLoggedTimeOrder > rhs.CalibLoggedTimeOrder)
			{
				return Int32.MaxValue;
			}
			else
			{
				return 0;
			}
		}
	}
}
