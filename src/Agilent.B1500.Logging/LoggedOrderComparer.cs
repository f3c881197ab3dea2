/*
 * Orders logged items by logged time and then by order number within the same time. It serves both
 * as an IComparer and through a static call. Unequal items give int.MinValue or int.MaxValue
 * rather than -1 or 1, so callers should test only the sign. The non-generic Compare turns a
 * failed cast into ArgumentException.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace Agilent.B1500.Logging
{
    class LoggedOrderComparer
        : IComparer
    {
        public int Compare(object x, object y)
        {
            try
            {
                ILoggedOrder lhs = (ILoggedOrder)x;
                ILoggedOrder rhs = (ILoggedOrder)y;
                return Compare(lhs, rhs);
            }
            catch(InvalidCastException) { throw new ArgumentException(); }
        }

        public static int Compare(ILoggedOrder lhs, ILoggedOrder rhs)
        {
            if ((null==lhs)||(null==rhs))
            {
                // A null sorts before any non-null item and two nulls are equal. For example, a
                // null lhs with a non-null rhs gives 0 - 1 = -1.
                return ((null==lhs)? 0: 1) - ((null==rhs)? 0: 1);
            }
            else
            {
                return CompareLoggedOrder(lhs, rhs);
            }
        }

        static int CompareLoggedOrder(ILoggedOrder lhs, ILoggedOrder rhs)
        {
            if (lhs.LoggedTime < rhs.LoggedTime) { return int.MinValue; }
            if (lhs.LoggedTime > rhs.LoggedTime) { return int.MaxValue; }
            if (lhs.LoggedTimeOrder < rhs.LoggedTimeOrder) { return int.MinValue; }
            if (lhs.LoggedTimeOrder > rhs.LoggedTimeOrder) { return int.MaxValue; }
            return 0;
        }
    }
}
