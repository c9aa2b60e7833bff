/*
 * Runs whole-mailbox jobs against Exchange Web Services. connectservice builds an impersonating,
 * traced ExchangeService from app credentials. DobackupEWS hands that service to backupmailbox,
 * and Dorestore replays a zip archive into a mailbox. The restore takes each entry's folder path
 * from its name, maps its file ending to an item class through restoreformats, skips items that a
 * metadata table says still exist, and saves the rest as MIME. Failures in either job go through
 * CheckForErrors, which raises the shared nErrorcount that the folder export loops compare with
 * nCount.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Ionic.Zip;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Win32 INI writer that settimezone uses to store one value in the file named by inipath.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// Path of the INI file that settimezone writes to; set it before that call.
        /// </summary>
        public static string inipath = "";
        public static string filepath_trace = "";
        public static int errornumber = 0;

        // file name ending of an exported item and the item class it was exported from; a longer ending stands after a shorter one
        private static readonly string[] restoreformats = {
            ".eml", "IPM.Note", ".ics", "IPM.Appointment", ".vcf", "IPM.Contact", ".task", "IPM.Task", ".note", "IPM.StickyNote", ".journal", "IPM.Activity",
            ".request.meeting", "IPM.Schedule.Meeting.Request", ".canceled.meeting", "IPM.Schedule.Meeting.Canceled", ".pos.meeting", "IPM.Schedule.Meeting.Resp.Pos",
            ".neg.meeting", "IPM.Schedule.Meeting.Resp.Neg", ".tent.meeting", "IPM.Schedule.Meeting.Resp.Tent",
            ".taskrequest", "IPM.TaskRequest", ".accept.taskrequest", "IPM.TaskRequest.Accept", ".decline.taskrequest", "IPM.TaskRequest.Decline", ".update.taskrequest", "IPM.TaskRequest.Update",
            ".eml.abchperson", "IPM.AbchPerson", ".eml.distlist", "IPM.DistList", ".eml.file", "IPM.File", ".eml.document", "IPM.Document", ".eml.post", "IPM.Post",
            ".eml.fdocument", "IPM.File.Document", ".eml.report", "IPM.Report", ".eml.rreport", "IPM.Recall.Report", ".eml.remote", "IPM.Remote", ".eml.resend", "IPM.Resend",
            ".eml.sign", "IPM.Note.Secure.Sign" };

        // Metadata.dat holds a Hashtable of strings: no other type is read from it
        private class metadatabinder : SerializationBinder
        {
            /// <summary>
            /// BinaryFormatter calls this for each type named in the stream, and only Hashtable
            /// resolves. Any other name throws SerializationException, which reaches Dorestore's
            /// outer catch, so nothing from that archive is restored.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(Hashtable).FullName)
                {
                    return typeof(Hashtable);
                }
                throw new SerializationException("Type not allowed in metadata: " + typeName);
            }
        }

        /// <summary>
        /// Counts and traces one failure; nErrorcount is the counter the export loops check against
        /// nCount before fetching each page.
        /// </summary>
        public static void CheckForErrors(string error)
        {
            nErrorcount++;
            Write_trace("Error " + nErrorcount.ToString() + " :: " + error);
        }

        public static void writeprogress(long items)
        {
            Console.WriteLine("Items backed up: " + items.ToString());
        }

        /// <summary>
        /// Stores the local time zone's Id under section Backup, key TimeZone; a thrown exception
        /// is traced, not rethrown.
        /// </summary>
        public static void settimezone()
        {
            try
            {
                WritePrivateProfileString("Backup", "TimeZone", TimeZoneInfo.Local.Id, inipath);
            }
            catch (Exception ex)
            {
                Write_trace("Error in settimezone " + ex.ToString());
            }
        }

        private static ExchangeService connectservice(string username, string password, string mailbox)
        {
            SecureString secret = new SecureString();
            foreach (char c in password)
            {
                secret.AppendChar(c);
            }
            MSALAppTokenClass token = new MSALAppTokenClass(username, mailbox.Substring(mailbox.IndexOf('@') + 1), secret);
            ExchangeService service = new ExchangeService();
            // The endpoint URL is the string the token object returns for this mailbox, and the
            // same object serves as the credentials.
            service.Url = new Uri(token.SetAuthenticationScope(mailbox));
            service.Credentials = token;
            // Impersonation makes calls on this service act on the target mailbox, and tracing
            // routes request traces to TraceListener.
            service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, mailbox);
            service.TraceListener = new TraceListener();
            service.TraceEnabled = true;
            return service;
        }

        public void DobackupEWS(string username, string password, string destination, string mailbox)
        {
            try
            {
                // Guid_hash is replaced with an empty table before each backup, so entries from an
                // earlier run are dropped.
                Guid_hash = new Hashtable();
                ExchangeService service = connectservice(username, password, mailbox);
                FolderId rootid = null;
                Mailbox rootmailbox = null;
                backupmailbox(ref service, ref rootid, ref rootmailbox, mailbox, destination);
            }
            catch (Exception ex)
            {
                CheckForErrors(ex.Message);
                Write_trace("Error in DobackupEWS " + ex.ToString());
            }
        }

        public void Dorestore(string username, string password, string mailbox, string restorefile, string metadatafile)
        {
            try
            {
                Write_trace("Started restore of " + restorefile + " to mailbox " + mailbox);
                ExchangeService service = connectservice(username, password, mailbox);
                Hashtable metadata = new Hashtable();
                // Without a metadata file the table stays empty, and every item entry is restored
                // without an existence check.
                if (File.Exists(metadatafile))
                {
                    using (FileStream stream = new FileStream(metadatafile, FileMode.Open, FileAccess.Read))
                    {
                        metadata = (Hashtable)new BinaryFormatter { Binder = new metadatabinder() }.Deserialize(stream);
                    }
                }
                using (ZipFile zip = ZipFile.Read(restorefile))
                {
                    foreach (ZipEntry entry in zip)
                    {
                        try
                        {
                            // Entries need a folder part. With no '/' j is -1, and with a leading
                            // '/' j is 0; both are skipped. "Inbox/Sub/a.eml" gives j 9 and folder
                            // path "Inbox/Sub".
                            int j = entry.FileName.LastIndexOf('/');
                            if (entry.IsDirectory || j <= 0)
                            {
                                continue;
                            }
                            string folderpath = entry.FileName.Substring(0, j);
                            MemoryStream content = new MemoryStream();
                            entry.Extract(content);
                            // A fldcls.txt entry carries its folder's class as text and goes to
                            // createfolder instead of being restored as an item.
                            if (entry.FileName.EndsWith("/fldcls.txt"))
                            {
                                createfolder(folderpath, new StreamReader(new MemoryStream(content.ToArray())).ReadToEnd(), ref service);
                                continue;
                            }
                            string itemclass = null;
                            // Every ending is tested and the last match wins. So
                            // "x.accept.taskrequest", which ends with both ".taskrequest" and
                            // ".accept.taskrequest", gets IPM.TaskRequest.Accept.
                            for (int i = 0; i < restoreformats.Length; i += 2)
                            {
                                if (entry.FileName.EndsWith(restoreformats[i]))
                                {
                                    itemclass = restoreformats[i + 1];
                                }
                            }
                            // Entries with no known ending, and those whose file name starts with
                            // "Cal-", are not restored.
                            if (itemclass == null || entry.FileName.Substring(j + 1).StartsWith("Cal-"))
                            {
                                continue;
                            }
                            // The table maps an entry name to the item id recorded at backup. A
                            // successful bind means the item still exists, so it is skipped.
                            // ErrorItemNotFound lets the restore go on. Any other error falls to
                            // the per-entry catch, which counts it and moves to the next entry.
                            if (metadata.ContainsKey(entry.FileName))
                            {
                                try
                                {
                                    EmailMessage.Bind(service, new ItemId((string)metadata[entry.FileName]), new PropertySet(ItemSchema.Id));
                                    Write_trace("Item still in mailbox, not restored " + entry.FileName);
                                    continue;
                                }
                                catch (ServiceResponseException ex) when (ex.ErrorCode == ServiceError.ErrorItemNotFound)
                                {
                                    Write_trace("Item not in mailbox, restoring " + entry.FileName);
                                }
                            }
                            // Appointment, contact and task classes get their own EWS types. Every
                            // other class, meetings and task requests included, is built as an
                            // EmailMessage with ItemClass taken from the table.
                            Item item = itemclass == "IPM.Appointment" ? new Appointment(service) : itemclass == "IPM.Contact" ? new Contact(service) : itemclass == "IPM.Task" ? new Task(service) : (Item)new EmailMessage(service);
                            item.ItemClass = itemclass;
                            // The stored bytes are uploaded as MIME content marked UTF-8. The item
                            // is then saved into the folder that createfolder returns for the
                            // entry's path, with IPF.Note passed as the class.
                            item.MimeContent = new MimeContent("UTF-8", content.ToArray());
                            item.Save(createfolder(folderpath, "IPF.Note", ref service).Id);
                            Write_trace("Restored " + entry.FileName);
                        }
                        catch (Exception ex)
                        {
                            CheckForErrors(ex.Message);
                            Write_trace("Error in restoring " + entry.FileName + " " + ex.ToString());
                        }
                    }
                }
                Write_trace("Completed restore of " + restorefile);
            }
            catch (Exception ex)
            {
                CheckForErrors(ex.Message);
                Write_trace("Error in Dorestore " + ex.ToString());
            }
        }
    }
}
