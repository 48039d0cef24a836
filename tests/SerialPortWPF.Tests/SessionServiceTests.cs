/*
 * Checks that SessionService persists a session: a SessionData with a nested work-schedule row is
 * saved and loaded back, then Clear must remove both the stored copy and the in-memory Current.
 * Because storage is shared, clearing at the end also leaves no session behind.
 */
using System.Collections.Generic;
using SerialPortWPF.Models;
using SerialPortWPF.Services;
using Xunit;

namespace SerialPortWPF.Tests
{
    public class SessionServiceTests
    {
        [Fact]
        public void Saved_session_is_read_back_and_Clear_forgets_it()
        {
            SessionService.Save(new SessionData
            {
                CentreId = "C01",
                UserName = "Centre 01",
                WorkSchedule = new List<WorkScheduleRow> { new WorkScheduleRow { Jour = 3, HeureDebut = "06:00", HeureFin = "10:00" } }
            });

            var loaded = SessionService.Load();
            Assert.Equal("C01", loaded.CentreId);
            Assert.Equal("Centre 01", loaded.UserName);
            // The schedule list must come back with its single row intact.
            Assert.Equal("10:00", Assert.Single(loaded.WorkSchedule).HeureFin);

            SessionService.Clear();
            Assert.Null(SessionService.Load());
            Assert.Null(SessionService.Current);
        }
    }
}
