using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.IO;
using Microsoft.Exchange.WebServices;
using Microsoft.Exchange.WebServices.Data;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using System.Net.Http;
using System.Text;
using Microsoft.Identity.Client;
using System.Xml;
using System.Runtime.Serialization.Formatters.Binary;
using Ionic.Zip;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Exports one folder's changes and then recurses into its subfolders. The folder's sync
        /// state is loaded from the INI "Sync" section, keyed by the folder's display path, and
        /// written back after the last batch, so a later run receives only the changes made since
        /// then. Changes are fetched in batches of up to 100. If that call throws, one more attempt
        /// asks for a single change. All exceptions are logged and none are rethrown to the caller.
        /// </summary>
        public static void recursiveExportFolders(ref ExchangeService service, Folder folder, string destination_folder, string parentfolderdisplay, ref string error)
        {

            try
            {
                // Reset before the batch loop so the count traced after it starts from zero for
                // this folder.
                itemnumber = 0;
                errornumber = 0;
                Write_trace("Entered recursiveExportMAIL for folder " + parentfolderdisplay);


                string ewsFolderPath = "";
                string folderstate = null;
                bool itemfailed = false;
                string failedstate = null;
                long offset = 0;

                ewsFolderPath = parentfolderdisplay;
                try
                {
                    // Builds the INI key: each '/' in the display path becomes the backspace
                    // control character, so "Inbox/Projects" becomes "Inbox" + '\b' + "Projects".
                    // The same conversion is repeated before the write, so the read and the write
                    // use the same key.
                    ewsFolderPath = ewsFolderPath.Replace('/', '\b');
                }
                catch (Exception webex)
                {

                }
                int j = destination_folder.LastIndexOf('\\');
                Write_trace("INI path in recursive folder" + inipath);

                StringBuilder retVal = new StringBuilder(2550);

                // An empty result means no state is stored. folderstate then stays null, and
                // SyncFolderItems starts a sync of the whole folder from the beginning.
                GetPrivateProfileString("Sync", ewsFolderPath, "", retVal, 2550, inipath);

                string folderstate1 = retVal.ToString();
                if (folderstate1.Length > 0)
                {
                    folderstate = folderstate1;
                }
                else
                {
                    Write_trace("Setting sync state null  because ini returned empty");
                }



                ChangeCollection<ItemChange> iccs = null;
                while (true)
                {

                    // Checked before each batch, so a run that has reached its error limit stops
                    // reading this folder. The state gathered so far is still written to the INI
                    // below.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExportMAIL");
                        break;
                    }

                    iccs = null;
                    // Only id, class and subject are requested by the sync call. Each export
                    // method receives the item and this set by ref to load what it needs. The set
                    // is rebuilt at the top of every batch because the note and contact branches
                    // replace pps with a MIME-content set.
                    PropertySet pps = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.Id, ItemSchema.ItemClass, ItemSchema.Subject });
                    try
                    {
                        // folderstate is either the state returned by the previous batch or the
                        // one read from the INI, so each call continues from where the last one
                        // ended. The fallback keeps the same state and asks for one change, so the
                        // loop can still advance one change per pass.
                        iccs = service.SyncFolderItems(folder.Id, pps, null, 100, SyncFolderItemsScope.NormalItems, folderstate);
                    }
                    catch (Exception iccsex)
                    {
                        Write_trace("Error in SyncFolderItems 100 recursiveExportFolders " + iccsex.ToString());
                        try
                        {
                            iccs = service.SyncFolderItems(folder.Id, pps, null, 1, SyncFolderItemsScope.NormalItems, folderstate);
                        }
                        catch (Exception iccsx)
                        {
                            Write_trace("Error in  SyncFolderItems 1 recursiveExportFolders" + iccsx.ToString());
                        }

                    }

                    // Reached only when both attempts threw. The loop ends, and the state from the
                    // last successful batch is the one saved.
                    if (iccs == null)
                    {
                        Write_trace("Error  in SyncFolderItems icc == null recursiveExportFolders");
                        break;
                    }

                    // An empty batch means no changes are left, which ends the loop normally.
                    if (iccs.Count == 0)
                        break;
                    foreach (ItemChange change in iccs)
                    {
                        // Deletions carry no content to export and are skipped. Read-flag changes
                        // still fall through to the export below.
                        if (change.ChangeType != ChangeType.Delete)
                        {

                            try
                            {
                                if (change.ChangeType == ChangeType.ReadFlagChange)
                                {
                                    Write_trace("Read flag changes " + (change.Item == null ? "" : change.Item.Subject));
                                }
                                // get the item.		
                                Item item = change.Item;


                                // A change that arrives without an item object is skipped.
                                if (item == null) continue;
                                string itemclass = item.ItemClass;
                                // Branch order matters because the tests are substring matches on
                                // the lowercased class. "ipm.taskrequest" also contains
                                // "ipm.task", so the task branch excludes it explicitly, and task
                                // requests reach their own branch further down. Classes that match
                                // no test go to extramail.
                                if (itemclass.ToLower().Contains("ipm.stickynote"))
                                {
                                    try
                                    {
                                        pps = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject, ItemSchema.ItemClass });
                                        Exportindividualnotes(ref service, item, ref pps, destination_folder, parentfolderdisplay, ref error);
                                    }
                                    catch (Exception exnotes)
                                    {
                                        CheckForErrors(exnotes.Message);
                                        error = exnotes.Message;
                                    }


                                }
                                else if (itemclass.ToLower().Contains("ipm.appointment"))
                                {

                                    Exportindividualappointment(ref service, item, ref pps, destination_folder, parentfolderdisplay, ref error);

                                }
                                else if (itemclass.ToLower().Contains("ipm.contact"))
                                {
                                    pps = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent, ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass });
                                    Exportindividualcontact(ref service, item, ref pps, destination_folder, parentfolderdisplay, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.task") && !itemclass.ToLower().Contains("ipm.taskrequest"))
                                {

                                    Exportindividualtask(ref service, item, ref pps, destination_folder, parentfolderdisplay, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.note"))
                                {

                                    ExportindividualMail(ref service, item, ref pps, destination_folder, parentfolderdisplay, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    Write_trace("Entered ipm.schedule.meeting in Appointment");

                                    Exportindividualmeeting(ref service, item, ref pps, destination_folder, parentfolderdisplay, itemclass, ref error);

                                }
                                else if (itemclass.ToLower().Contains("ipm.taskrequest"))
                                {
                                    Write_trace("Entered ipm.taskrequest in Appointment");
                                    Exportindividualtaskrequest(ref service, item, ref pps, destination_folder, parentfolderdisplay, itemclass, ref error);
                                }
                                else
                                {
                                    extramail(ref service, item, ref pps, destination_folder, parentfolderdisplay, ref error);
                                }


                            }
                            catch (Exception ex)
                            {
                                Write_trace("Error in RecursiveExportFolder " + ex.Message);
                                CheckForErrors(ex.Message);
                                // Only the first failure is recorded. failedstate keeps
                                // folderstate as it was when the current batch was requested,
                                // which is the state from before the failing item.
                                if (!itemfailed) { itemfailed = true; failedstate = folderstate; }
                            }
                        }
                    }

                    // The state advances after every batch, even one with failures, so the loop
                    // can move on. The recorded failedstate is restored after the loop.
                    folderstate = iccs.SyncState;
                    try
                    {
                        // offset is only traced and counts the changes received. For example,
                        // batches of 100, 100 and 37 trace 100, 200 and 237.
                        offset = iccs.Count + offset;
                        Write_trace("Folder offset movement " + offset);

                    }
                    catch (Exception offsetex)
                    {

                    }



                }
                Write_trace("items backedup " + itemnumber);
                Write_trace("Completed backup of folder " + parentfolderdisplay);
                // When any item failed, the state saved is the one from before the first failing
                // batch. Example: batches run from state s0 to s1 and then from s1 to s2, and the
                // second batch fails, so s1 is written. The next run then receives that whole
                // batch and every later change again.
                if (itemfailed)
                {
                    folderstate = failedstate;
                }

                ewsFolderPath = parentfolderdisplay;
                try
                {
                    ewsFolderPath = ewsFolderPath.Replace('/', '\b');
                }
                catch (Exception webex)
                {

                }
                j = destination_folder.LastIndexOf('\\');
                // A null state means no sync call succeeded and nothing was stored before. The INI
                // is left untouched in that case.
                if (folderstate != null)
                {
                    string dest1 = destination_folder.Substring(0, j);

                    WritePrivateProfileString("Sync", ewsFolderPath, folderstate, inipath);
                }
                else
                {
                    Write_trace("Sync state null for folder" + parentfolderdisplay);
                }

                // FolderView(Int32.MaxValue) asks for all direct subfolders in one call.
                FindFoldersResults subfolders = folder.FindFolders(new FolderView(Int32.MaxValue));

                foreach (Folder temp in subfolders.Folders)
                {
                    // Counters are reset before each child. The child's own call resets them
                    // again, so the trace after it reports that child's count.
                    itemnumber = 0;
                    errornumber = 0;
                    try
                    {
                        // Child paths are joined with '/'. For example, parent "Inbox" and child
                        // "Projects" give "Inbox/Projects", which after the '\b' conversion also
                        // becomes the child's INI sync key.
                        string childfolderdisplay = parentfolderdisplay;
                        if (!childfolderdisplay.EndsWith("/"))
                            childfolderdisplay += "/";
                        childfolderdisplay += temp.DisplayName;
                        string foldertype = "";
                        try
                        {
                            // A folder with no class makes ToString throw, which is logged and
                            // leaves foldertype empty. An empty or one-character value falls back
                            // to "IPF.Note".
                            foldertype = temp.FolderClass.ToString();
                        }
                        catch (Exception folderex)
                        {
                            Write_trace("error in FolderClass " + folderex.ToString());
                        }

                        if (foldertype.Length <= 1)
                            foldertype = "IPF.Note";
                        try
                        {
                            // A failure to record the folder at the destination is ignored, so the
                            // child's items are still exported.
                            write_todestination(destination_folder, childfolderdisplay, foldertype);

                        }
                        catch (Exception wexx) { }
                        Write_trace("Entered backup mails for folder" + childfolderdisplay);

                        // The child receives the same destination and error reference. An
                        // exception inside one child is logged by the catch below, and the next
                        // child still runs.
                        recursiveExportFolders(ref service, temp, destination_folder, childfolderdisplay, ref error);
                        Write_trace("items backedup " + itemnumber);

                        Write_trace("Completed backup mails for folder" + childfolderdisplay);
                    }
                    catch (Exception xx)
                    {
                        Write_trace("Error in recursive folder Mail" + xx.ToString());
                    }


                }
            }
            catch (Exception ex)
            {

                Write_trace("Error " + ex.ToString());
            }


        }

        /// <summary>
        /// Exports a folder tree by paging FindItems with an offset instead of a sync state, so
        /// every run reads all items in the folder. Each page's ids are loaded in one BindToItems
        /// call with MIME content, class and subject. If that batch call throws, or reports an
        /// overall Error, Exportonbatchfailure is called with the page's offset. Exceptions are
        /// logged and not rethrown.
        /// </summary>
        static void recursiveExportMIMEContact(ref ExchangeService service, Folder Contactfol, string destination, string parentfolder, ref string error)
        {
            try
            {
                ItemView viewX = new ItemView(100);
                FindItemsResults<Item> findResults = null;
                int offset = 0;

                Write_trace("\r\n Entered recursiveExportMIMEContact" + parentfolder);
                do
                {
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExportMIMEContact");
                        break;
                    }

                    // The view's offset is advanced at the end of each pass. For a folder of 250
                    // items, pages start at 0, 100 and 200, and the third page reports
                    // MoreAvailable as false.
                    findResults = Contactfol.FindItems(viewX);

                    // TotalCount is the folder's total item count, not the page size. A count of
                    // zero ends the loop before any binding.
                    if (findResults.TotalCount <= 0)
                        break;
                    PropertySet pps = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject });

                    ServiceResponseCollection<GetItemResponse> items = null;

                    try
                    {
                        // Binds the whole page in one request instead of one request per item.
                        items = service.BindToItems(from item in findResults select item.Id, pps);
                    }
                    catch (Exception batchex11)
                    {
                        Write_trace("failed batch response" + batchex11.ToString());
                    }


                    // A thrown batch call leaves items null, so the page is handed to the
                    // per-offset fallback instead.
                    if (items == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        Exportonbatchfailure(ref service, ref Contactfol, offset, destination, parentfolder, ref error);
                    }
                    else
                    {
                        // A Warning result still processes the page. An item that fails inside the
                        // loop is caught by the per-item handler, and the loop continues with the
                        // next response.
                        if (items.OverallResult == ServiceResult.Success || items.OverallResult == ServiceResult.Warning)
                        {

                            foreach (GetItemResponse getItemResponse in items)
                            {
                                try
                                {
                                    Item item = getItemResponse.Item;
                                    string itemclass = item.ItemClass;

                                    // Unlike recursiveExportFolders, the "ipm.task" test here has
                                    // no exclusion, so task requests go to Exportindividualtask.
                                    // There is also no "ipm.note" branch, so mail reaches the
                                    // unknown-class branch below.
                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        try
                                        {
                                            Exportindividualnotes(ref service, item, ref pps, destination, parentfolder, ref error);
                                        }
                                        catch (Exception ex)
                                        {
                                            error = ex.Message;
                                            CheckForErrors(ex.Message);
                                            Write_trace("error in recursiveExportMIMEcontact" + ex.ToString());
                                        }
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref pps, destination, parentfolder, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref pps, destination, parentfolder, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref pps, destination, parentfolder, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        Write_trace("Entered ipm.schedule.meeting RecursiveContact");
                                        Exportindividualmeeting(ref service, item, ref pps, destination, parentfolder, itemclass, ref error);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Write_trace("unknown item class " + itemclass.ToLower());
                                            // Unknown classes are first treated as an EmailMessage
                                            // and saved as .eml, with "No Subject" used when the
                                            // subject is null. If the cast or the write throws,
                                            // the catch writes the generic item's MIME content
                                            // instead, with the lowercased class appended to the
                                            // name, e.g. subject "Report" and class "IPM.Post"
                                            // give "Reportipm.post".
                                            EmailMessage emailMessage = (EmailMessage)item;
                                            if (emailMessage.Subject == null)
                                            {
                                                writemailbytearray(emailMessage.MimeContent.Content, "No Subject", ".eml", destination, parentfolder, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(emailMessage.MimeContent.Content, emailMessage.Subject, ".eml", destination, parentfolder, "", item.Id.UniqueId);
                                            }
                                        }
                                        catch (Exception unkknownex)
                                        {
                                            if (item.Subject == null)
                                            {

                                                writemailbytearray(item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, parentfolder, "", item.Id.UniqueId);
                                            }
                                            else
                                            {

                                                writemailbytearray(item.MimeContent.Content, item.Subject + itemclass.ToLower(), ".eml", destination, parentfolder, "", item.Id.UniqueId);
                                            }
                                            error = unkknownex.Message;
                                            Write_trace("unknown item in recursiveExportmimecontact" + unkknownex.ToString());
                                        }

                                    }
                                }
                                catch (Exception ex)
                                {
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    error = ex.Message;
                                    CheckForErrors(ex.Message);
                                }
                            }
                        }
                        // With an overall Error the branch above was skipped, so none of the page
                        // was exported here and the whole page goes to Exportonbatchfailure.
                        if (items.OverallResult == ServiceResult.Error)
                        {
                            Write_trace("Enetred batchfailure updateon ServiceResult.Error");
                            Exportonbatchfailure(ref service, ref Contactfol, offset, destination, parentfolder, ref error);
                        }
                    }

                    // The offset grows by the number of items returned rather than by a fixed 100,
                    // so a short page still leaves the offset correct.
                    viewX.Offset = viewX.Offset + findResults.Items.Count;
                    offset = viewX.Offset;
                    Write_trace("offset movement " + offset);
                }
                while (findResults.MoreAvailable);
                FindFoldersResults subfolders = Contactfol.FindFolders(new FolderView(Int32.MaxValue));

                foreach (Folder temp in subfolders.Folders)
                {
                    try
                    {
                        // The '/' is appended to parentfolder itself, once, and then reused for
                        // every child.
                        if (!parentfolder.EndsWith("/"))
                            parentfolder += "/";
                        string foldertype = "";
                        try
                        {
                            foldertype = temp.FolderClass.ToString();
                        }
                        catch (Exception folderex)
                        {
                            Write_trace("error in FolderClass " + folderex.ToString());
                        }

                        if (foldertype.Length <= 1)
                            foldertype = "IPF.Note";
                        // For example, "Contacts/" and a child named "Family" give
                        // "Contacts/Family".
                        string dstname = parentfolder + temp.DisplayName;
                        write_todestination(destination, dstname, foldertype);
                        Write_trace("Entered backup mails for folder" + dstname);
                        recursiveExportMIMEContact(ref service, temp, destination, dstname, ref error);

                    }
                    catch (Exception xx)
                    {
                        Write_trace("error in recursive folder Contact" + xx.ToString());
                    }

                }
            }
            catch (Exception ex)
            {

                Write_trace("Error " + ex.ToString());
            }


        }

        /// <summary>
        /// Records the top-level folder at the destination with its display name and class, then
        /// hands it to ExportMAILFolders. The local error text is dropped after the call, and
        /// exceptions are only logged.
        /// </summary>
        public static void backupEWSmails(ref ExchangeService objservice, ref Folder folder, string destination_folder)
        {
            try
            {

                string error = "";
                write_todestination(destination_folder, folder.DisplayName, folder.FolderClass);
                ExportMAILFolders(ref objservice, ref folder, destination_folder, ref error);

            }
            catch (Exception ex)
            {

                Write_trace("Error " + ex.ToString());
            }
        }
        /// <summary>
        /// Chooses between a full and an incremental backup, and the archive path to use, from the
        /// Backup/Count value in backup.ini. The result is a full backup when the INI is missing,
        /// when dstzip does not exist, when Count is empty or 15, or when anything throws.
        /// Otherwise it is an incremental backup with a numbered archive name. dstzip is only read.
        /// </summary>
        public static void checkforstatus(string inipath, ref string dstzip, ref string zipfile, ref string status)
        {

            try
            {
                string str1 = "";
                if (File.Exists(inipath))
                {
                    StringBuilder retVal = new StringBuilder(2550);

                    // Count is read only when the INI exists. Otherwise str1 stays empty, which
                    // leads to a full backup below.
                    GetPrivateProfileString("Backup", "Count", "", retVal, 2550, inipath);
                    str1 = retVal.ToString();

                }
                Write_trace("inipath in checkforstatus" + inipath);
                Write_trace("inipath in checkforstatus dstzip" + dstzip);
                if (!File.Exists(inipath))
                {
                    zipfile = dstzip;
                    Write_trace("Setting for zipfile1" + zipfile);
                    status = "FULL_BACKUP";

                }
                else
                {
                    Write_trace("inipath Exists" + inipath);
                    if (!File.Exists(dstzip))
                    {
                        zipfile = dstzip;
                        Write_trace("Setting for zipfile1" + zipfile);
                        status = "FULL_BACKUP";
                    }
                    else
                    {
                        Write_trace("dstzip Exists -1" + zipfile);
                        Write_trace("dstzip Exists -2" + dstzip);
                        if (str1.Length > 0)
                        {
                            // A Count of 15 forces a new full backup. Convert.ToInt32 throws on
                            // non-numeric text, and the catch then also chooses a full backup.
                            if (Convert.ToInt32(str1) == 15)
                            {
                                zipfile = dstzip;
                                status = "FULL_BACKUP";
                            }
                            else
                            {
                                // Builds the incremental name by dropping the last four characters
                                // and appending "_inc_", the count and ".ofl". For example,
                                // "C:\backup\box.ofl" with Count 3 becomes
                                // "C:\backup\box_inc_3.ofl".
                                string file = dstzip.Substring(0, dstzip.Length - 4);
                                file = file + "_inc_" + str1;
                                file += ".ofl";
                                zipfile = file;
                                status = "INC_BACKUP";
                            }
                        }
                        else
                        {

                            zipfile = dstzip;
                            status = "FULL_BACKUP";

                        }
                    }
                }


            }
            catch (Exception xx)
            {
                zipfile = dstzip;
                status = "FULL_BACKUP";

                Write_trace("Error in checkforstatus " + xx.ToString());
            }
        }


        /// <summary>
        /// Deletes a directory tree recursively. Any failure, including a directory that does not
        /// exist, is ignored.
        /// </summary>
        public static void DeleteDirectory(string destination)
        {

            try
            {
                Directory.Delete(destination, true);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// Appends one entry for an incremental archive and its metadata file to Backup/Linc in
        /// destination's backup.ini. Substring(j) keeps the leading backslash, so
        /// "C:\backup\box_inc_3.ofl" is stored as "\box_inc_3.ofl". All errors are ignored.
        /// </summary>
        public static void write_inilinc(string destination, string linczip, string lincmeta)
        {

            try
            {
                int j = linczip.LastIndexOf('\\');
                if (j > 0)
                {
                    linczip = linczip.Substring(j);

                }
                j = lincmeta.LastIndexOf('\\');
                if (j > 0)
                {
                    lincmeta = lincmeta.Substring(j);

                }
                // '\b' separates the two names within one entry, and '#' separates entries. After
                // two runs the value looks like "A" + '\b' + "B" + "#" + "C" + '\b' + "D".
                string retValues = linczip + '\b' + lincmeta;

                StringBuilder retVal = new StringBuilder(2550);

                GetPrivateProfileString("Backup", "Linc", "", retVal, 2550, destination + "\\backup.ini");
                string value = retVal.ToString();


                if (value.Length > 0)
                {
                    value = value + "#" + retValues;
                }
                else
                {
                    value = retValues;
                }

                WritePrivateProfileString("Backup", "Linc", value, destination + "\\backup.ini");


            }

            catch (Exception ex)
            {
            }




        }

        /// <summary>
        /// Deletes each listed file that exists. A file whose delete fails is skipped, and the rest
        /// are still processed.
        /// </summary>
        public static void Delete_file(List<string> filelist)
        {

            try
            {

                foreach (string file in filelist)
                {
                    if (File.Exists(file))
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception dexx)
                        {

                        }
                    }

                }
            }
            catch (Exception ex)
            {

            }
        }


        /// <summary>
        /// Packs Metadata.dat from the archive's directory into a .linc archive saved beside it.
        /// For example, "C:\backup\box.ofl" gives the directory "C:\backup" and the archive
        /// "C:\backup\box.linc". If the path has no backslash after index 0, destination1 stays
        /// empty and the metadata is looked up as "\Metadata.dat". Errors are logged and passed to
        /// CheckForErrors.
        /// </summary>
        public static void full_linc(string destination)
        {
            try
            {

                string destination1 = "";
                int j = destination.LastIndexOf('\\');
                if (j > 0)
                {
                    destination1 = destination.Substring(0, j);
                }
                // Replace changes every ".ofl" in the path, not only the extension.
                destination = destination.Replace(".ofl", ".linc");

                using (Ionic.Zip.ZipFile zipped_file = new Ionic.Zip.ZipFile(destination))
                {
                    // -1 turns off DotNetZip's parallel deflate. Zip64 is used only when the sizes
                    // need it.
                    zipped_file.ParallelDeflateThreshold = -1;
                    zipped_file.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;
                    if (File.Exists(destination1 + "\\Metadata.dat"))
                    {
                        // An empty directory name puts the file at the root of the archive.
                        zipped_file.AddItem(destination1 + "\\Metadata.dat", "");

                    }
                    zipped_file.Save();
                }





            }
            catch (Exception ex)
            {
                Write_trace("Error in full_linc " + ex.ToString());
                CheckForErrors(ex.Message);
            }





        }



        /// <summary>
        /// Moves the incremental archive and its metadata into the same .linc archive that
        /// full_linc created. Guid_hash is serialized to Metadata_inc_&lt;Count&gt;.dat, where
        /// Count is still the value from before backupmailbox increments it. The archive path comes
        /// from zipuser: the text before the last "_inc_" plus ".linc", so
        /// "C:\backup\box_inc_3.ofl" gives "C:\backup\box.linc". All exceptions are swallowed.
        /// </summary>
        public static void inc_linc(string destination, string zipuser)
        {

            try
            {
                string destination1 = "";
                BinaryFormatter bf = new BinaryFormatter();


                StringBuilder retVal = new StringBuilder(2550);

                GetPrivateProfileString("Backup", "Count", "", retVal, 2550, destination + "\\backup.ini");
                string value = retVal.ToString();



                // FileMode.CreateNew throws if the file already exists. The outer catch then ends
                // the method silently, so nothing is archived and write_inilinc is not called.
                using (System.IO.FileStream serializationFile1 = new System.IO.FileStream(destination + "\\Metadata_inc_" + value + ".dat", System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite))
                {
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(serializationFile1))
                    {
                        bf.Serialize(writer.BaseStream, Guid_hash);
                        writer.Close();
                        serializationFile1.Close();
                    }
                }
                List<string> filelist = new List<string>();

                int j = zipuser.LastIndexOf("_inc_");
                if (j > 0)
                {
                    destination1 = zipuser.Substring(0, j);
                    if (destination1.Length > 0)
                    {
                        destination1 = destination1 + ".linc";
                    }
                    // If zipuser has no "_inc_" after index 0, this archive step is skipped, but
                    // write_inilinc below still runs.
                    using (Ionic.Zip.ZipFile zipped_file = new Ionic.Zip.ZipFile(destination1))
                    {
                        zipped_file.ParallelDeflateThreshold = -1;
                        zipped_file.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;


                        try
                        {
                            Write_trace("Adding zipfile to linc" + destination_temp);
                            // AddItem throws when an entry of the same name already exists. The
                            // catch replaces that entry with UpdateItem instead.
                            zipped_file.AddItem(destination_temp, "");
                            filelist.Add(destination_temp);
                        }
                        catch (Exception ezip)
                        {
                            zipped_file.UpdateItem(destination_temp, "");
                            filelist.Add(destination_temp);
                        }
                        try
                        {
                            Write_trace("Adding zipfile to linc " + destination + "\\Metadata_inc_" + value + ".dat");
                            zipped_file.AddItem(destination + "\\Metadata_inc_" + value + ".dat", "");
                            filelist.Add(destination + "\\Metadata_inc_" + value + ".dat");
                        }
                        catch (Exception ezip)
                        {
                            // In this catch the metadata file is not added to filelist, so it
                            // stays on disk after the save.
                            zipped_file.UpdateItem(destination + "\\Metadata_inc_" + value + ".dat", "");
                        }
                        try
                        {
                            zipped_file.Save();
                        }
                        catch (Exception save)
                        {
                            Write_trace("error in linc zip " + save.ToString());
                            // If the save fails, the list is cleared so no source file is deleted.
                            // After a successful save, the added files are removed because their
                            // copies now live in the archive.
                            filelist.Clear();
                        }
                        Delete_file(filelist);
                        try
                        {
                            filelist.Clear();
                        }
                        catch (Exception lstex)
                        {

                        }
                    }
                }





                // Records the file names, not the full paths, of the incremental archive and its
                // metadata. This runs even when the archive step was skipped.
                write_inilinc(destination, destination_temp, destination + "\\Metadata_inc_" + value + ".dat");

            }
            catch (Exception ex)
            {

            }





        }

        /// <summary>
        /// Backs up one mailbox. destination is the path of the full-backup archive, and its
        /// directory holds backup.ini, whose path is kept in the shared inipath. If destination has
        /// no backslash after index 0, inipath keeps whatever value it had before. Exceptions are
        /// logged only.
        /// </summary>
        public static void backupmailbox(ref ExchangeService service, ref FolderId rootid, ref Mailbox mailbox, string smtpaddress, string destination)
        {
            try
            {

                string finalpath = "";
                string destination_orig = destination;
                int j = destination.LastIndexOf('\\');
                if (j > 0)
                {
                    inipath = finalpath = destination.Substring(0, j);
                    inipath = inipath + "\\backup.ini";
                }

                string zipfile = "";
                string status = "";
                // checkforstatus never assigns its dstzip parameter, so destination is unchanged
                // here. zipfile and status carry the result.
                checkforstatus(inipath, ref destination, ref zipfile, ref status);
                Write_trace("Status for backup " + status);
                if (status == "FULL_BACKUP")
                {
                    destination_temp = zipfile;
                    inc_status = "FULL_BACKUP";
                    Write_trace("Deleting Direcory for backup " + finalpath);
                    // A full backup empties and recreates the backup directory. If the directory
                    // still does not exist, the method returns before touching the mailbox.
                    DeleteBackupsetfolder(finalpath + "\\");

                    System.IO.Directory.CreateDirectory(finalpath + "\\");
                    if (!System.IO.Directory.Exists(finalpath))
                    {
                        Write_trace("Direcory doestnot exists " + finalpath);
                        return;
                    }
                    

                    settimezone();

                }
                else
                {
                    destination_temp = zipfile;
                    inc_status = "INC_BACKUP";
                }
                Write_trace("destination_temp after checkforstatus" + destination_temp);
                // mailbox and rootid are ref parameters, so the caller gets the values built for
                // this address.
                mailbox = new Mailbox(smtpaddress);
                rootid = new FolderId(WellKnownFolderName.MsgFolderRoot, mailbox);
                Folder root = Folder.Bind(service, rootid);
                Console.WriteLine("The " + root.DisplayName + " has " + root.ChildFolderCount + " child folders.");

                root.Load();
                Write_trace("started Backup of Mails for Mailbox" + smtpaddress);

                


                // Every child of the root except one named "Journal" is exported into
                // destination_temp. The loop stops early once nErrorcount reaches nCount.
                foreach (Folder temp in root.FindFolders(new FolderView(Int32.MaxValue)))
                {
                    Folder fld = temp;
                    if (nErrorcount >= nCount)
                    {
                        break;
                    }
                    if (temp.DisplayName != "Journal")
                    {
                        if (destination_temp.Length > 0)
                        {
                            destination = destination_temp;
                        }
                        Write_trace("Entered backup mails for folder" + temp.DisplayName);
                        backupEWSmails(ref service, ref fld, destination);
                    }
                }
                // Metadata is written only when the exports added entries to Guid_hash.
                // destination now holds destination_temp, so its directory is the backup
                // directory.
                if (Guid_hash.Count > 0)
                {
                    BinaryFormatter bf = new BinaryFormatter();
                    int i = destination.LastIndexOf("\\");
                    if (i > 0)
                    {
                        try
                        {
                            string destination1 = destination.Substring(0, i);
                            StringBuilder retVal = new StringBuilder(2550);

                            GetPrivateProfileString("Backup", "Count", "", retVal, 2550, destination1 + "\\backup.ini");
                            string value = retVal.ToString();
                            // On the first run Count is missing, so it is set to 1 without calling
                            // inc_linc. Otherwise inc_linc packs the current incremental archive,
                            // and then Count is incremented. For example, Count 3 produces
                            // Metadata_inc_3.dat and Count becomes 4. When Count reaches 15,
                            // checkforstatus forces a full backup.
                            if (value.Length <= 0)
                            {
                                WritePrivateProfileString("Backup", "Count", "1", destination1 + "\\backup.ini");

                            }
                            else
                            {
                                int count = Convert.ToInt32(value);
                                inc_linc(destination1, destination);
                                count = count + 1;
                                WritePrivateProfileString("Backup", "Count", count.ToString(), destination1 + "\\backup.ini");
                            }
                          
                            // For a full backup, Metadata.dat is created. CreateNew throws if it
                            // already exists, which the catch below logs, and full_linc is then
                            // skipped. full_linc receives the original destination, so the .linc
                            // archive is named after the full archive.
                            if (inc_status != "INC_BACKUP")
                            {
                                using (System.IO.FileStream serializationFile1 = new System.IO.FileStream(destination1 + "\\Metadata.dat", System.IO.FileMode.CreateNew, System.IO.FileAccess.ReadWrite))
                                {
                                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(serializationFile1))
                                    {
                                        bf.Serialize(writer.BaseStream, Guid_hash);
                                        writer.Close();
                                        serializationFile1.Close();
                                    }
                                   full_linc(destination_orig);
                                }


                            }
                        }
                        catch (Exception hashex)
                        {
                            Write_trace("error in hash Metadata" + hashex.ToString());
                        }
                    }
                }
            
                Write_trace("Completed Backup of Mails for Mailbox" + smtpaddress);
            }
            catch (Exception ex)
            {

                Write_trace("Error " + ex.ToString());
            }
        }

        /// <summary>
        /// Returns the first child of parentFolderId whose display name equals folderName, ignoring
        /// case. If none matches, a new folder with that name and class is saved under the parent.
        /// Returns null when the search or the save throws.
        /// </summary>
        private static Folder GetFolder(FolderId parentFolderId, string folderName,string foldertype, ref ExchangeService m_exchangeService)
        {
            try
            {
                Folder folder;
                foreach (var temp in m_exchangeService.FindFolders(parentFolderId, new FolderView(Int32.MaxValue)).Where(fld => folderName.Equals(fld.DisplayName, StringComparison.InvariantCultureIgnoreCase)))
                {
                    return temp;

                }

                folder = new Folder(m_exchangeService);
                folder.DisplayName = folderName;
                folder.FolderClass = foldertype;
                try
                {
                    folder.Save(parentFolderId);
                    return folder;
                }
                catch (Exception fldex)
                {
                    Write_trace("Error " + fldex.ToString());
                }
            }
            catch (Exception rarr)
            {
                Write_trace("Error " + rarr.ToString());
            }
            return null;
        }

        /// <summary>
        /// Works like GetFolder under the mailbox's MsgFolderRoot. An exception from the search is
        /// not caught here and reaches the caller. Only a failed save is logged and returns null.
        /// </summary>
        private static Folder GetTopLevelFolder(string folderName,string foldertype, ref ExchangeService m_exchangeService)
        {
            Folder folder;
            foreach (var temp in m_exchangeService.FindFolders(WellKnownFolderName.MsgFolderRoot, new FolderView(Int32.MaxValue)).Where(fld => folderName.Equals(fld.DisplayName, StringComparison.InvariantCultureIgnoreCase)))
            {
                return temp;

            }
            folder = new Folder(m_exchangeService);
            folder.DisplayName = folderName;
            folder.FolderClass = foldertype;
            try
            {
                folder.Save(WellKnownFolderName.MsgFolderRoot);
                return folder;
            }
            catch (Exception fldex)
            {
                Write_trace("Error " + fldex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Walks a '/'-separated path, finding or creating each level in turn, and skips empty
        /// segments such as those from a leading slash. "/Inbox/Projects" resolves "Inbox" under
        /// the root, then "Projects" under it. Every level that gets created receives the same
        /// folderType. Returns null when any level fails, or when the path has no non-empty
        /// segment.
        /// </summary>
        public static Folder createfolder(string ewsFolderPath,string folderType, ref ExchangeService m_service)
        {
            string[] allparts = ewsFolderPath.Split('/');
            Folder parentFolder = null, m_currentFolder = null;


            for (int i = 0; i < allparts.Length; i++)
            {
                if (allparts[i] != "")
                {
                    if (parentFolder == null)
                    {
                        parentFolder = GetTopLevelFolder(allparts[i],folderType, ref m_service);
                        m_currentFolder = parentFolder;
                    }
                    else
                    {
                        m_currentFolder = GetFolder(parentFolder.Id, allparts[i],folderType, ref m_service);
                        parentFolder = m_currentFolder;
                    }
                    if (m_currentFolder == null)
                    {
                        return null;
                    }
                }

            }
            return m_currentFolder;
        }

    }
}
