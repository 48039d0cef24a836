using System;
using SerialPortWPF.Models;
using Xunit;

namespace SerialPortWPF.Tests
{
    public class WorkScheduleRowTests
    {
        // 2026-12-14 is a Monday (Jour 1).
        [Theory]
        [InlineData(1, "08:00", "12:00", "2026-12-14 09:30", true)]   // inside
        [InlineData(1, "08:00", "12:00", "2026-12-14 12:01", false)]  // outside the hours
        [InlineData(2, "08:00", "12:00", "2026-12-14 09:30", false)]  // other day
        [InlineData(1, "22:00", "02:00", "2026-12-14 23:30", true)]   // past midnight, evening
        [InlineData(1, "22:00", "02:00", "2026-12-15 01:30", true)]   // past midnight, next morning
        [InlineData(1, "22:00", "02:00", "2026-12-14 01:30", false)]  // the night before belongs to Sunday's row
        [InlineData(6, "22:00", "02:00", "2026-12-13 01:00", true)]   // Saturday's night runs into Sunday
        public void IsActive_follows_the_day_and_hours(int jour, string debut, string fin, string now, bool expected)
        {
            var row = new WorkScheduleRow { Jour = jour, HeureDebut = debut, HeureFin = fin };
            Assert.Equal(expected, row.IsActiveAt(DateTime.Parse(now)));
        }
    }
}
