/*
 * Formats parts of the current local time as strings. Each method reads DateTime.Now separately,
 * so two calls in a row can fall on either side of a second, day or year boundary. Most methods
 * join the raw numbers with no leading zeros; GetDateTime alone uses a zero-padded pattern.
 */
using System;

namespace Qualevex.Utilities {
    public class BTDateTime {
        public enum YearFormat { TWO_DIGIT_YEAR, FOUR_DIGIT_YEAR }

        public string GetTime() {
            DateTime now = DateTime.Now;
            // No padding is added, so 9:05:03 comes out as "9:5:3".
            string _time = "" + now.Hour;
            _time += ":" + now.Minute;
            _time += ":" + now.Second;
            return _time;
        }

        public string GetDate() {
            return GetDate(YearFormat.TWO_DIGIT_YEAR);
        }

        public string GetDate(YearFormat year_format) {
            DateTime now = DateTime.Now;
            string _date = "" + now.Month;
            _date += "/" + now.Day;
            string _year = "" + now.Year;
            if (year_format == YearFormat.TWO_DIGIT_YEAR && _year.Length >= 2) {
                // Keeps the last two characters of the year text, so a year ending in 07 gives
                // "07".
                _year = _year.Substring(_year.Length - 2);
            }
            _date += "/" + _year;
            return _date;
        }

        public string GetMonthWord() {
            DateTime now = DateTime.Now;
            // Month runs from 1 to 12, so subtracting one maps January to case 0.
            switch (now.Month - 1) {
                case 0:
                    return "January";
                case 1:
                    return "February";
                case 2:
                    return "March";
                case 3:
                    return "April";
                case 4:
                    return "May";
                case 5:
                    return "June";
                case 6:
                    return "July";
                case 7:
                    return "August";
                case 8:
                    return "September";
                case 9:
                    return "October";
                case 10:
                    return "November";
                case 11:
                    return "December";
            }
            return "";
        }

        public string GetFourDigitYear() { return "" + DateTime.Now.Year; }

        public string GetDom() { return "" + DateTime.Now.Day; }

        public string GetDateDash() {
            DateTime now = DateTime.Now;
            return now.Month + "-" + now.Day + "-" + now.Year;
        }

        public string GetDateTime() {
            // Each field is padded to two digits. The '/' and ':' in the pattern stand for the
            // current culture's date and time separators.
            return DateTime.Now.ToString("MM/dd/yy HH:mm:ss");
        }

        /// <summary>
        /// Returns the day of the year (1 to 366), not the day of the month; GetDom returns that.
        /// </summary>
        public string GetDay() { return "" + DateTime.Now.DayOfYear; }
    }
}
