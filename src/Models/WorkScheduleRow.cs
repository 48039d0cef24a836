using System;
using System.Globalization;

namespace SerialPortWPF.Models
{
    public class WorkScheduleRow
    {
        /// <summary>0 = Sunday .. 6 = Saturday, as <see cref="DayOfWeek"/>.</summary>
        public int Jour { get; set; }
        public string HeureDebut { get; set; }
        public string HeureFin { get; set; }

        /// <summary>Today is <see cref="Jour"/> and now is from HeureDebut up to HeureFin;
        /// an end earlier than the start runs past midnight.</summary>
        public bool IsCurrentlyActive() => IsActiveAt(DateTime.Now);

        public bool IsActiveAt(DateTime now)
        {
            if (!TimeSpan.TryParse(HeureDebut ?? "", CultureInfo.InvariantCulture, out var start) ||
                !TimeSpan.TryParse(HeureFin ?? "", CultureInfo.InvariantCulture, out var end))
                return false;
            int day = (int)now.DayOfWeek;
            var t = now.TimeOfDay;
            if (end >= start) return day == Jour && t >= start && t <= end;
            return (day == Jour && t >= start) || (day == (Jour + 1) % 7 && t <= end);
        }
    }
}
