/*
 * Calls GetRelatedRecurrenceCalendarItems against a fresh server for three ids: the Weekly sync
 * master, one of its occurrences, and the single Design review appointment. Console output is
 * captured separately for each call. The test checks the master's report, that the occurrence
 * gives an identical report, and that the single appointment is refused with one line.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Data;
using Xunit;

namespace office365bkp.Tests
{
    public class RecurrenceTests
    {
        [Fact]
        public void GetRelatedRecurrenceCalendarItems_reports_the_series_of_a_master_or_an_occurrence()
        {
            using (Exchange exchange = new Exchange())
            {
                ExchangeService service = new ExchangeService();
                service.Url = new Uri(exchange.url + "EWS/Exchange.asmx");
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, "user@contoso.com");
                Folder calendar = service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(10)).Single(folder => folder.DisplayName == "Calendar");
                Item master = calendar.FindItems(new ItemView(10)).Single(item => item.Subject == "Weekly sync");
                Item single = calendar.FindItems(new ItemView(10)).Single(item => item.Subject == "Design review");
                // The occurrence at index 4 of the series is bound only for its Id, which is then
                // passed in the same way as any item id.
                ItemId occurrence = Appointment.BindToOccurrence(service, master.Id, 4, new PropertySet(AppointmentSchema.Start)).Id;

                TextWriter console = Console.Out;
                StringWriter[] printed = { new StringWriter(), new StringWriter(), new StringWriter() };
                ItemId[] ids = { master.Id, occurrence, single.Id };
                // Console.Out is swapped for each call so that each report lands in its own
                // writer, and the original writer is put back after the loop.
                for (int i = 0; i < 3; i++)
                {
                    Console.SetOut(printed[i]);
                    office365lib.office365bkp.GetRelatedRecurrenceCalendarItems(service, ids[i]);
                }
                Console.SetOut(console);

                string report = printed[0].ToString();
                Assert.Contains("Information for the Weekly sync recurring series:", report);
                // Concatenating a DateTime formats it with the current culture, so the expected
                // text follows whatever culture the test runs under.
                Assert.Contains("was on \t" + new DateTime(2026, 1, 5, 10, 0, 0) + ".", report);
                Assert.Contains("will be on \t" + new DateTime(2026, 1, 26, 10, 0, 0) + ".", report);
                Assert.Contains("There are 1 modified occurrences and 1 deleted occurrences.", report);
                Assert.Contains("The appointment at index 1 has a start time of\t\t\t\t " + new DateTime(2026, 1, 5, 10, 0, 0), report);
                // An occurrence id must produce exactly the same report as the id of its master.
                Assert.Equal(report, printed[1].ToString());
                Assert.Equal("Item id must reference a calendar item that is part of a recurring series." + Environment.NewLine, printed[2].ToString());
            }
        }
    }
}
