/*
 * Describes a daily time window tied to a weekday code. It can pack the window into one int and
 * back, and it can resolve it into a concrete start and end around a given moment. ToInt and
 * FromInt share one bit layout, so a value round-trips as long as each field fits its width.
 * ToDates first places the window on the current or an adjacent day, then moves it forward to the
 * day the weekday code selects.
 */
using System;

namespace Lorralor.Assemble.Model.Common
{
    public class TimeRange
    {
        #region Private Fields

        private byte _Weekday;
        private byte _FromHH;
        private byte _FromMM;
        private byte _ToHH;
        private byte _ToMM;

        #endregion Private Fields


        #region Public Properties
        
        /// <summary>
        /// 0: Daily
        /// 1-7: Monday to Sunday
        /// 8: Specific Date
        /// 9: Monday to Sunday
        /// </summary>
        public byte Weekday
        {
            get => _Weekday;
            set => _Weekday = value;
        }

        public byte FromHH
        {
            get => _FromHH;
            set => _FromHH = value;
        }

        public byte FromMM
        {
            get => _FromMM;
            set => _FromMM = value;
        }

        public byte ToHH
        {
            get => _ToHH;
            set => _ToHH = value;
        }

        public byte ToMM
        {
            get => _ToMM;
            set => _ToMM = value;
        }

        #endregion Public Properties

        #region Public Methods

        public TimeRange()
        {
        }

        public bool IsValid()
        {
            // An all-zero range counts as unset; the byte type already makes every lower bound
            // hold, and hours may reach 24.
            if (FromHH == 0 && ToHH == 0 && FromMM == 0 && ToMM == 0)
            {
                return false;
            }

            return Weekday >= 0 && Weekday <= 9
                && FromHH >= 0 && FromHH <= 24
                && FromMM >= 0 && FromMM <= 59
                && ToHH >= 0 && ToHH <= 24
                && ToMM >= 0 && ToMM <= 59;
        }

        public int ToInt()
        {
            // From low to high bits the layout is ToMM 7, ToHH 6, FromMM 7, FromHH 6, then
            // Weekday, 30 bits in all; for example Weekday 1 with 08:30 to 17:45 gives 75745453.
            return (((((((Weekday << 6) + FromHH) << 7) + FromMM) << 6) + ToHH) << 7) + ToMM;
        }

        public void FromInt(int value)
        {
            ToMM = (byte)(value & 0x7F); value = value >> 7;
            ToHH = (byte)(value & 0x3F); value = value >> 6;

            FromMM = (byte)(value & 0x7F); value = value >> 7;
            FromHH = (byte)(value & 0x3F); value = value >> 6;

            // Only four bits are kept for Weekday, which is enough for codes 0 to 9.
            Weekday = (byte)(value & 0x0F);
        }

        public bool ToDates(DateTime dtNow, out DateTime dtFrom, out DateTime dtTo)
        {
            const long DayTicks = TimeSpan.TicksPerDay;

            DateTime dtFromToday = dtNow.Date;
            DateTime dtFromX = dtFromToday.AddTicks((FromHH * TimeSpan.TicksPerHour) + (FromMM * TimeSpan.TicksPerMinute));
            DateTime dtToX = dtFromToday.AddTicks((ToHH * TimeSpan.TicksPerHour) + (ToMM * TimeSpan.TicksPerMinute));

            // Equal start and end mean one of two things: no range at midnight, which returns
            // false with MaxValue and MinValue as outputs, or a full 24-hour window that ends the
            // next day at the same time.
            if (dtToX == dtFromX)
            {
                if (dtToX.Hour == 0 && dtToX.Minute == 0)
                {
                    dtFrom = DateTime.MaxValue;
                    dtTo = DateTime.MinValue;
                    return false;
                }

                // Added 24h if range is 24h
                dtToX = dtToX.AddTicks(DayTicks);
            }

            // An end earlier than the start crosses midnight. For 22:00 to 06:00 at 03:00 the
            // start moves back to yesterday 22:00, while at 23:00 the end moves on to tomorrow
            // 06:00.
            if (dtToX < dtFromX)
            {
                if (dtNow <= dtToX)
                {
                    dtFromX = dtFromX.AddTicks(-DayTicks);
                }
                else
                {
                    dtToX = dtToX.AddTicks(DayTicks);
                }
            }
            else
            {
                // dtTo >= dtFrom
                if (dtNow > dtToX)
                {
                    // A same-day window that is already over moves whole to tomorrow.
                    dtFromX = dtFromX.AddTicks(DayTicks);
                    dtToX = dtToX.AddTicks(DayTicks);
                }
            }

            if (Weekday == 8)
            {
                // Specific Date
                dtFrom = dtFromX;
                dtTo = dtToX;
                return true;
            }

            // Monday is 1 and Sunday is 7, taken from the possibly shifted start, so the weekday
            // test follows the day on which the window begins.
            int currentWeekDay = (int)dtFromX.DayOfWeek;
            if (currentWeekDay == 0)
            {
                currentWeekDay = 7;
            }

            // The replaced value is kept in a local, so the Weekday property keeps the original
            // 0 or 9.
            byte weekday = Weekday;
            // Code 0 keeps Monday to Friday and sends Saturday or Sunday to the next Monday. Code
            // 9 keeps weekends and sends weekdays to the next Saturday. A value of 8 in the local
            // means the current day is accepted.
            if (weekday == 0)
            {
                //Daily
                if (currentWeekDay > 5) //Saturday or Sunday
                {
                    weekday = 1;
                }
                else
                {
                    weekday = 8;
                }
            }
            else if (weekday == 9)
            {
                //Monday to Sunday
                if (currentWeekDay > 5)
                {
                    weekday = 8;
                }
                else
                {
                    weekday = 6;
                }
            }

            if (weekday == 8 || weekday == currentWeekDay)
            {
                dtFrom = dtFromX;
                dtTo = dtToX;
                return true;
            }

            int addedDays = 0;

            // Moves forward to the next matching day; for example, target 3 from current day 5
            // adds 3 + 7 - 5 = 5 days.
            if (weekday > currentWeekDay)
            {
                addedDays = weekday - currentWeekDay;
            }
            else if (weekday < currentWeekDay)
            {
                addedDays = weekday + 7 - currentWeekDay;
            }

            long addedTicks = DayTicks * addedDays;
            dtFrom = dtFromX.AddTicks(addedTicks);
            dtTo = dtToX.AddTicks(addedTicks);
            return true;
        }

        #endregion Public Methods
    }
}
