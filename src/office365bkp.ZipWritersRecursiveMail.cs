/*
 * Writes Exchange folder trees into zip archives with DotNetZip. recursiveExportMAIL and
 * RecursiveMIMEAppointment walk a folder and then its subfolders depth first. They page through
 * items 100 at a time, load each page's MIME content in one batch, and pass each item to a
 * per-class exporter or to writemailbytearray, which adds the item as an entry under its folder's
 * path. Before descending into a subfolder, write_todestination adds that folder's directory and a
 * fldcls.txt entry holding its class, and records the class in Guid_hash, splitfolderpath and
 * splitfoldercontent. During a full backup, writemailbytearray switches to a new numbered .ofl
 * archive once the current one reaches 1048576000 bytes, and Write_splitfld rebuilds the current
 * folder and its class file there.
 */
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ionic.Zip;
using System.IO;
using System.Dynamic;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
namespace office365lib
{
    public partial class office365bkp
    {
        

        /// <summary>
        /// Adds the directory for mailpath and its fldcls.txt class entry to the archive at
        /// zipfilepath. writemailbytearray calls it right after a rollover, so the folder an item
        /// goes into also exists, with its class, in the new archive.
        /// </summary>
        public static void Write_splitfld(string zipfilepath, string mailpath)
        {
            try
            {
                Write_trace("Writing the split folder path");

                string foldercls = "";
                string trimmedFilePath = "";

                // An empty mailpath skips the lookup and leaves both strings empty. The directory
                // name is then empty and the class entry becomes "/fldcls.txt" holding
                // splitfoldercontent.
                if (mailpath.Length >= 1)
                {
                    Write_trace("checking mailpath  " + mailpath);
                    // Guid_hash holds folder path to class pairs written by write_todestination.
                    // The lookup only hits when mailpath matches that key exactly, e.g.
                    // "Inbox/Sub" with no trailing slash.
                    string folder_class = (string)Guid_hash[mailpath];
                    // No class is recorded for this path, so the class of whichever folder
                    // write_todestination wrote last is used instead.
                    if (folder_class == null)
                    {
                        Write_trace("Writing the split folder path null");
                        foldercls = splitfoldercontent;
                        trimmedFilePath = mailpath;
                        Write_trace("Writing the split folder path null folderclass::" + foldercls);
                        Write_trace("Writing the split folder path null folderpath::" + trimmedFilePath);
                    }
                    else
                    {
                        foldercls = folder_class;
                        trimmedFilePath = mailpath;
                        Write_trace("Writing the split folder path not null folderclass::" + foldercls);
                        Write_trace("Writing the split folder path not null folderpath::" + trimmedFilePath);
                    }
                }
               
                // Opening an existing path loads its entries, so Save rewrites the archive with
                // the new entries added. A path that does not exist yet produces a new archive on
                // Save.
                using (ZipFile zip = new ZipFile(zipfilepath))
                {
                    // A threshold of -1 turns off parallel deflate. Zip64 is switched on only when
                    // entry counts or sizes exceed plain zip limits.
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    
                    zip.AddDirectoryByName(trimmedFilePath);
                    // Whenever foldercls is empty, both branches end up writing
                    // splitfoldercontent.
                    if (foldercls.Length > 0)
                    {
                        zip.AddEntry(trimmedFilePath + "/" + "fldcls.txt", foldercls);
                    }
                    else
                    {
                        zip.AddEntry(trimmedFilePath + "/" + "fldcls.txt", splitfoldercontent);
                    }
                    zip.Save();
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a failed Save, is only traced. The caller then goes on
                // adding the item to the new archive even if the folder entry is missing there.
                Write_trace("Error in Write_splitfld " + ex.ToString());
            }
        }
        /// <summary>
        /// Adds one item's bytes to the archive at destination_temp under the name
        /// folderpath/subject-counter plus mailformat. It can also add a side entry holding
        /// AttendeeeString, and it records the entry name with its item id in Guid_hash. In a full
        /// backup it first rolls over to a new archive if the file has grown too large. After each
        /// successful save it advances the item counters and reports progress.
        /// </summary>
        public static void writemailbytearray(byte[] content, string subjectname, string mailformat, string destination, string folderpath, string AttendeeeString = "", string itemid = "")
        {
            string counter = "";
            try
            {
                // The counter is the milliseconds elapsed since DateTime.MinValue, as text,
                // followed by zipcount, so items with the same subject get different names.
                // zipcount is reset to 0 after every successful save, so the appended digit grows
                // only after calls that failed before the reset.
                counter = ((DateTime.Now - DateTime.MinValue).TotalMilliseconds).ToString() + zipcount.ToString();
            }
            catch (Exception ex)
            { }
            #region "Remove Spcial Character"
            // The subject becomes part of the entry name, so characters Windows forbids in file
            // names are replaced by spaces. This includes the slash, which would otherwise open a
            // nested zip directory. For example, "Re: a/b?" becomes "Re  a b ".
            if (subjectname.Length > 0)
            {
                try
                {
                    subjectname = subjectname.Replace("|", " ");
                    subjectname = subjectname.Replace("/", " ");
                    subjectname = subjectname.Replace("\\", " ");
                    subjectname = subjectname.Replace(":", " ");
                    subjectname = subjectname.Replace("<", " ");
                    subjectname = subjectname.Replace(">", " ");
                    subjectname = subjectname.Replace("?", " ");
                    subjectname = subjectname.Replace("*", " ");
                }
                catch (Exception e)
                { }
            }
            #endregion
            try
            {
                zipcount++;
                // Backslashes become slashes, and then each "//" pair collapses once. A path with
                // two backslashes between Inbox and Sub becomes "Inbox//Sub" and then "Inbox/Sub",
                // but three slashes in a row would still leave two.
                folderpath = folderpath.Replace('\\', '/');
                folderpath = folderpath.Replace("//", "/");
                // Rollover is checked only in full backups and only before writing. The item that
                // pushes the file past 1048576000 bytes (1000 MiB) therefore still goes into the
                // current archive, and the next call starts the new one.
                if (inc_status == "FULL_BACKUP")
                {
                    if ((System.IO.File.Exists(destination_temp)) && (new FileInfo(destination_temp).Length >= 1048576000))
                    {
                        bzipdivide = true;
                        // The part from the last backslash on, e.g. "\mail.ofl", is appended to
                        // sTotalfilepath after a "#", so sTotalfilepath collects the names of the
                        // archives that filled up.
                        int index = destination_temp.LastIndexOf(@"\");


                        if (index > 0)
                        {
                            try
                            {
                                string SecondPart = destination_temp.Substring(index);
                                sTotalfilepath = sTotalfilepath + "#" + SecondPart;
                            }
                            catch (Exception ex)
                            { }

                        }
                        // While countzip is 1, the extension is replaced by "_1.ofl", so
                        // C:\bk\mail.ofl becomes C:\bk\mail_1.ofl and countzip goes to 2. Later
                        // rollovers cut at the last underscore, so mail_1.ofl becomes mail_2.ofl.
                        int indexext = destination_temp.LastIndexOf('.');
                        if (indexext > 0)
                        {
                            if (countzip == 1)
                            {
                                destination_temp = destination_temp.Substring(0, indexext) + "_" + countzip.ToString() + ".ofl";
                                countzip++;
                            }
                            else
                            {
                                indexext = destination_temp.LastIndexOf("_");
                                if (indexext > 0)
                                {
                                    destination_temp = destination_temp.Substring(0, indexext) + "_" + countzip.ToString() + ".ofl";
                                    countzip++;
                                }
                                else
                                {
                                    // Reached only when countzip is above 1 and the name has no
                                    // underscore. The extension is then replaced as in the first
                                    // case.
                                    indexext = destination_temp.LastIndexOf(".");
                                    if (indexext > 0)
                                    {
                                        destination_temp = destination_temp.Substring(0, indexext) + "_" + countzip.ToString() + ".ofl";
                                        countzip++;
                                    }
                                }
                            }
                        }
                       
                        // Starts the new archive with the current folder's directory and class
                        // file before the item is added below.
                        Write_splitfld(destination_temp, folderpath);
                    }
                }
                // Without a rollover this reopens the same archive as the previous call; after
                // one, it opens the archive Write_splitfld just saved.
                using (ZipFile zip = new ZipFile(destination_temp))
                {
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    // A side string longer than three characters gets its own entry with the
                    // item's base name. Its extension follows mailformat: .task gives .taskprop,
                    // .vcf gives .vcfprop, .note gives .noteprop, and any other format gives
                    // .attendee.
                    if (AttendeeeString.Length > 3)
                    {
                        try
                        {
                            if (mailformat == ".task")
                            {
                                // AddEntry throws when the name is already in the archive, so the
                                // retry inserts "-Extra Item" before the extension. If that also
                                // fails, the empty catch below drops only the side entry.
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + ".taskprop", AttendeeeString);
                                }
                                catch (Exception ex1)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + ".taskprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + ex1.ToString() + " Path" + folderpath + "/" + subjectname + "-" + counter + "-taskprop");
                                }
                            }
                            else if (mailformat == ".vcf")
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + ".vcfprop", AttendeeeString);
                                }
                                catch (Exception ex1)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + ".vcfprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + ex1.ToString() + " Path" + folderpath + "/" + subjectname + "-" + counter + "-vcfprop");

                                }
                            }
                            else if (mailformat == ".note")
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + ".noteprop", AttendeeeString);
                                }
                                catch (Exception ex1)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + ".noteprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + ex1.ToString() + " Path" + folderpath + "/" + subjectname + "-" + counter + "-noteprop");

                                }
                            }

                            else
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + ".attendee", AttendeeeString);
                                }
                                catch (Exception ex1)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + ".attendee", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + ex1.ToString() + " Path" + folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + ".attendee");
                                }
                            }
                        }
                        catch (Exception ex23)
                        { }
                    }
                    try
                    {
                        // The main entry, e.g. "Inbox/Hello-<counter>.eml". The same full name is
                        // the key later added to Guid_hash.
                        zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + mailformat, content);
                        // Ids of ten or fewer characters are not recorded. A failing Add, such as
                        // for a name already present in Guid_hash, is ignored and the item stays
                        // in the archive.
                        if (itemid.Length > 10)
                        {
                            try
                            {
                                Guid_hash.Add(folderpath + "/" + subjectname + "-" + counter + mailformat, itemid);
                            }
                            catch (Exception ex23)
                            { }
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Uses the same "-Extra Item" retry as the side entry. If this retry fails
                        // too, the exception goes to the outer catch and Save is skipped, so no
                        // entry from this call reaches the file.
                        try
                        {
                            zip.AddEntry(folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + mailformat, content);
                            Write_trace("Error in updating Zip with extra item" + ex1.ToString() + " Path" + folderpath + "/" + subjectname + "-" + counter + "-Extra Item" + mailformat);
                        }
                        catch (Exception xx)
                        { throw; }
                    }
                    // Save rewrites the whole archive on every call. The counters below advance
                    // only after it succeeds.
                    zip.Save();
                    zipcount = 0;
                    itemnumber++;
                    Totalitems++;
                    writeprogress(Totalitems);
                }
            }
            catch (Exception ex)
            {
                // A disk-full error is recognised by its message text. nErrorcount is then forced
                // to 5001, and the process exits with code 1 if that reaches nCount, the same
                // limit at which the folder loops stop paging.
                if (ex.ToString().Contains("There is not enough space on the disk"))
                {
                    nErrorcount = 5001;
                    if (nErrorcount >= nCount)
                    {
                        Environment.Exit(1);
                    }
                }
                Write_trace("Error in updating Zip" + ex.ToString() + " Path" + folderpath + "/" + subjectname + "-" + counter + mailformat);
            }
        }
        /// <summary>
        /// Adds a folder's directory and its fldcls.txt class entry to the archive at
        /// destination_temp. It also marks the folder as current for rollovers: Guid_hash gets the
        /// path to class pair, and splitfolderpath and splitfoldercontent keep the latest path and
        /// class.
        /// </summary>
        public static void write_todestination(string destination, string filepath, string content)
        {
            try
            {
                // Slashes are normalised as in writemailbytearray and every trailing slash is
                // trimmed, e.g. "Inbox/Sub/" becomes "Inbox/Sub". The Guid_hash key then has the
                // same form as item folder paths.
                filepath = filepath.Replace("//", "/");
                if (filepath.EndsWith("/"))
                {
                    filepath = filepath.TrimEnd('/');
                }
                Write_trace("destination_temp in write_todestination" + destination_temp);
                Write_trace("destination_temp in write_todestination" + filepath);
                using (ZipFile zip = new ZipFile(destination_temp))
                {
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    zip.AddDirectoryByName(filepath);
                    zip.AddEntry(filepath + "/" + "fldcls.txt", content);
                    // These are set before Save, so they already hold this folder even if Save
                    // fails.
                    splitfolderpath = filepath;
                    splitfoldercontent = content;
                    try
                    {
                        // Add fails when the path is already a key, for example when the same
                        // folder path is written twice. In that case the class recorded first is
                        // kept.
                        Guid_hash.Add(filepath, content);
                    }
                    catch (Exception ex)
                    { Write_trace("Error in adding Directory name to Guid_hash" + ex.Message); }

                    try
                    {
                        zip.Save();
                    }
                    catch (Exception ex)
                    {
                        // Handles disk-full errors as writemailbytearray does. Any other Save
                        // error leaves this folder's entries out of the file, while Guid_hash and
                        // the split fields still record the folder.
                        if (ex.ToString().Contains("There is not enough space on the disk"))
                        {
                            nErrorcount = 5001;
                            if (nErrorcount >= nCount)
                            {
                                Environment.Exit(1);
                            }
                        }
                        Write_trace("Error in write_todestination inside" + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                Write_trace("Error in write_todestination1" + ex.ToString());
            }
        }
        /// <summary>
        /// Exports every item of Appointmentfol page by page, dispatching on item class, then
        /// writes and recurses into each subfolder depth first. The batch also requests attendee
        /// lists. There is no outer catch, so a failing FindItems or FindFolders propagates to the
        /// caller.
        /// </summary>
        private static void RecursiveMIMEAppointment(ref ExchangeService service, Folder Appointmentfol, string destination, string parentfolderdisplay, ref string error)
        {
            Write_trace("Entered RecursiveMIMEAppointment for folder " + parentfolderdisplay);
            // Pages hold 100 items, and view.Offset advances after each page. i holds the offset
            // of the current page's first item, which the batch fallback receives.
            ItemView view = new ItemView(100);
            FindItemsResults<Item> itemResults = null;
            int i = 0;
            do
            {
                // Checked before each page, so once the error limit is reached the rest of this
                // folder is skipped. Subfolders are still written and visited, but each one stops
                // at its own first check.
                if (nErrorcount >= nCount)
                {
                    Write_trace("nErrorcount reached breaking RecursiveMIMEAppointment");
                    break;
                }
                itemResults = Appointmentfol.FindItems(view);
                // MimeContent is what the writers store. The attendee properties are loaded in the
                // same batch as the item class and subject.
                PropertySet batchPropertySet = new PropertySet(
                        ItemSchema.MimeContent,
                        ItemSchema.ItemClass,
                        ItemSchema.Subject,
                    AppointmentSchema.RequiredAttendees,

            AppointmentSchema.OptionalAttendees);
                ServiceResponseCollection<GetItemResponse> bctResponse = null;
                try
                {
                    // One BindToItems call loads every item of the page. An exception leaves
                    // bctResponse null, which takes the fallback path below.
                    bctResponse = service.BindToItems(
                    itemResults.Select(item => item.Id), batchPropertySet);
                }
                catch (Exception e)
                {
                    Write_trace("failed batch response" + e.ToString());
                }
                if (bctResponse == null)
                {
                    Write_trace("Enetred batchfailure update");
                    Write_trace("Enetred batchfailure update parentfolderdisplay" + parentfolderdisplay);
                    // Exportonbatchfailure receives the folder and the page offset i in place of a
                    // batch response.
                    Exportonbatchfailure(ref service, ref Appointmentfol, i, destination, parentfolderdisplay, ref error);
                }
                else if (bctResponse.OverallResult == ServiceResult.Success ||
                                bctResponse.OverallResult == ServiceResult.Warning)
                {
                    foreach (GetItemResponse response in bctResponse)
                    {
                        try
                        {
                            Item item = response.Item;
                            string strItemClass = item.ItemClass;
                            // Classes are matched by lowercase substring in this order, so
                            // "IPM.TaskRequest", for example, also goes to the task exporter. Only
                            // the sticky-note branch has its own catch; the others rely on the
                            // per-item catch.
                            if (strItemClass.ToLower().Contains("ipm.stickynote"))
                            {
                                try
                                {
                                    Exportindividualnotes(ref service, item, ref batchPropertySet, destination, parentfolderdisplay, ref error);
                                }
                                catch (Exception ex)
                                {
                                    error = ex.Message;
                                    CheckForErrors(ex.Message);
                                    Write_trace("Error in recursiveMIMEAppointment" + ex.ToString());
                                }
                            }
                            else if (strItemClass.ToLower().Contains("ipm.appointment"))
                            {
                                Exportindividualappointment(ref service, item, ref batchPropertySet, destination, parentfolderdisplay, ref error);
                            }
                            else if (strItemClass.ToLower().Contains("ipm.contact"))
                            {
                                Exportindividualcontact(ref service, item, ref batchPropertySet, destination, parentfolderdisplay, ref error);
                            }
                            else if (strItemClass.ToLower().Contains("ipm.task"))
                            {
                                Exportindividualtask(ref service, item, ref batchPropertySet, destination, parentfolderdisplay, ref error);
                            }
                            else if (strItemClass.ToLower().Contains("ipm.schedule.meeting"))
                            {
                                Write_trace("Entered ipm.schedule.meeting RecursiveAppointment");
                                Exportindividualmeeting(ref service, item, ref batchPropertySet, destination, parentfolderdisplay, strItemClass, ref error);
                            }

                            else
                            {
                                // Any other class is written as .eml with the lowercased class
                                // appended to the subject, e.g. "Hello ipm.post". A missing
                                // subject becomes "No subject" followed directly by the class.
                                try
                                {
                                    Write_trace("unknown item class " + strItemClass.ToLower());
                                    // The cast throws for items that are not EmailMessage
                                    // instances. The catch then writes the same MIME bytes through
                                    // the base Item and records the error message.
                                    EmailMessage email = (EmailMessage)item;
                                    if (email.Subject == null)
                                    {
                                        writemailbytearray(email.MimeContent.Content, "No subject" + strItemClass.ToLower(), ".eml", destination, parentfolderdisplay, "", item.Id.UniqueId);
                                    }
                                    else
                                    {
                                        writemailbytearray(email.MimeContent.Content, email.Subject + " " + strItemClass.ToLower(), ".eml", destination, parentfolderdisplay, "", item.Id.UniqueId);
                                    }

                                }
                                catch (Exception e)
                                {
                                    if (item.Subject == null)
                                    {
                                        writemailbytearray(item.MimeContent.Content, "No subject" + strItemClass.ToLower(), ".eml", destination, parentfolderdisplay, "", item.Id.UniqueId);
                                    }
                                    else
                                    {
                                        writemailbytearray(item.MimeContent.Content, item.Subject + " " + strItemClass.ToLower(), ".eml", destination, parentfolderdisplay, "", item.Id.UniqueId);
                                    }
                                    error = e.Message;
                                    Write_trace("unknown item in recursiveMIMEAppointment");
                                }

                            }
                        }
                        catch (Exception exc)
                        {
                            Console.WriteLine("Exception while getting a message: {0}",
                                            exc.Message);
                            error = exc.Message;
                            CheckForErrors(exc.Message);
                        }
                    }
                }
                else if (bctResponse.OverallResult == ServiceResult.Error)
                {
                    Exportonbatchfailure(ref service, ref Appointmentfol, i, destination, parentfolderdisplay, ref error);
                }
                // The offset advances by the number of items actually returned. A 250-item folder
                // is read at offsets 0, 100 and 200, and the last page returns 50 items with
                // MoreAvailable false.
                view.Offset += itemResults.Items.Count;
                i = view.Offset;
                Write_trace("offset movement " + i);
            } while (itemResults.MoreAvailable);

            // FolderView(int.MaxValue) fetches every direct subfolder in one call. Items are
            // exported before any subfolder, giving a parent-first, depth-first order.
            foreach (Folder subfol in Appointmentfol.FindFolders(new FolderView(int.MaxValue)).Folders)
            {
                try
                {
                    // The child path is the parent plus "/" plus the display name, e.g. "Calendar"
                    // and "Holidays" give "Calendar/Holidays". A display name containing "/" adds
                    // a further level inside the archive.
                    string subfolderdisplay = parentfolderdisplay;
                    if (!(subfolderdisplay.EndsWith("/")))
                    {
                        subfolderdisplay = subfolderdisplay + "/";
                    }
                    subfolderdisplay = subfolderdisplay + subfol.DisplayName;
                    string FolderClass = "";
                    try
                    {
                        // A null FolderClass throws here and leaves the class empty. An empty or
                        // one-character class is replaced by "IPF.Note".
                        FolderClass = subfol.FolderClass.ToString();
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in FolderClass " + ex.ToString());
                    }
                    if (FolderClass.Length <= 1)
                    {
                        FolderClass = "IPF.Note";
                    }
                    Write_trace("Entered backup mails for folder" + subfol.DisplayName);
                    // The folder entry and its Guid_hash class are written before recursing. Items
                    // of the subfolder, and any rollover while writing them, can then find the
                    // folder's class.
                    write_todestination(destination, subfolderdisplay, FolderClass);
                    RecursiveMIMEAppointment(ref service, subfol, destination, subfolderdisplay, ref error);
                }
                catch (Exception ex3)
                {
                    // An error in one subfolder is traced, and the loop continues with its
                    // siblings.
                    Write_trace("Error in recursive appointment" + ex3.ToString());
                }
            }
        }
        /// <summary>
        /// Walks mail folders the same way as RecursiveMIMEAppointment, with these differences: an
        /// empty folder stops paging before any bind, the batch does not request attendees, and
        /// meeting exports and folder writes have their own catches. An outer catch traces any
        /// other failure, such as from FindItems or FindFolders, instead of passing it to the
        /// caller.
        /// </summary>
        public static void recursiveExportMAIL(ref ExchangeService service, Folder folder, string destination_folder, string parentfolderdisplay, ref string error)
        {
            try
            {
                Write_trace("Entered recursiveExportMAIL for folder " + parentfolderdisplay);
                ItemView view = new ItemView(100);
                FindItemsResults<Item> itemResults = null;
                int i = 0;
                do
                {
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExportMAIL");
                        break;
                    }
                    itemResults = folder.FindItems(view);
                    // TotalCount is the folder's total, not this page's count, so a zero total
                    // ends paging at once. Subfolders are still visited afterwards.
                    if (itemResults.TotalCount <= 0)
                    {
                        break;
                    }
                    {
                        // Only MIME content, subject and class are loaded.
                        PropertySet batchPropertySet = new PropertySet(
                                 ItemSchema.MimeContent,
                                 ItemSchema.Subject, ItemSchema.ItemClass);
                        ServiceResponseCollection<GetItemResponse> bctResponse = null;
                        try
                        {
                            bctResponse = service.BindToItems(
                            itemResults.Select(item => item.Id), batchPropertySet);
                        }
                        catch (Exception ex1)
                        {
                            Write_trace("failure of batch update:: " + ex1.ToString());
                        }
                        if (bctResponse == null)
                        {
                            Write_trace("Entered batchfailure update");
                            // As in RecursiveMIMEAppointment, a thrown bind goes to
                            // Exportonbatchfailure with the current page offset.
                            Exportonbatchfailure(ref service, ref folder, i, destination_folder, parentfolderdisplay, ref error);
                        }
                        else if (bctResponse.OverallResult == ServiceResult.Success ||
                                        bctResponse.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in bctResponse)
                            {
                                try
                                {
                                    Item item = response.Item;
                                    string strItemClass = item.ItemClass;
                                    if (strItemClass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        try
                                        {
                                            Exportindividualnotes(ref service, item, ref batchPropertySet, destination_folder, parentfolderdisplay, ref error);
                                        }
                                        catch (Exception ex)
                                        {
                                            error = ex.Message;
                                            CheckForErrors(ex.Message);
                                            Write_trace("Error in recursiveExportMail " + ex.ToString());
                                        }
                                    }
                                    else if (strItemClass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref batchPropertySet, destination_folder, parentfolderdisplay, ref error);
                                    }
                                    else if (strItemClass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref batchPropertySet, destination_folder, parentfolderdisplay, ref error);
                                    }
                                    else if (strItemClass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref batchPropertySet, destination_folder, parentfolderdisplay, ref error);
                                    }
                                    else if (strItemClass.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        try
                                        {
                                            Write_trace("Entered ipm.schedule.meeting RecursiveMail");
                                            Exportindividualmeeting(ref service, item, ref batchPropertySet, destination_folder, parentfolderdisplay, strItemClass, ref error);
                                        }
                                        catch (Exception ex)
                                        {
                                            error = ex.Message;
                                            CheckForErrors(ex.Message);
                                            Write_trace("unknown item in recursiveExportMail" + ex.ToString());
                                        }
                                    }
                                    else
                                    {
                                        // After a successful cast, the plain subject, or "No
                                        // Subject", is written without the class. Only the
                                        // fallback appends the class, directly after the subject
                                        // with no space, e.g. "Helloipm.post".
                                        try
                                        {
                                            Write_trace("unknown item class " + strItemClass.ToLower());
                                            EmailMessage email = (EmailMessage)item;

                                            if (email.Subject == null)
                                            {
                                                writemailbytearray(email.MimeContent.Content, "No Subject", ".eml", destination_folder, parentfolderdisplay, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(email.MimeContent.Content, email.Subject, ".eml", destination_folder, parentfolderdisplay, "", item.Id.UniqueId);
                                            }


                                        }
                                        catch (Exception e)
                                        {
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject" + strItemClass.ToLower(), ".eml", destination_folder, parentfolderdisplay, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, item.Subject + strItemClass.ToLower(), ".eml", destination_folder, parentfolderdisplay, "", item.Id.UniqueId);
                                            }
                                            error = e.Message;
                                            Write_trace("unknown item in recursiveExportMail" + e.ToString());
                                        }

                                    }

                                }
                                catch (Exception exc)
                                {
                                    Console.WriteLine("Exception while getting a message: {0}",
                                                    exc.Message);
                                    error = exc.Message;
                                    CheckForErrors(exc.Message);
                                }
                            }
                        }
                        else if (bctResponse.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folder, i, destination_folder, parentfolderdisplay, ref error);
                        }
                        // The next FindItems starts after the items already returned, using the
                        // same offset arithmetic as RecursiveMIMEAppointment.
                        view.Offset += itemResults.Items.Count;
                        i = view.Offset;
                        Write_trace("offset movement " + i);
                    }
                } while (itemResults.MoreAvailable);
                // Subfolders are visited only after all pages of this folder, each one depth
                // first.
                foreach (Folder subfol in folder.FindFolders(new FolderView(int.MaxValue)).Folders)
                {
                    try
                    {
                        string subfolderdisplay = parentfolderdisplay;
                        if (!(subfolderdisplay.EndsWith("/")))
                        {
                            subfolderdisplay = subfolderdisplay + "/";
                        }
                        subfolderdisplay = subfolderdisplay + subfol.DisplayName;
                        string sfldcls = "";
                        try
                        {
                            sfldcls = subfol.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        if (sfldcls.Length <= 1)
                        {
                            sfldcls = "IPF.Note";
                        }

                        // The subfolder is still exported even if its folder entry could not be
                        // written, because write_todestination only traces its own failures.
                        try
                        {
                            write_todestination(destination_folder, subfolderdisplay, sfldcls);
                        }
                        catch (Exception ex)
                        { }

                        Write_trace("Entered backup mails for folder" + subfolderdisplay);
                        recursiveExportMAIL(ref service, subfol, destination_folder, subfolderdisplay, ref error);
                    }
                    catch (Exception ex3)
                    {
                        Write_trace("Error in recursive folder Mail" + ex3.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-item and per-subfolder catches end this folder's export
                // and are only traced. The parent's loop then goes on with the next sibling.
                Write_trace("Error " + ex.ToString());
            }
        }

    }
}
