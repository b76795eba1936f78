/*
 * Assigns overlapping items to rows by keeping the end value last placed in each row.
 * GetFirstEmptyRow picks the lowest row whose end is not after the given start, or a new row.
 * Example: with ends 5 and 9, a start of 7 gives row 0 and a start of 3 gives row 2.
 */
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines
{
    public class ActivityRowCalculator
    {
        private List<double> _endValues = new List<double>();

        public int GetFirstEmptyRow(double value)
        {
            if (_endValues.Count <= 0)
                return 0;

            for (var i = 0; i <= _endValues.Count - 1; i++)
            {
                if (_endValues[i] <= value)
                {
                    return i;
                }
            }

            return _endValues.Count;
        }

        /// <summary>
        /// A row inside the list has its end replaced; any other row index appends one entry at the
        /// end.
        /// </summary>
        public void Add(int row, double value)
        {
            if (row < _endValues.Count)
            {
                _endValues[row] = value;
                return;
            }

            _endValues.Add(value);
            return;
        }
    }
}
