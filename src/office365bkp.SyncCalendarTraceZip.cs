/*
 * Exports Exchange mailbox items through the EWS managed API into DotNetZip archives and appends
 * diagnostic lines to a text trace file. ExportMAILFolders reads a folder's changes in batches
 * with SyncFolderItems and resumes from a sync state kept in an INI file. It sends each item to an
 * exporter chosen by its ItemClass and then descends into subfolders. ExportMIMEAppointment does
 * the same work with paged FindItems and batched BindToItems. The zip writers share static
 * counters (zipcount, countzip, Totalitems) and switch to a numbered .ofl archive once the current
 * one reaches a size limit.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;

using Microsoft.Exchange.WebServices;
using Microsoft.Exchange.WebServices.Data;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Reflection;
using System.Collections.Concurrent;
using Microsoft.Identity.Client;
using office365lib;
using Newtonsoft.Json;
using Ionic.Zlib;
using Ionic.Zip;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Backs up one folder incrementally. It loads the folder's saved sync state, pulls item
        /// changes in batches and exports every non-deleted change by item class. It then saves the
        /// resulting sync state and handles each child folder through write_todestination and
        /// recursiveExportFolders. The shared itemnumber and errornumber counters are reset on
        /// entry and again for each subfolder. Exceptions are traced and swallowed, so callers see
        /// failures only in the trace and in the error string, which holds the last message
        /// assigned to it.
        /// </summary>
        public static void ExportMAILFolders(ref ExchangeService service, ref Folder folder, string destination_folder, ref string error)
        {
            try
            {


                // Counts the changes handled across all batches; it feeds only the offset trace
                // message.
                long offset = 0;
                itemnumber = 0;
                errornumber = 0;
                string syncstate = null;
                bool itemfailed = false;
                string failedstate = null;

                // The sync state is loaded only when destination_folder contains a backslash after
                // its first character. For example, "out\\mail.ofl" gives index 3 and loads it,
                // while "mail.ofl" gives -1 and the sync starts with a null state. The state is
                // still saved after the loop either way.
                int folderstat = destination_folder.LastIndexOf('\\');
                if (folderstat > 0)
                {

                    string logFolder = folder.DisplayName;
                    try
                    {
                        // Slashes in the display name become backspace characters to form the INI
                        // key. The same substitution is made before saving, so the key read here
                        // matches the key written after the loop.
                        logFolder = logFolder.Replace('/', '\b');
                    }
                    catch (System.Exception e)
                    { }

                    StringBuilder sData = new StringBuilder(2550);
                    // Reads key logFolder in the "Sync" section of inipath into a 2550-character
                    // buffer. An empty result leaves syncstate null, and a null state makes
                    // SyncFolderItems report the folder's items from the beginning.
                    GetPrivateProfileString("Sync", logFolder, "", sData, 2550, inipath);
                    string strState = sData.ToString();
                    if (strState.Length > 0)
                        syncstate = strState;
                    else
                        Write_trace("Setting sync state null  because ini returned empty");
                }
                ChangeCollection<ItemChange> icc = null;
                // Each pass asks for the changes after syncstate and then moves syncstate to the
                // returned state. The loop ends only when a pass returns no changes or both
                // requests throw.
                while (true)
                {
                    icc = null;
                    // Only the id, class and subject are fetched here, and the exporters receive
                    // this set by reference. It is rebuilt at the start of every pass because the
                    // note and contact branches replace it. Items later in the same batch are then
                    // handed the replaced set.
                    PropertySet ItemIdPs = new PropertySet(ItemSchema.Id, ItemSchema.ItemClass, ItemSchema.Subject);
                    //Try with Sync100. if it fails then sync 1
                    try
                    {
                        // Asks for up to 100 changes, with no ignored item ids. On any exception
                        // the same state is retried with a batch size of 1, so the sync can still
                        // move forward one change at a time.
                        icc = service.SyncFolderItems(folder.Id, ItemIdPs, null, 100, SyncFolderItemsScope.NormalItems, syncstate);
                    }
                    catch (System.Exception e)
                    {
                        Write_trace("Error in SyncFolderItems for 100" + e.ToString());
                        try
                        {
                            icc = service.SyncFolderItems(folder.Id, ItemIdPs, null, 1, SyncFolderItemsScope.NormalItems, syncstate);
                        }
                        catch (System.Exception e1)
                        {
                            Write_trace("Error in SyncFolderItems for 1" + e1.ToString());
                        }
                    }

                    // Both requests failed, so the loop stops. syncstate keeps the last state that
                    // succeeded, and that is what gets saved below.
                    if (icc == null)
                    {
                        Write_trace("error in icc == null");
                        break;
                    }

                    // No further changes means the stored state is now current.
                    if (icc.Count == 0)
                    {
                        break;
                    }
                    foreach (ItemChange ic in icc)
                    {
                        // Deletions are skipped, so items already written to the archive are not
                        // removed by this method.
                        if (ic.ChangeType != ChangeType.Delete)
                        {

                            // Read-flag changes are only traced here. They still fall through, and
                            // the item is exported again like any other change.
                            if (ic.ChangeType == ChangeType.ReadFlagChange)
                            {
                                Write_trace("Read flag changes " + (ic.Item == null ? "" : ic.Item.Subject));
                            }
                            try
                            {
                                Item item = ic.Item;

                                // A change can arrive without an item object; it is skipped
                                // without affecting the saved state.
                                if (item == null)
                                    continue;

                                string itype = item.ItemClass;

                                // Classes are matched by case-insensitive substring, so derived
                                // classes such as "IPM.Note.SMIME" go with their base class. The
                                // order of the checks matters: "IPM.Schedule.Meeting.Request" does
                                // not contain "ipm.note", so it reaches the meeting branch.
                                if (itype.ToLower().Contains("ipm.stickynote"))
                                {
                                    try
                                    {
                                        // Notes are fetched with their MIME content, and the
                                        // continue skips the remaining class checks.
                                        ItemIdPs = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject, ItemSchema.ItemClass);
                                        Exportindividualnotes(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, ref error);
                                        continue;
                                    }
                                    catch (System.Exception e)
                                    {
                                        // A note failure is recorded in error but does not mark
                                        // the batch as failed, so the saved sync state still moves
                                        // past that note.
                                        CheckForErrors(e.Message);
                                        error = e.Message;
                                        continue;
                                    }
                                }
                                if (itype.ToLower().Contains("ipm.appointment"))
                                {
                                    Exportindividualappointment(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.contact"))
                                {
                                    ItemIdPs = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                                    Exportindividualcontact(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.task") && !itype.ToLower().Contains("ipm.taskrequest"))
                                {
                                    Exportindividualtask(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.note"))
                                {

                                    ExportindividualMail(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    Write_trace("Entered ipm.schedule.meeting in Appointment");
                                    Exportindividualmeeting(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, itype, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.taskrequest"))
                                {
                                    Write_trace("Entered ipm.taskrequest in Appointment");
                                    Exportindividualtaskrequest(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, itype, ref error);
                                }
                                else
                                {
                                    Write_trace("Entered extramail");
                                    // Any class not matched above, for example "IPM.Post", is
                                    // handed to extramail.
                                    extramail(ref service, item, ref ItemIdPs, destination_folder, folder.DisplayName, ref error);
                                }
                            }
                            catch (System.Exception e1)
                            {
                                Write_trace("Error in ExportMailFolder inside getresponse " + e1.Message);
                                CheckForErrors(e1.Message);
                                // Only the first failure is remembered. At this point syncstate is
                                // the state that produced the current batch, because it is
                                // advanced only after the whole batch. Example: batch one moves s0
                                // to s1 and an item in batch two fails, so failedstate is s1;
                                // saving s1 makes the next run fetch batch two again.
                                if (!itemfailed) { itemfailed = true; failedstate = syncstate; }
                            }
                        }
                    }
                    try
                    {
                        // offset grows by the batch size and is used only in the trace.
                        offset = icc.Count + offset;
                        Write_trace("Folder offset movement " + offset.ToString());
                    }
                    catch (System.Exception e)
                    {

                    }

                    // Advancing only after the whole batch is what lets failedstate point at the
                    // start of the batch that failed.
                    syncstate = icc.SyncState;
                }


                // Any item failure rolls the saved state back to the failed batch, so every later
                // batch in this run is also fetched again on the next run.
                if (itemfailed)
                {
                    syncstate = failedstate;
                }
                int fori = destination_folder.LastIndexOf('\\');
                string log = folder.DisplayName;
                try
                {
                    // Same key transformation as when the state was read, so both refer to the
                    // same INI entry.
                    log = log.Replace('/', '\b');
                }
                catch (System.Exception e) { }
                // A null state, as after a first run whose very first request failed, writes
                // nothing and leaves any existing INI value in place.
                if (syncstate != null)
                {
                    string folderpath = destination_folder.Substring(0, fori);
                    Write_trace("Sync state update folder " + folder.DisplayName);
                    WritePrivateProfileString("Sync", log, syncstate, inipath);
                }
                else
                {
                    Write_trace("Sync state update NULL for folder " + folder.DisplayName);
                }
                Write_trace("Items backedup " + itemnumber.ToString());
                Write_trace("Completed backup of folder " + folder.DisplayName);


                // A page size of Int32.MaxValue asks for all direct child folders in one call.
                FindFoldersResults findFolderResults = folder.FindFolders(new FolderView(Int32.MaxValue));
                foreach (Folder newfolder in findFolderResults.Folders)
                {
                    // The counters start again at zero for every subfolder, so the count traced
                    // after each subfolder is measured from that reset.
                    itemnumber = 0;//this is used in skipping items
                    errornumber = 0;
                    try
                    {
                        string nextgendestination = destination_folder;//using this variable to not miss folder name when the loop is recursiver twice
                        string newfolderclass = "";
                        try
                        {
                            // A read of FolderClass that throws leaves the empty default in place.
                            newfolderclass = newfolder.FolderClass.ToString();
                        }
                        catch (System.Exception e)
                        {
                            Write_trace("error in FolderClass " + e.ToString());
                        }
                        // An empty or one-character class falls back to "IPF.Note", so the folder
                        // is recorded as a mail folder.
                        if (newfolderclass.Length <= 1)
                            newfolderclass = "IPF.Note";
                        // Paths are built as "Parent/Child"; for example, "Inbox" and "Projects"
                        // give "Inbox/Projects". The folder is recorded at the destination before
                        // its contents are exported.
                        string nextsubfolder = folder.DisplayName + "/" + newfolder.DisplayName;
                        Write_trace("Entered backup mails for folder" + nextsubfolder);
                        write_todestination(destination_folder, nextsubfolder, newfolderclass);
                        recursiveExportFolders(ref service, newfolder, nextgendestination, nextsubfolder, ref error);
                        Write_trace("Items backedup " + itemnumber.ToString());
                        Write_trace("Completed backup of folder " + nextsubfolder);
                    }
                    catch (System.Exception e1)
                    {
                        // A failing subfolder is traced, and the loop goes on with its siblings.
                        Write_trace("error in subfolders ExportMail " + e1.ToString());
                    }
                }
            }
            catch (System.Exception e1)
            {
                Write_trace("Error " + e1.ToString());
            }
        }
        /// <summary>
        /// Prints details of the recurring series that itemId belongs to. It reads the item's
        /// appointment type and binds to the series master with the first, last, modified and
        /// deleted occurrence properties, then writes them to the console. Finally it binds to
        /// occurrence index 1 and compares that occurrence's start with the master's first
        /// occurrence. A single appointment ends the method after a message.
        /// </summary>
        public static void GetRelatedRecurrenceCalendarItems(ExchangeService service, ItemId itemId)
        {
            // Determine if the item is part of a recurring series.
            Appointment calendarItem = Appointment.Bind(service, itemId, new PropertySet(AppointmentSchema.AppointmentType));

            // An object that represents the recurring series or the first appearance of the recurring series.
            Appointment seriesAppointment = new Appointment(service);


            PropertySet appointmentProperties = new PropertySet(AppointmentSchema.AppointmentType,
                                                    ItemSchema.Subject,
                                                    AppointmentSchema.FirstOccurrence,
                                                    AppointmentSchema.LastOccurrence,
                                                    AppointmentSchema.ModifiedOccurrences,
                                                    AppointmentSchema.Recurrence,
                                                    AppointmentSchema.DeletedOccurrences
                                                    );


            // Masters are bound directly, while occurrences and exceptions are bound through
            // BindToRecurringMaster with the same property set. Each of these paths yields the
            // series master.
            switch (calendarItem.AppointmentType)
            {
                case AppointmentType.RecurringMaster:
                    // The item id references the series itself.
                    seriesAppointment = Appointment.Bind(service,
                                                        itemId,
                                                        appointmentProperties);
                    break;
                case AppointmentType.Single:
                    Console.WriteLine("Item id must reference a calendar item that is part of a recurring series.");
                    return;
                case AppointmentType.Occurrence:
                    // The instance is part of a recurring series; bind to its series.
                    seriesAppointment = Appointment.BindToRecurringMaster(service,
                                                                        itemId,
                                                                        appointmentProperties);
                    break;
                case AppointmentType.Exception:
                    // The instance references an occurrence that was moved.
                    seriesAppointment = Appointment.BindToRecurringMaster(service,
                                                                        itemId,
                                                                        appointmentProperties);
                    break;
            }





            Console.WriteLine("Information for the {0} recurring series:",
                              seriesAppointment.Subject);
            Console.WriteLine("The start time for the first appointment with id \t{0} was on \t{1}.",
                                seriesAppointment.FirstOccurrence.ItemId.ToString().Substring(144),
                                seriesAppointment.FirstOccurrence.Start.ToString());
            Console.WriteLine("The start time for the last appointment with id \t{0} will be on \t{1}.",
                                seriesAppointment.LastOccurrence.ItemId.ToString().Substring(144),
                                seriesAppointment.LastOccurrence.Start.ToString());
            // Null collections are printed as "no"; for example, a series without deleted
            // occurrences prints "and no deleted occurrences".
            Console.WriteLine("There are {0} modified occurrences and {1} deleted occurrences.",
                            seriesAppointment.ModifiedOccurrences == null ? "no" : seriesAppointment.ModifiedOccurrences.Count.ToString(),
                            seriesAppointment.DeletedOccurrences == null ? "no" : seriesAppointment.DeletedOccurrences.Count.ToString());

            Appointment specifiedInstance;
            // Occurrence indexes start at 1, so this binds to the series' first occurrence. Its
            // start is printed beside FirstOccurrence.Start for comparison.
            specifiedInstance = Appointment.BindToOccurrence(service,
                                                            seriesAppointment.Id,
                                                            1,
                                                            new PropertySet(AppointmentSchema.AppointmentType, AppointmentSchema.Start)
                                                            );
            Console.WriteLine("Compare the start times for a recurring master's first occurrence and the occurrence found at index 1 using the BindToOccurrence method:");
            Console.WriteLine("The appointment at index 1 has a start time of\t\t\t\t {0}\nWhich matches that of the first occurrence on the recurring master: \t {1}",
                    specifiedInstance.Start.ToString(),
                    seriesAppointment.FirstOccurrence.Start.ToString());

        }
        /// <summary>
        /// Exports a folder's items in pages of 100. Each page's ids are bound in one BindToItems
        /// call with MIME content and attendees, and each item goes to an exporter chosen by its
        /// class. A page whose batch call throws or reports Error is handed to Exportonbatchfailure
        /// with the page offset. Child folders are then recorded and processed through
        /// RecursiveMIMEAppointment. No sync state is used here, so every run reads the whole
        /// folder.
        /// </summary>
        private static void ExportMIMEAppointment(ref ExchangeService service, string destination, ref Folder folder, ref string error)
        {
            // boundFolder supplies the display name used for entries and subfolder paths, and the
            // listing of child folders.
            Folder boundFolder = Folder.Bind(service, folder.Id);

            // offset mirrors view.Offset and tells Exportonbatchfailure which page to handle.
            int offset = 0;
            ItemView view = new ItemView(100);
            FindItemsResults<Item> findResults = null;

            do
            {
                // Paging stops once the shared nErrorcount reaches nCount. The check runs before
                // each page, so a page already started is finished.
                if (nErrorcount >= nCount)
                {
                    Write_trace("nErrorcount reached breaking ExportMIMEAppointment");
                    break;
                }

                // view.Offset grows by each page's size, so each call returns the next page. For
                // 250 items the offsets are 0, 100 and 200, and the third page of 50 ends the loop
                // because MoreAvailable is false.
                findResults = folder.FindItems(view);

                // An empty folder stops before any bind is attempted.
                if (findResults.TotalCount <= 0)
                {
                    break;
                }
                PropertySet psPropSet = new PropertySet(ItemSchema.MimeContent, ItemSchema.ItemClass, ItemSchema.Subject, AppointmentSchema.RequiredAttendees, AppointmentSchema.OptionalAttendees);

                ServiceResponseCollection<GetItemResponse> response = null;
                try
                {
                    // A thrown exception leaves response null, which sends the page to the
                    // fallback exporter.
                    response = service.BindToItems(findResults.Select(item => item.Id), psPropSet);
                }
                catch (System.Exception e)
                {
                    Write_trace("batch update failed" + e.Message);
                }

                if (response == null)
                {
                    Exportonbatchfailure(ref service, ref folder, offset, destination, boundFolder.DisplayName, ref error);
                }
                else
                {
                    // Success and Warning are both processed item by item. A failure on one item
                    // is caught inside the loop, and the rest of the page continues.
                    if (response.OverallResult == ServiceResult.Success
                            || response.OverallResult == ServiceResult.Warning)
                    {
                        foreach (GetItemResponse getItemResponse in response)
                        {
                            try
                            {
                                Item item = getItemResponse.Item;
                                string itype = item.ItemClass;
                                if (itype.ToLower().Contains("ipm.stickynote"))
                                {
                                    Exportindividualnotes(ref service, item, ref psPropSet, destination, boundFolder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.appointment"))
                                {
                                    Exportindividualappointment(ref service, item, ref psPropSet, destination, boundFolder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.contact"))
                                {
                                    Exportindividualcontact(ref service, item, ref psPropSet, destination, boundFolder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.task"))
                                {
                                    Exportindividualtask(ref service, item, ref psPropSet, destination, boundFolder.DisplayName, ref error);
                                }
                                else if (itype.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    Write_trace("Entered ipm.schedule.meeting in Appointment");
                                    Exportindividualmeeting(ref service, item, ref psPropSet, destination, boundFolder.DisplayName, itype, ref error);
                                }
                                else
                                {
                                    try
                                    {
                                        Write_trace("unknown item class " + itype.ToLower());
                                        // An unmatched class is first treated as an EmailMessage
                                        // and written as .eml, with "No Subject" when the subject
                                        // is null. If that throws, for instance because the item
                                        // is not an EmailMessage, the raw MIME content is written
                                        // with the class appended to the name, and the error is
                                        // recorded.
                                        EmailMessage mail = (EmailMessage)item;
                                        if (mail.Subject == null)
                                        {
                                            writemailbytearray(mail.MimeContent.Content, "No Subject", ".eml", destination, boundFolder.DisplayName, "", item.Id.UniqueId);
                                        }
                                        else
                                        {
                                            writemailbytearray(mail.MimeContent.Content, mail.Subject, ".eml", destination, boundFolder.DisplayName, "", item.Id.UniqueId);
                                        }
                                    }
                                    catch (System.Exception e)
                                    {
                                        if (item.Subject == null)
                                        {
                                            writemailbytearray(item.MimeContent.Content, "No subject " + itype.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                        }
                                        else
                                        {
                                            writemailbytearray(item.MimeContent.Content, item.Subject + " " + itype.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                        }
                                        error = e.Message;
                                        Write_trace("unknown item in exportmimeappoint" + e.ToString());
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure on a single item goes to the console, to error and to
                                // CheckForErrors; the remaining items of the page still run.
                                Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                error = ex.Message;
                                CheckForErrors(ex.Message);
                            }
                        }
                    }
                    // An overall Error result hands the whole page to Exportonbatchfailure, just
                    // as a thrown batch call does.
                    if (response.OverallResult == ServiceResult.Error)
                    {
                        Exportonbatchfailure(ref service, ref folder, offset, destination, boundFolder.DisplayName, ref error);
                    }
                }

                // The offset advances even when the page went to the fallback, so no page is
                // requested twice.
                view.Offset += findResults.Items.Count;
                offset = view.Offset;
                Write_trace("offset movement " + offset.ToString());
            } while (findResults.MoreAvailable);

            // Subfolders are handled after all pages of this folder. Each is named "Parent/Child"
            // and given IPF.Note when its class is missing or too short, and one failing subfolder
            // does not stop the others.
            FindFoldersResults findFolderResults = boundFolder.FindFolders(new FolderView(Int32.MaxValue));
            foreach (Folder newfolder in findFolderResults.Folders)
            {
                try
                {
                    string nextsubfolder = boundFolder.DisplayName + "/" + newfolder.DisplayName;
                    string newfolderclass = "";
                    try
                    {
                        newfolderclass = newfolder.FolderClass.ToString();
                    }
                    catch (System.Exception e)
                    {
                        Write_trace("error in FolderClass " + e.ToString());
                    }
                    if (newfolderclass.Length <= 1)
                        newfolderclass = "IPF.Note";
                    write_todestination(destination, nextsubfolder, newfolderclass);

                    Write_trace("Entered backup mails for folder" + nextsubfolder);
                    RecursiveMIMEAppointment(ref service, newfolder, destination, nextsubfolder, ref error);
                }
                catch (System.Exception e1)
                {
                    Write_trace("error in subfolders Appointment " + e1.ToString());
                }
            }
        }
        /// <summary>
        /// Appends one time-stamped line to IBCOMMON\IDoffice365trace.txt. The file sits under
        /// filepath_trace, or under the executing assembly's directory when filepath_trace is
        /// empty. It does the same work as Write_trace. The inner catch swallows any failure, so a
        /// tracing error does not reach the caller.
        /// </summary>
        public static void writetrace(string tracecontent)
        {
            try
            {
                try
                {

                    string path = "";
                    if (filepath_trace.Length <= 0)
                    {
                        path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        path = filepath_trace;
                    }
                    // CreateDirectory does nothing when the folder already exists, so it can run
                    // on every call.
                    Directory.CreateDirectory(path + "\\IBCOMMON");
                    // The file is opened in append mode, which creates it on first use. It is
                    // opened and closed for each line, so no writer is held between calls.
                    StreamWriter sw = new StreamWriter(path + "\\IBCOMMON\\IDoffice365trace.txt", true);
                    if (sw != null)
                    {
                        // Timestamps have minute resolution and an unpadded 24-hour hour, so lines
                        // written within the same minute share a stamp.
                        string strTime = DateTime.Now.ToString("MM/dd/yyyy H:mm");
                        sw.WriteLine(strTime + " :: " + tracecontent);
                        sw.Close();
                    }
                }
                catch (Exception ex)
                { }
            }
            catch (System.Exception e)
            {
                Write_trace("Error " + e.ToString());
            }
        }
        /// <summary>
        /// Same as writetrace: it appends "time :: content" to the trace file, creates the IBCOMMON
        /// folder if needed and swallows any failure.
        /// </summary>
        public static void Write_trace(string content)
        {
            try
            {
                try
                {
                    string path = "";
                    if (filepath_trace.Length <= 0)
                    {
                        path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    }
                    else
                    {
                        path = filepath_trace;
                    }
                    Directory.CreateDirectory(path + "\\IBCOMMON");
                    StreamWriter sw = new StreamWriter(path + "\\IBCOMMON\\IDoffice365trace.txt", true);
                    if (sw != null)
                    {
                        string strTime = DateTime.Now.ToString("MM/dd/yyyy H:mm");
                        sw.WriteLine(strTime + " :: " + content);
                        sw.Close();
                    }
                }
                catch (Exception ex)
                { }
            }
            catch (System.Exception e)
            {
                Write_trace("Error " + e.ToString());
            }
        }
        /// <summary>
        /// Creates a DotNetZip archive object for destination and stores it in the caller's
        /// variable. A threshold of -1 disables parallel deflate, a segment size of 0 keeps the
        /// archive as one file, and Zip64 is used only when sizes need it. If construction throws,
        /// file keeps its previous value and the error is traced.
        /// </summary>
        public static void initialisezip(ref ZipFile file, string destination)
        {
            try
            {
                file = new ZipFile(destination);
                file.ParallelDeflateThreshold = -1;
                file.MaxOutputSegmentSize = 0;
                file.UseZip64WhenSaving = Zip64Option.AsNecessary;
            }
            catch (System.Exception e)
            {
                Write_trace("Error " + e.ToString());
            }
        }
        /// <summary>
        /// Adds one item to the archive at destination, opening, adding and saving on every call.
        /// Entry names are folderpath/subject-infold plus mailformat, where infold is the
        /// milliseconds since DateTime.MinValue followed by zipcount. This gives repeated subjects
        /// distinct names. An AttendeeeString longer than 3 characters is stored as a sidecar entry
        /// with the same base name. Errors are traced and not rethrown.
        /// </summary>
        public static void writemailbytearray_original(byte[] content, string subjectname, string mailformat, string destination, string folderpath, string AttendeeeString = "", string itemid = "")
        {
            string infold = "";

            try
            {
                // zipcount is appended so that two calls in the same millisecond still differ. It
                // is raised before the add and reset to 0 after a save.
                infold = (DateTime.Now - DateTime.MinValue).TotalMilliseconds.ToString() + zipcount.ToString();
            }
            catch (System.Exception e)
            {
            }


            try
            {
                zipcount = (zipcount + 1);
                // Backslashes become '/', and doubled slashes then collapse; for example,
                // "Inbox\\Sub" and "Inbox//Sub" both become "Inbox/Sub".
                folderpath = folderpath.Replace('\\', '/');
                folderpath = folderpath.Replace("//", "/");
                // When the archive has reached 524288000 bytes, items go to first_countzip.ofl
                // instead. If that file has also reached the limit, countzip is raised once and
                // the next number is used. Example: with "out\\mail.ofl" full and countzip 1,
                // items go to "out\\mail_1.ofl"; if that is full too, countzip becomes 2 and
                // "out\\mail_2.ofl" is used. The new name is local to this call, so each call
                // repeats the check from the path it is given.
                if (File.Exists(destination))
                {
                    long highsize = new FileInfo(destination).Length;
                    if (highsize >= 524288000)
                    {
                        int i = destination.LastIndexOf('.');
                        if (i > 0)
                        {
                            string first = destination.Substring(0, i);
                            destination = first + "_" + countzip.ToString() + ".ofl";
                            if (File.Exists(destination) && new FileInfo(destination).Length >= 524288000)
                            {
                                countzip++;
                                destination = first + "_" + countzip.ToString() + ".ofl";
                            }
                        }
                    }
                }
                using (ZipFile zip = new ZipFile(destination))
                {
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    // Attendee text shorter than 4 characters is treated as absent. Task items
                    // store it as .taskprop and all others as .attendee, beside the main entry.
                    if (AttendeeeString.Length > 3)
                    {
                        try
                        {
                            if (mailformat == ".task")
                            {
                                try
                                {
                                    // If the name is rejected, for example because an entry with
                                    // that name already exists, an "-Extra Item" variant is added
                                    // instead.
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + ".taskprop", AttendeeeString);
                                }
                                catch (System.Exception e)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item.taskprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-taskprop.attendee");
                                }
                            }
                            else
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + ".attendee", AttendeeeString);
                                }
                                catch (System.Exception e)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item.attendee", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-Extra Item.attendee");
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                        }
                    }



                    try
                    {
                        // The main entry. On success the entry name is mapped to itemid in
                        // Guid_hash when the id is longer than 10 characters. Any exception from
                        // that Add, such as a repeated key, is ignored.
                        zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + mailformat, content);
                        if (itemid.Length > 10)
                        {
                            try
                            {
                                Guid_hash.Add(folderpath + "/" + subjectname + "-" + infold + mailformat, itemid);
                            }
                            catch (Exception e) { }
                        }
                    }
                    catch (System.Exception e)
                    {
                        // A second failure is rethrown to the outer catch, which skips Save, so
                        // neither this item nor its sidecar reaches the archive file.
                        try
                        {
                            zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item" + mailformat, content);
                            Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-Extra Item" + mailformat);
                        }
                        catch (System.Exception e1)
                        {
                            throw;
                        }
                    }
                    // Save writes the archive file, and zipcount goes back to 0 only after a
                    // successful save.
                    zip.Save();
                    zipcount = 0;
                }
            }
            catch (System.Exception e)
            {
                Write_trace("Error in updating Zip" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + mailformat);
            }
        }
        /// <summary>
        /// Appends countfile to the '#'-separated list under key Filepath in the Backup section of
        /// destination\backup.ini. Example: a stored "mail.ofl" and countfile "mail_1.ofl" give
        /// "mail.ofl#mail_1.ofl"; an empty stored value gives just "mail_1.ofl". The value is not
        /// checked for duplicates, and failures are ignored.
        /// </summary>
        public static void writeiniofl(string destination, string countfile)
        {
            try
            {
                StringBuilder sData = new StringBuilder(2550);
                GetPrivateProfileString("Backup", "Filepath", "", sData, 2550, destination + "\\backup.ini");
                string strState = sData.ToString();
                if (strState.Length > 0)
                {
                    strState = strState + "#" + countfile;
                }
                else
                {
                    strState = countfile;
                }

                WritePrivateProfileString("Backup", "Filepath", strState, destination + "\\backup.ini");
            }
            catch (Exception e)
            {
            }
        }
        /// <summary>
        /// Works like writemailbytearray_original with these differences: it writes to the shared
        /// destination_temp instead of the destination argument, uses a 1048576000-byte limit, and
        /// adds a .vcfprop sidecar for .vcf items. On rollover it sets bzipdivide, appends the full
        /// file's name to sTotalfilepath and stores the new name in destination_temp, so later
        /// calls keep using it. Totalitems counts each successful save.
        /// </summary>
        public static void writemailbytearray_calendar(byte[] content, string subjectname, string mailformat, string destination, string folderpath, string AttendeeeString = "", string itemid = "")
        {
            string infold = "";

            try
            {
                infold = (DateTime.Now - DateTime.MinValue).TotalMilliseconds.ToString() + zipcount.ToString();
            }
            catch (System.Exception e)
            {
            }


            try
            {
                zipcount = (zipcount + 1);
                folderpath = folderpath.Replace('\\', '/');
                folderpath = folderpath.Replace("//", "/");
                if (File.Exists(destination_temp))
                {
                    long highsize = new FileInfo(destination_temp).Length;
                    // Rollover trace: destination_temp "out\\mail.ofl" with countzip 1 appends
                    // "#\\mail.ofl" to sTotalfilepath and moves to "out\\mail_1.ofl", with
                    // countzip 2. The next rollover appends "#\\mail_1.ofl" and cuts at the last
                    // '_', giving "out\\mail_2.ofl" with countzip 3.
                    if (highsize >= 1048576000)
                    {
                        bzipdivide = true;
                        int i = destination_temp.LastIndexOf("\\");
                        if (i > 0)
                        {
                            try
                            {
                                // The substring starts at the last backslash and keeps it, so the
                                // stored piece reads "\\mail.ofl".
                                string name = destination_temp.Substring(i);
                                sTotalfilepath = sTotalfilepath + "#" + name;
                            }
                            catch (System.Exception e) { }
                        }
                        i = destination_temp.LastIndexOf('.');
                        if (i > 0)
                        {
                            // The first rollover cuts at the extension. Later ones cut at the last
                            // '_', so the old number is replaced rather than stacked. A name
                            // without '_' falls back to cutting at the extension.
                            if (countzip == 1)
                            {
                                destination_temp = destination_temp.Substring(0, i) + "_" + countzip.ToString() + ".ofl";
                                countzip++;
                            }
                            else
                            {
                                i = destination_temp.LastIndexOf("_");
                                if (i > 0)
                                {
                                    destination_temp = destination_temp.Substring(0, i) + "_" + countzip.ToString() + ".ofl";
                                    countzip++;
                                }
                                else
                                {
                                    i = destination_temp.LastIndexOf(".");
                                    if (i > 0)
                                    {
                                        destination_temp = destination_temp.Substring(0, i) + "_" + countzip.ToString() + ".ofl";
                                        countzip++;
                                    }
                                }
                            }
                        }
                    }
                }
                using (ZipFile zip = new ZipFile(destination_temp))
                {
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Zip64Option.AsNecessary;
                    // The sidecar extension follows the item format: .taskprop for .task, .vcfprop
                    // for .vcf and .attendee for anything else.
                    if (AttendeeeString.Length > 3)
                    {
                        try
                        {
                            if (mailformat == ".task")
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + ".taskprop", AttendeeeString);
                                }
                                catch (System.Exception e)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item.taskprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-taskprop");
                                }
                            }
                            else if (mailformat == ".vcf")
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + ".vcfprop", AttendeeeString);
                                }
                                catch (System.Exception e)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item.vcfprop", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-vcfprop");
                                }
                            }
                            else
                            {
                                try
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + ".attendee", AttendeeeString);
                                }
                                catch (System.Exception e)
                                {
                                    zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item.attendee", AttendeeeString);
                                    Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-Extra Item.attendee");
                                }
                            }
                        }
                        catch (System.Exception e)
                        {
                        }
                    }



                    try
                    {
                        // Same main-entry, "-Extra Item" and Guid_hash handling as in
                        // writemailbytearray_original.
                        zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + mailformat, content);
                        if (itemid.Length > 10)
                        {
                            try
                            {
                                Guid_hash.Add(folderpath + "/" + subjectname + "-" + infold + mailformat, itemid);
                            }
                            catch (Exception e) { }
                        }
                    }
                    catch (System.Exception e)
                    {
                        try
                        {
                            zip.AddEntry(folderpath + "/" + subjectname + "-" + infold + "-Extra Item" + mailformat, content);
                            Write_trace("Error in updating Zip with extra item" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + "-Extra Item" + mailformat);
                        }
                        catch (System.Exception e1)
                        {
                            // Rethrowing skips Save, so the item and any sidecar added above are
                            // not written, and Totalitems is not raised.
                            throw;
                        }
                    }

                    zip.Save();
                    zipcount = 0;
                    // Totalitems counts only items whose archive was saved.
                    Totalitems++;
                }
            }
            catch (System.Exception e)
            {
                Write_trace("Error in updating Zip" + e.ToString() + " Path" + folderpath + "/" + subjectname + "-" + infold + mailformat);
            }
        }

    }
}
