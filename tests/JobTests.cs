using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace office365bkp.Tests
{
    // user@contoso.com backed up in full into out/mail.ofl, then, after one mail more, incrementally
    public class BackedUp : Exchange
    {
        public readonly string full, fullini, incremental;

        public BackedUp()
        {
            // The backup job lines are client, secret, archive path in Windows form, then mailbox.
            // The full backup is taken before Late news is added, so Late news lands only in the
            // incremental backup.
            full = run("backup", "client", "secret", windows(folder + "out/mail.ofl"), "user@contoso.com");
            // backup.ini is read at this point because the second backup rewrites it.
            fullini = File.ReadAllText(folder + "out/backup.ini");
            JObject user = mailbox("user@contoso.com");
            ((JArray)user["Folders"][0]["Items"]).Add(new JObject { ["ItemClass"] = "IPM.Note", ["MimeContent"] = "From: news@fabrikam.com\r\nSubject: Late news\r\n\r\nJust in.\r\n" });
            save("user@contoso.com", user);
            incremental = run("backup", "client", "secret", windows(folder + "out/mail.ofl"), "user@contoso.com");
        }
    }

    public class JobTests : IClassFixture<BackedUp>
    {
        private readonly BackedUp exchange;

        public JobTests(BackedUp exchange)
        {
            this.exchange = exchange;
        }

        /// <summary>
        /// Single fails the test unless exactly one entry matches, so each caller also checks that
        /// the archive holds exactly one such file. An empty start matches any entry name.
        /// </summary>
        private static string text(ZipFile zip, string start, string ending)
        {
            using (StreamReader reader = new StreamReader(zip.Entries.Single(entry => entry.FileName.StartsWith(start) && entry.FileName.EndsWith(ending)).OpenReader()))
            {
                return reader.ReadToEnd();
            }
        }

        // each folder as "PATH|CLASS" and each item as "PATH|CLASS|SUBJECT|MIME", Journal and one subject left out
        private static IEnumerable<string> contents(JObject folder, string path, string leftout)
        {
            // Journal is skipped before its items and subfolders are read, so nothing under it is
            // counted. Paths begin with a slash, as in "/Inbox/Projects|" followed by the folder
            // class.
            foreach (JObject child in folder["Folders"] ?? new JArray())
            {
                string childpath = path + "/" + child["DisplayName"];
                if ((string)child["DisplayName"] == "Journal")
                {
                    continue;
                }
                yield return childpath + "|" + child["FolderClass"];
                foreach (JObject item in child["Items"] ?? new JArray())
                {
                    if ((string)item["Subject"] != leftout)
                    {
                        yield return childpath + "|" + item["ItemClass"] + "|" + item["Subject"] + "|" + item["MimeContent"];
                    }
                }
                foreach (string line in contents(child, childpath, leftout))
                {
                    yield return line;
                }
            }
        }

        [Fact]
        public void Backup_writes_the_full_archive_then_an_incremental_one()
        {
            string output = exchange.folder + "out/";
            using (ZipFile ofl = ZipFile.Read(output + "mail.ofl"))
            {
                // Archive entry names use "/" between folder levels, and each backed-up folder
                // carries a fldcls.txt entry.
                foreach (string folder in new[] { "Inbox", "Inbox/Projects", "Calendar", "Contacts", "Tasks", "Notes" })
                {
                    Assert.Contains(folder + "/fldcls.txt", ofl.EntryFileNames);
                }
                Assert.DoesNotContain(ofl.EntryFileNames, name => name.StartsWith("Journal"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Inbox/Quarterly figures-") && name.EndsWith(".eml"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Inbox/Projects/Project kickoff-") && name.EndsWith(".eml"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Inbox/Budget review-") && name.EndsWith(".request.meeting"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Inbox/Please file the figures-") && name.EndsWith(".taskrequest"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Inbox/Projects/Draft the plan-") && name.EndsWith(".taskrequest"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Calendar/Design review-") && name.EndsWith(".ics"));
                Assert.Contains(ofl.EntryFileNames, name => name.StartsWith("Notes/Team notice-") && name.EndsWith(".eml.post"));
                Assert.Equal("1. Design\n2. Review\n", text(ofl, "Calendar/Cal-", "-agenda.txt"));
                // Each attendee file lists required and optional addresses after "=;", followed by
                // its attachment entries under the Calendar folder.
                Assert.StartsWith("Required =;ann@contoso.com" + Environment.NewLine + "Optional =;bob@contoso.com" + Environment.NewLine + "Attachment =;Calendar/Cal-", text(ofl, "Calendar/Design review-", ".attendee"));
                Assert.Contains("<yomigivenname>Taro</yomigivenname><yomisurname>Yamada</yomisurname><hobby>Go</hobby>", text(ofl, "", ".vcfprop"));
                Assert.StartsWith("BEGIN:VCARD", text(ofl, "", ".vcf"));
                Assert.Contains("<subject>Finish the R&amp;D report</subject>", text(ofl, "", ".taskprop"));
                Assert.Contains("<Status>InProgress</Status>", text(ofl, "", ".taskprop"));
                Assert.StartsWith("Subject: Finish the R&D report", text(ofl, "", ".task"));
                Assert.Contains("<color>3</color><height>166</height><width>200</width>", text(ofl, "", ".noteprop"));
                Assert.StartsWith("Subject: Call the printer shop", text(ofl, "", ".note"));
            }
            Assert.Contains("[Backup]\r\n", exchange.fullini);
            Assert.Contains("Count=1\r\n", exchange.fullini);
            Assert.Contains("TimeZone=" + TimeZoneInfo.Local.Id + "\r\n", exchange.fullini);
            // "\b" in these C# literals is the backspace character. backup.ini is expected to join
            // folder levels with it, and it joins the two Linc paths below the same way.
            foreach (string folder in new[] { "Inbox", "Inbox\bProjects", "Calendar", "Contacts", "Tasks", "Notes" })
            {
                Assert.Matches("\n" + folder + "=[0-9]+\r\n", exchange.fullini);
            }
            // The full backup reports 11 items, and the incremental backup then reports only the
            // one mail added after it.
            Assert.Contains("Items backed up: 11", exchange.full);
            Assert.True(File.Exists(output + "Metadata.dat"));

            string ini = File.ReadAllText(output + "backup.ini");
            Assert.Contains("Count=2\r\n", ini);
            Assert.Contains("Linc=\\mail_inc_1.ofl\b\\Metadata_inc_1.dat\r\n", ini);
            Assert.Contains("Items backed up: 1", exchange.incremental);
            // The incremental archive is not left loose in out. It is packed into mail.linc
            // together with both metadata files.
            Assert.False(File.Exists(output + "mail_inc_1.ofl"));
            using (ZipFile linc = ZipFile.Read(output + "mail.linc"))
            using (MemoryStream stream = new MemoryStream())
            {
                Assert.Equal(new[] { "Metadata.dat", "Metadata_inc_1.dat", "mail_inc_1.ofl" }, linc.EntryFileNames.OrderBy(name => name, StringComparer.Ordinal));
                linc["mail_inc_1.ofl"].Extract(stream);
                stream.Position = 0;
                using (ZipFile inc = ZipFile.Read(stream))
                {
                    // Apart from folder entries and fldcls.txt files, the incremental archive
                    // holds exactly one entry: the Late news mail.
                    Assert.Single(inc.EntryFileNames, name => !name.EndsWith("/") && !name.EndsWith("/fldcls.txt"));
                    Assert.Contains(inc.EntryFileNames, name => name.StartsWith("Inbox/Late news-") && name.EndsWith(".eml"));
                }
            }
            // The trace file sits under bin, so it collects lines from every run in the test
            // session.
            Assert.Contains("Completed Backup of Mails for Mailboxuser@contoso.com", File.ReadAllText(Exchange.bin + "IBCOMMON/IDoffice365trace.txt"));
        }

        [Fact]
        public void Restore_of_the_full_archive_recreates_folders_and_items_in_an_empty_mailbox()
        {
            exchange.save("empty@contoso.com", new JObject { ["DisplayName"] = "Top of Information Store" });
            // A restore job puts the mailbox before the archive path, which is the reverse of a
            // backup job.
            exchange.run("restore", "client", "secret", "empty@contoso.com", Exchange.windows(exchange.folder + "out/mail.ofl"));

            // Late news is left out because the full archive was taken before it was added,
            // whether or not another test has since removed it.
            List<string> expected = contents(exchange.mailbox("user@contoso.com"), "", "Late news").OrderBy(line => line, StringComparer.Ordinal).ToList();
            // The count of expected lines is fixed, so a change to mailbox.json or to the rule
            // that skips Journal shows up here.
            Assert.Equal(17, expected.Count);
            Assert.Equal(expected, contents(exchange.mailbox("empty@contoso.com"), "", null).OrderBy(line => line, StringComparer.Ordinal));
        }

        [Fact]
        public void Restore_of_the_linc_brings_back_only_what_is_no_longer_there()
        {
            Func<int> latenews = () => exchange.mailbox("user@contoso.com")["Folders"][0]["Items"].Count(item => (string)item["Subject"] == "Late news");
            string[] job = { "client", "secret", "user@contoso.com", Exchange.windows(exchange.folder + "out/mail.linc") };
            // Restoring while Late news is still present must not add a second copy. After the
            // mail is removed, the same restore must bring exactly one back.
            exchange.run("restore", job);
            Assert.Equal(1, latenews());

            JObject user = exchange.mailbox("user@contoso.com");
            user["Folders"][0]["Items"].Single(item => (string)item["Subject"] == "Late news").Remove();
            exchange.save("user@contoso.com", user);
            exchange.run("restore", job);
            Assert.Equal(1, latenews());
            // Restoring from mail.linc leaves no extracted archives or metadata files behind in
            // out.
            Assert.Equal(new[] { "Metadata.dat", "backup.ini", "mail.linc", "mail.ofl" }, Directory.GetFiles(exchange.folder + "out").Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
        }

        [Fact]
        public void Job_files_with_an_empty_backup_path_or_secret_do_nothing()
        {
            exchange.save("guard@contoso.com", new JObject { ["DisplayName"] = "Top of Information Store" });
            string before = File.ReadAllText(exchange.folder + "store/guard@contoso.com.json");
            // An empty backup path makes the program print nothing at all.
            Assert.Equal("", exchange.run("backup", "client", "secret", "", "guard@contoso.com"));
            // An empty secret must leave the mailbox file byte for byte as it was.
            exchange.run("restore", "client", "", "guard@contoso.com", Exchange.windows(exchange.folder + "out/mail.ofl"));
            Assert.Equal(before, File.ReadAllText(exchange.folder + "store/guard@contoso.com.json"));
        }
    }
}
