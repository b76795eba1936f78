/*
 * Shapes report data into a table. Header generators fix the column titles, either from user names
 * or from the days or months between two dates. They then turn a dictionary of hours per key into
 * a TagData row whose values line up with those titles, each formatted with two decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics
{
    public class TagsResult
    {
        public  TagData[] TagDatas { get; set; }
        public string[] Titles { get;  set; }
        public string[] Parents { get;  set; }

        /// <summary>
        /// Example: Parents ["a","b"] gives "a,b,"; an empty array gives an empty string, not a
        /// lone comma.
        /// </summary>
        public string ParentsTextWithTrailingComma
        {
            get
            {
                if (Parents.Length == 0)
                    return "";
                else
                    return string.Join(",", Parents)+",";
            }
        }

        public string ParentsText
        {
            get
            {
                if (Parents.Length == 0)
                    return "";
                else
                    return string.Join(",", Parents);
            }
        }
    }

    public class UserHeaderGenerator : IHeaderGenerator<string>
    {
        public string[] Titles { get; set; }

        public UserHeaderGenerator(string[] users)
        {
            Titles = users;
        }

        /// <summary>
        /// Array.IndexOf returns the first match, so a repeated user name always maps to its first
        /// column.
        /// </summary>
        private int GetIndex(string a) => Array.IndexOf(Titles, a);

        public TagData CreateTagData(string title, Dictionary<string, double> usersWithHours)
        {
            var values = new double[Titles.Length];

            foreach (var a in usersWithHours)
            {
                values[GetIndex(a.Key)] += a.Value;
            }
            
            // F2 uses the current culture, so 1.5 becomes "1.50" or "1,50" depending on it.
            return new TagData{Title = title, Values = values.Select(a => a.ToString("F2")).ToArray()};
        }
    }

    public class DatetimeHeaderGenerator : IHeaderGenerator<DateTime>
    {
        private readonly DateTime _start;
        private readonly DateTime _end;
        private readonly SumBy _sumBy;

        public string[] Titles { get; set; }

        public DatetimeHeaderGenerator(DateTime start, DateTime end, SumBy sumBy)
        {
            _start = start;
            _end = end;
            _sumBy = sumBy;
            // Titles are built here, so an unsupported SumBy throws from the constructor.
            InitializeTitles();
        }

        private int GetIndex(DateTime a) => Array.IndexOf(Titles, GetTitle(a));

        /// <summary>
        /// Steps one day at a time from start to end inclusive and adds a title only when it
        /// differs from the previous one. By Month, January 30 to March 2 gives three titles, one
        /// per month.
        /// </summary>
        private void InitializeTitles()
        {
            var date = _start;
            string title = null;
            var result = new List<String>();
            while (date <= _end)
            {
                if (title != GetTitle(date))
                {
                    title = GetTitle(date);
                    result.Add(title);
                }

                date = date.AddDays(1);
            }

            Titles = result.ToArray();
        }

        private string GetTitle(DateTime a)
        {
            switch (_sumBy)
            {
                case SumBy.Day:
                    // By Day the title is the full default DateTime string with the time of day,
                    // so a key matches a column only if its time of day equals the one stepped
                    // from start.
                    return a.ToString();
                case SumBy.Month:
                    return a.ToString("yyyy-MM");
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        public TagData CreateTagData(string title, Dictionary<DateTime, double> daysWithHours)
        {
            var values = new double[Titles.Length];

            foreach (var a in daysWithHours)
            {
                values[GetIndex(a.Key)] += a.Value;
            }

            return new TagData { Title = title, Values = values.Select(a => a.ToString("F2")).ToArray() };
        }
    }

    public class TagData
    {
        public string Title { get; set; }
        public string[] Values { get; set; }
    }
}
