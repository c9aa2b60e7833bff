/*
 * Tests that call the static backup members of office365lib.office365bkp directly and check what
 * they leave on disk: the choice between a full and an incremental backup, the Linc entry in
 * backup.ini, the fallback exporters run against the Exchange helper's service, the split of a
 * full archive and file-name cleaning. Each test works in a fresh folder from newfolder and passes
 * paths through windows. Tests that write archives first set the shared static fields Guid_hash,
 * inc_status and destination_temp.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using Ionic.Zip;
using Microsoft.Exchange.WebServices.Data;
using Xunit;
using static office365bkp.Tests.Exchange;

namespace office365bkp.Tests
{
    // the rules the backup rests on, called in this process as the program calls them
    public class RuleTests
    {
        /// <summary>
        /// the four cases expect a full backup with no ini, with Count=1 and no archive, and with
        /// Count=15 even when an archive exists; only Count=3 with an archive gives an incremental
        /// into mail_inc_3.ofl
        /// </summary>
        [Theory]
        [InlineData(null, false, "FULL_BACKUP", "mail.ofl")]
        [InlineData("1", false, "FULL_BACKUP", "mail.ofl")]
        [InlineData("3", true, "INC_BACKUP", "mail_inc_3.ofl")]
        [InlineData("15", true, "FULL_BACKUP", "mail.ofl")]
        public void Checkforstatus_chooses_a_full_or_an_incremental_backup(string count, bool archive, string status, string zipfile)
        {
            string folder = newfolder();
            // a null count means backup.ini is not written at all
            if (count != null)
            {
                File.WriteAllText(folder + "backup.ini", "[Backup]\r\nCount=" + count + "\r\n");
            }
            if (archive)
            {
                // an empty mail.ofl is enough for the archive to count as present in these cases
                File.WriteAllText(folder + "mail.ofl", "");
            }
            string destination = windows(folder + "mail.ofl"), chosenzip = "", chosenstatus = "";
            // destination, zip file and status all come back through ref, and the zip path is
            // compared in its windows form
            office365lib.office365bkp.checkforstatus(windows(folder + "backup.ini"), ref destination, ref chosenzip, ref chosenstatus);
            Assert.Equal(status, chosenstatus);
            Assert.Equal(windows(folder + zipfile), chosenzip);
        }

        [Fact]
        public void Write_inilinc_appends_each_incremental_pair_to_the_linc_entry()
        {
            string folder = newfolder();
            office365lib.office365bkp.write_inilinc(windows(folder), windows(folder + "mail_inc_1.ofl"), windows(folder + "Metadata_inc_1.dat"));
            office365lib.office365bkp.write_inilinc(windows(folder), windows(folder + "mail_inc_2.ofl"), windows(folder + "Metadata_inc_2.dat"));
            // expected: the file is created by the first call, each pair is made of paths relative
            // to the folder with a leading backslash, joined by \b, and pairs are separated by #
            Assert.Equal("[Backup]\r\nLinc=\\mail_inc_1.ofl\b\\Metadata_inc_1.dat#\\mail_inc_2.ofl\b\\Metadata_inc_2.dat\r\n", File.ReadAllText(folder + "backup.ini"));
        }

        [Fact]
        public void Batch_fallbacks_export_mail_sticky_notes_and_task_requests_with_their_own_exporters()
        {
            using (Exchange exchange = new Exchange())
            {
                // the service points at the helper's EWS endpoint and impersonates the test
                // mailbox by SMTP address
                ExchangeService service = new ExchangeService { Url = new Uri(exchange.url + "EWS/Exchange.asmx"), ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, "user@contoso.com") };
                FindFoldersResults top = service.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(10));
                Folder inbox = top.Single(folder => folder.DisplayName == "Inbox");
                Folder notes = top.Single(folder => folder.DisplayName == "Notes");
                // a new hash and INC_BACKUP are set before exporting, and all three exports go
                // into fallback.ofl
                office365lib.office365bkp.Guid_hash = new Hashtable();
                office365lib.office365bkp.inc_status = "INC_BACKUP";
                office365lib.office365bkp.destination_temp = windows(exchange.folder + "fallback.ofl");
                string error = "";
                // the same error string is passed by ref to every export
                office365lib.office365bkp.Exportonbatchfailure(ref service, ref inbox, 0, "", "Inbox", ref error);
                office365lib.office365bkp.Exportonbatchfailure(ref service, ref notes, 0, "", "Notes", ref error);
                // the single-item exporter gets the inbox folder but the name Single, which
                // becomes the entry's folder in the zip
                office365lib.office365bkp.Exportonsingleitem(ref service, ref inbox, 0, "", "Single", ref error);
                using (ZipFile zip = ZipFile.Read(exchange.folder + "fallback.ofl"))
                {
                    // entry names are folder, subject and a dash, then a suffix, then an extension
                    // that follows the item type
                    Assert.Contains(zip.EntryFileNames, name => name.StartsWith("Inbox/Quarterly figures-") && name.EndsWith(".eml"));
                    Assert.Contains(zip.EntryFileNames, name => name.StartsWith("Notes/Call the printer shop-") && name.EndsWith(".note"));
                    Assert.Contains(zip.EntryFileNames, name => name.StartsWith("Single/Please file the figures-") && name.EndsWith(".taskrequest"));
                }
            }
        }

        [Fact]
        public void Writemailbytearray_original_keeps_writing_into_the_split_of_a_full_archive()
        {
            string folder = newfolder();
            using (FileStream full = File.Create(folder + "mail.ofl"))
            {
                // 524288000 bytes is 500 × 1024 × 1024, and the test expects later writes to go to
                // a split file rather than into mail.ofl
                full.SetLength(524288000);
            }
            office365lib.office365bkp.Guid_hash = new Hashtable();
            office365lib.office365bkp.writemailbytearray_original(Encoding.UTF8.GetBytes("Subject: a"), "a", ".eml", windows(folder + "mail.ofl"), "Inbox");
            office365lib.office365bkp.writemailbytearray_original(Encoding.UTF8.GetBytes("Subject: b"), "b", ".eml", windows(folder + "mail.ofl"), "Inbox");
            // Single also asserts that exactly one split file was made
            string split = Directory.GetFiles(folder, "mail_*.ofl").Single();
            using (ZipFile zip = ZipFile.Read(split))
            {
                // both writes are expected in that one split
                Assert.Equal(2, zip.Entries.Count);
            }
            // this test deletes its folder when done
            Directory.Delete(folder, true);
        }

        [Fact]
        public void Writemailbytearray_turns_the_characters_a_file_name_cannot_hold_into_spaces()
        {
            string folder = newfolder();
            office365lib.office365bkp.Guid_hash = new Hashtable();
            office365lib.office365bkp.inc_status = "INC_BACKUP";
            office365lib.office365bkp.destination_temp = windows(folder + "mail.ofl");
            // each of | / \ : < > ? * in the name is expected to become a space, followed by a
            // dash and a suffix of digits and dots
            office365lib.office365bkp.writemailbytearray(Encoding.UTF8.GetBytes("Subject: x"), "a|b/c\\d:e<f>g?h*i", ".eml", "", "Inbox", "", "");
            using (ZipFile zip = ZipFile.Read(folder + "mail.ofl"))
            {
                Assert.Matches(@"^Inbox/a b c d e f g h i-[0-9.]+\.eml$", zip.EntryFileNames.Single());
            }
        }
    }
}
