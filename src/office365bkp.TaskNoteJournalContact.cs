/*
 * Backs up the tasks, notes, journal and contacts folders of an Exchange mailbox through the EWS
 * managed API, writing each item's MIME content to a destination. The four methods share one
 * shape: read a folder's items 100 at a time, bind each page in one batch call, route each item by
 * its lowercased item class to a per-type exporter, and save anything unrecognised as an .eml
 * file. After that, each method walks the direct subfolders and hands each one to a recursive
 * exporter. The static counters nErrorcount and nCount stop paging in every method, and the ref
 * string error carries the latest caught exception message back to the caller.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using System.Security.Cryptography.X509Certificates;
using office365lib;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Diagnostics.Eventing;
using System.Linq;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Exports every item in a tasks folder, then its subfolders. Failures for single items go
        /// into error. Any other exception inside the outer try is caught at the end and only
        /// traced, so this method never throws to its caller.
        /// </summary>
        private static void ExporttaskITEM(ref ExchangeService service, string destination, ref Folder folder, ref string error)
        {
            try
            {
                // Rebinds the folder by id, and this copy supplies the display name and the
                // subfolder list below. Item paging itself runs on the folder object that was
                // passed in.
                Folder boundFolder = Folder.Bind(service, folder.Id);
                // Sets the page size to 100 items. Offset starts at 0 and moves forward after each
                // page by the number of items actually returned.
                ItemView iv = new ItemView(100);
                FindItemsResults<Item> results = null;
                // Holds the offset where the current page begins, which is what
                // Exportonbatchfailure receives when a batch fails. With 250 items, the pages
                // start at 0, 100 and 200, and nextOffset equals each of those while its page is
                // handled.
                int nextOffset = 0;
                do
                {
                    // Checked only before a page is fetched. Once nErrorcount reaches nCount, no
                    // further page is read from this folder, but the page already in progress is
                    // finished and the subfolder walk after the loop still runs.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExporttaskITEM");
                        break;
                    }
                    // Fetches up to 100 items starting at iv.Offset. These results supply the ids,
                    // and the properties are loaded by the batch bind below.
                    results = folder.FindItems(iv);
                    // An empty folder ends the loop here, before any bind, and control goes
                    // straight to the subfolder walk.
                    if (results.TotalCount <= 0)
                    {
                        break;
                    }
                    // Lists the properties loaded for every item in the page. MimeContent is what
                    // gets written out, ItemClass drives the routing below, and the task fields
                    // serve the task exporter. The same set is passed by ref to each per-item
                    // exporter.
                    PropertySet props = new PropertySet(ItemSchema.MimeContent,
                            ItemSchema.ItemClass,
                            ItemSchema.Subject,
                            TaskSchema.StartDate,
                            TaskSchema.Owner,
                            TaskSchema.Mileage,
                            ItemSchema.LastModifiedName,
                            TaskSchema.DueDate,
                            TaskSchema.TotalWork,
                            TaskSchema.PercentComplete,
                            TaskSchema.Owner,
                            ItemSchema.LastModifiedName,
                            TaskSchema.Mileage,
                            ItemSchema.ReminderDueBy,
                            ItemSchema.IsReminderSet,
                            ItemSchema.Importance);
                    ServiceResponseCollection<GetItemResponse> itemResponse = null;
                    try
                    {
                        // Loads all ids of the page in one BindToItems call. If the call itself
                        // throws, itemResponse stays null and the whole page goes to the fallback
                        // below.
                        itemResponse = service.BindToItems(results.Select(item => item.Id), props);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("batch update failed:" + ex.ToString());
                    }

                    // A null response means the batch call threw. The page is then handed to
                    // Exportonbatchfailure with its start offset and the folder's display name.
                    if (itemResponse == null)
                    {
                        Exportonbatchfailure(ref service, ref folder, nextOffset, destination, folder.DisplayName, ref error);
                    }
                    else
                    {

                        // Success and Warning are both handled item by item. Each response has its
                        // own try, so a failure on one item is caught there and the rest of the
                        // page is still exported.
                        if (itemResponse.OverallResult == ServiceResult.Success || itemResponse.OverallResult == ServiceResult.Warning)
                        {

                            foreach (GetItemResponse getItemResponse in itemResponse)
                            {
                                try
                                {
                                    Item item = getItemResponse.Item;
                                    // Routing tests substrings of the lowercased class, in order,
                                    // so derived classes follow their base class. For example,
                                    // "IPM.Task.Custom" becomes "ipm.task.custom" and reaches
                                    // Exportindividualtask, and a class containing
                                    // "ipm.stickynote" is matched before any later test.
                                    string itemclass = item.ItemClass;
                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if
                                        (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {

                                        // Meeting items get their own try, so a failure is traced
                                        // with the meeting label. The message still goes into
                                        // error and through CheckForErrors, as in the outer
                                        // per-item handler.
                                        try
                                        {
                                            Write_trace("Entered ipm.schedule.meeting in task");
                                            Exportindividualmeeting(ref service, item, ref props, destination, folder.DisplayName, itemclass, ref error);
                                        }
                                        catch (Exception ex)
                                        {
                                            error = ex.Message;
                                            CheckForErrors(ex.Message);
                                            Write_trace("Error in meeting " + ex.ToString());
                                        }

                                    }
                                    else
                                    {
                                        // Any other class is saved as raw MIME in an .eml file,
                                        // named after the subject, or "No Subject" when the
                                        // subject is null.
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        try
                                        {

                                            // The cast acts as a type test. If the item is not an
                                            // EmailMessage, it throws InvalidCastException, and
                                            // the catch below writes the same MIME content with
                                            // the lowercased item class added to the file name.
                                            EmailMessage em = (EmailMessage)item;
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject", ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, item.Subject, ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            // Names the file for an item that is not an email
                                            // message. A null subject with class "IPM.Post" gives
                                            // "No Subjectipm.post", and the subject "Plan" gives
                                            // "Plan ipm.post". If this write throws as well, the
                                            // outer per-item catch handles it.
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, (item.Subject + " " + itemclass.ToLower()), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            Write_trace("unknown item in exportTaskitem" + ex.ToString());

                                        }
                                    }
                                }

                                catch (Exception ex)
                                {
                                    // Catches any failure for a single item, prints it to the
                                    // console, stores the message in error (replacing any earlier
                                    // one) and passes it to CheckForErrors. The loop then
                                    // continues with the next response.
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    error = ex.Message;
                                    CheckForErrors(ex.Message);
                                }
                            }
                        }
                        // An Error overall result cannot occur together with Success or Warning.
                        // So each page is either walked item by item or handed whole to
                        // Exportonbatchfailure, never both.
                        if (itemResponse.OverallResult == ServiceResult.Error)
                        {



                            Exportonbatchfailure(ref service, ref folder, nextOffset, destination, folder.DisplayName, ref error);
                        }
                    }
                    // Advances by the number of items returned, so a short last page moves the
                    // offset exactly to the end. The loop repeats while the server reports more
                    // items.
                    iv.Offset += results.Items.Count;
                    nextOffset = iv.Offset;
                    Write_trace("offset movement " + nextOffset.ToString());
                } while (results.MoreAvailable);

                // FolderView(int.MaxValue) requests all direct child folders in one call. Deeper
                // levels are reached through the recursive exporter.
                IEnumerable<Folder> listFolders = boundFolder.FindFolders(new FolderView(int.MaxValue)).Folders;
                foreach (Folder subFolder in listFolders)
                {
                    // Each subfolder has its own try, so a failure in one is traced and the walk
                    // continues with the next sibling.
                    try
                    {
                        // Builds the destination path from the parent's display name, a slash and
                        // the child's name, e.g. "Tasks/Project A".
                        string taskpath = boundFolder.DisplayName + "/" + subFolder.DisplayName;
                        string foldertype = "";
                        try
                        {
                            // If FolderClass is null, ToString throws. The exception is traced and
                            // foldertype stays empty.
                            foldertype = subFolder.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        // An empty or one-character class is replaced by "IPF.Note" before
                        // write_todestination receives the path and class.
                        if (foldertype.Length <= 1)
                        {
                            foldertype = "IPF.Note";
                        }
                        write_todestination(destination, taskpath, foldertype);
                        Write_trace("Entered the backup mailbox folder " + taskpath);
                        // Subfolders of a tasks folder go to recursiveExporttaskITEM with the
                        // combined path, so their items are exported under that path.
                        recursiveExporttaskITEM(ref service, subFolder, destination, taskpath, ref error);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in subfolders task " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures from the rebind, paging or folder listing. Only a trace is
                // written here; error is not updated.
                Write_trace("Error " + ex.ToString());
            }
        }

        /// <summary>
        /// Exports a notes folder and its subfolders using the same page, bind and route sequence
        /// as the task export. It binds only MimeContent, ItemClass and Subject.
        /// </summary>
        private static void ExportNotesITEM(ref ExchangeService service, string destination, ref Folder folder, ref string error)
        {
            try
            {


                Folder boundFolder = Folder.Bind(service, folder.Id);
                ItemView iv = new ItemView(100);
                FindItemsResults<Item> results = null;
                int nextOffset = 0;
                do
                {
                    // The trace text here is the same as in the task export.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExporttaskITEM");
                        break;
                    }
                    // Pages through the folder object that was passed in. The rebound copy is used
                    // only for names and subfolders.
                    results = folder.FindItems(iv);
                    if (results.TotalCount <= 0)
                    {
                        break;
                    }
                    // No task fields are requested, so every per-item exporter called from this
                    // method gets a props set holding only MIME content, class and subject.
                    PropertySet props = new PropertySet(ItemSchema.MimeContent,
                            ItemSchema.ItemClass,
                            ItemSchema.Subject
                            );
                    ServiceResponseCollection<GetItemResponse> itemResponse = null;
                    try
                    {
                        // Binds the whole page at once. An exception leaves itemResponse null,
                        // which sends the page to Exportonbatchfailure.
                        itemResponse = service.BindToItems(results.Select(item => item.Id), props);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("batch update failed:" + ex.ToString());
                    }

                    if (itemResponse == null)
                    {
                        // nextOffset is still the start of the page just fetched, so the fallback
                        // covers exactly this page.
                        Exportonbatchfailure(ref service, ref folder, nextOffset, destination, folder.DisplayName, ref error);
                    }
                    else
                    {

                        if (itemResponse.OverallResult == ServiceResult.Success || itemResponse.OverallResult == ServiceResult.Warning)
                        {

                            foreach (GetItemResponse getItemResponse in itemResponse)
                            {
                                try
                                {
                                    Item item = getItemResponse.Item;
                                    string itemclass = item.ItemClass;

                                    // IPM.StickyNote is the Outlook note class, so ordinary notes
                                    // match this first test and go to Exportindividualnotes.
                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if
                                        (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task") || itemclass.ToLower().Contains("ipm.taskrequest"))
                                    {
                                        Exportindividualtask(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {

                                        try
                                        {
                                            Write_trace("Entered ipm.schedule.meeting in task");
                                            Exportindividualmeeting(ref service, item, ref props, destination, folder.DisplayName, itemclass, ref error);
                                        }
                                        catch (Exception ex)
                                        {
                                            error = ex.Message;
                                            CheckForErrors(ex.Message);
                                            Write_trace("Error in meeting " + ex.ToString());
                                        }
                                        
                                    }
                                    else
                                    {
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        try
                                        {

                                            // As in the task export, a failed cast moves the item
                                            // to the catch, which adds the class to the file name.
                                            EmailMessage em = (EmailMessage)item;
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject", ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, item.Subject, ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, (item.Subject + " " + itemclass.ToLower()), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            Write_trace("unknown item in exportTaskitem" + ex.ToString());

                                        }
                                    }
                                }

                                catch (Exception ex)
                                {
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    // Replaces any earlier message in error, so the caller sees
                                    // only the last failure from this folder.
                                    error = ex.Message;
                                    CheckForErrors(ex.Message);
                                }
                            }
                        }
                        // Sends a page with an Error overall result to the page-level fallback
                        // instead of reading single responses.
                        if (itemResponse.OverallResult == ServiceResult.Error)
                        {



                            Exportonbatchfailure(ref service, ref folder, nextOffset, destination, folder.DisplayName, ref error);
                        }
                    }
                    // Moves to the next page by the number of items actually returned.
                    iv.Offset += results.Items.Count;
                    nextOffset = iv.Offset;
                    Write_trace("offset movement " + nextOffset.ToString());
                } while (results.MoreAvailable);

                // Lists all direct subfolders of the rebound notes folder in one request.
                IEnumerable<Folder> listFolders = boundFolder.FindFolders(new FolderView(int.MaxValue)).Folders;
                foreach (Folder subFolder in listFolders)
                {
                    try
                    {
                        string taskpath = boundFolder.DisplayName + "/" + subFolder.DisplayName;
                        string foldertype = "";
                        try
                        {
                            foldertype = subFolder.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        // Uses the same "IPF.Note" default as the task export when the class is
                        // missing or one character long.
                        if (foldertype.Length <= 1)
                        {
                            foldertype = "IPF.Note";
                        }
                        write_todestination(destination, taskpath, foldertype);
                        Write_trace("Entered the backup mailbox folder " + taskpath);
                        // Subfolders of a notes folder go to recursiveExportNoteITEM.
                        recursiveExportNoteITEM(ref service, subFolder, destination, taskpath, ref error);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in subfolders task " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // The "Error Notes" label separates failures of this method from the task and
                // journal exports, which both trace "Error ".
                Write_trace("Error Notes" + ex.ToString());
            }
        }

        /// <summary>
        /// Exports a journal folder and its subfolders. It follows the notes export, except that
        /// routing also recognises "ipm.activity" items and its error-count trace names the journal
        /// export.
        /// </summary>
        private static void ExportJournalITEM(ref ExchangeService service, string destination, ref Folder folder, ref string error)
        {
            try
            {
                Folder boundFolder = Folder.Bind(service, folder.Id);
                ItemView iv = new ItemView(100);
                FindItemsResults<Item> results = null;
                int nextOffset = 0;
                do
                {
                    // Stops reading further pages once nErrorcount reaches nCount. The subfolder
                    // walk below still runs.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExportjournalITEM");
                        break;
                    }
                    results = folder.FindItems(iv);
                    if (results.TotalCount <= 0)
                    {
                        break;
                    }
                    // Binds MIME content, class and subject only. The journal exporter receives
                    // this same set through props.
                    PropertySet props = new PropertySet(ItemSchema.MimeContent,
                            ItemSchema.ItemClass,
                            ItemSchema.Subject
                            );
                    ServiceResponseCollection<GetItemResponse> itemResponse = null;
                    try
                    {
                        itemResponse = service.BindToItems(results.Select(item => item.Id), props);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("batch update failed:" + ex.ToString());
                    }

                    if (itemResponse == null)
                    {
                        Exportonbatchfailure(ref service, ref folder, nextOffset, destination, folder.DisplayName, ref error);
                    }
                    else
                    {

                        // Handles each response separately on Success or Warning, so a failure on
                        // one entry is caught without losing the rest of the page.
                        if (itemResponse.OverallResult == ServiceResult.Success || itemResponse.OverallResult == ServiceResult.Warning)
                        {

                            foreach (GetItemResponse getItemResponse in itemResponse)
                            {
                                try
                                {
                                    Item item = getItemResponse.Item;
                                    string itemclass = item.ItemClass;

                                    if (itemclass.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if
                                        (itemclass.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.activity"))
                                    {
                                        Exportindividualjournal(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                    }
                                    else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                    {

                                        // Keeps meeting failures apart with their own trace, while
                                        // still recording them in error and through
                                        // CheckForErrors.
                                        try
                                        {
                                            Write_trace("Entered ipm.schedule.meeting in task");
                                            Exportindividualmeeting(ref service, item, ref props, destination, folder.DisplayName, itemclass, ref error);
                                        }
                                        catch (Exception ex)
                                        {
                                            error = ex.Message;
                                            CheckForErrors(ex.Message);
                                            Write_trace("Error in meeting " + ex.ToString());
                                        }
                                        
                                    }
                                    else
                                    {
                                        Write_trace("unknown item class " + itemclass.ToLower());
                                        try
                                        {

                                            // The type-test cast again: items that are not email
                                            // messages get the class added to the file name in the
                                            // catch.
                                            EmailMessage em = (EmailMessage)item;
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject", ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);


                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, item.Subject, ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }

                                        }
                                        catch (Exception ex)
                                        {
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject" + itemclass.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, (item.Subject + " " + itemclass.ToLower()), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            Write_trace("unknown item in exportTaskitem" + ex.ToString());

                                        }
                                    }
                                }

                                catch (Exception ex)
                                {
                                    // Catches any single-item failure, records it in error and
                                    // CheckForErrors, and continues with the next response.
                                    Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                    error = ex.Message;
                                    CheckForErrors(ex.Message);
                                }
                            }
                        }
                        // Hands the whole page to Exportonbatchfailure at nextOffset when the
                        // batch result is Error.
                        if (itemResponse.OverallResult == ServiceResult.Error)
                        {



                            Exportonbatchfailure(ref service, ref folder, nextOffset, destination, folder.DisplayName, ref error);
                        }
                    }
                    // Advances the offset by the number of items on this page; nextOffset then
                    // becomes the start of the next page.
                    iv.Offset += results.Items.Count;
                    nextOffset = iv.Offset;
                    Write_trace("offset movement " + nextOffset.ToString());
                } while (results.MoreAvailable);

                // Requests every direct child folder of the journal folder in one call.
                IEnumerable<Folder> listFolders = boundFolder.FindFolders(new FolderView(int.MaxValue)).Folders;
                foreach (Folder subFolder in listFolders)
                {
                    try
                    {
                        string taskpath = boundFolder.DisplayName + "/" + subFolder.DisplayName;
                        string foldertype = "";
                        try
                        {
                            foldertype = subFolder.FolderClass.ToString();
                        }
                        catch (Exception ex)
                        {
                            Write_trace("error in FolderClass " + ex.ToString());
                        }
                        // Defaults a missing or one-character class to "IPF.Note".
                        if (foldertype.Length <= 1)
                        {
                            foldertype = "IPF.Note";
                        }
                        write_todestination(destination, taskpath, foldertype);
                        Write_trace("Entered the backup mailbox folder " + taskpath);
                        // Journal subfolders use recursiveExportNoteITEM, the same recursive
                        // exporter as the notes export.
                        recursiveExportNoteITEM(ref service, subFolder, destination, taskpath, ref error);
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in subfolders task " + ex.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Traces any failure outside the per-item and per-subfolder handlers and returns
                // normally.
                Write_trace("Error " + ex.ToString());
            }
        }
        /// <summary>
        /// Exports a contacts folder and its subfolders. Unlike the other three methods, it has no
        /// enclosing try, so exceptions from the rebind, paging or subfolder listing reach the
        /// caller. Per-item and per-subfolder failures are still caught.
        /// </summary>
        private static void ExportMIMEContact(ref ExchangeService service, string destination, ref Folder folder, ref string error)
        {
            Folder boundFolder = Folder.Bind(service, folder.Id);
            // Reads the name once from the rebound folder and uses it for Exportonbatchfailure.
            // Per-item exports use the DisplayName of the folder passed in.
            string foldername = boundFolder.DisplayName;

            ItemView iv = new ItemView(100);
            FindItemsResults<Item> results = null;
            int nextOffset = 0;
            do
            {
                // Gates each page on the error counters, as the other exports do.
                if (nErrorcount >= nCount)
                {
                    Write_trace("nErrorcount reached breaking ExportMIMEContact");
                    break;
                }
                results = folder.FindItems(iv);
                if (results.TotalCount <= 0)
                {
                    // An empty contacts folder is traced before the loop ends and the subfolder
                    // walk begins.
                    Write_trace("Contact folder no items break");
                    break;
                }
                // Only MimeContent, ItemClass and Subject are requested. The same set reaches
                // Exportindividualcontact through props.
                PropertySet props = new PropertySet(ItemSchema.MimeContent,
                        ItemSchema.ItemClass,
                        ItemSchema.Subject,
                        ItemSchema.Subject
                        );
                ServiceResponseCollection<GetItemResponse> itemResponse = null;
                try
                {
                    // Binds the page in one call. A thrown exception is traced and leaves
                    // itemResponse null.
                    itemResponse = service.BindToItems(results.Select(item => item.Id), props);
                }
                catch (Exception ex)
                {
                    Write_trace("batch update failure in contact " + ex.ToString());
                }

                if (itemResponse == null)
                {

                    // The batch call threw, so the page starting at nextOffset is exported by
                    // Exportonbatchfailure under foldername.
                    Exportonbatchfailure(ref service, ref folder, nextOffset, destination, foldername, ref error);
                }
                else
                {
                    if (itemResponse.OverallResult == ServiceResult.Success || itemResponse.OverallResult == ServiceResult.Warning)
                    {
                        foreach (GetItemResponse getItemResponse in itemResponse)
                        {
                            try
                            {
                                Item item = getItemResponse.Item;
                                string itemclass = item.ItemClass;
                                // Routing follows the same ordered substring tests as the other
                                // exports, but this method has no journal branch.
                                if (itemclass.ToLower().Contains("ipm.stickynote"))
                                {
                                    Exportindividualnotes(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                }
                                else if
                                    (itemclass.ToLower().Contains("ipm.appointment"))
                                {
                                    Exportindividualappointment(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.contact"))
                                {
                                    Exportindividualcontact(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.task"))
                                {
                                    Exportindividualtask(ref service, item, ref props, destination, folder.DisplayName, ref error);
                                }
                                else if (itemclass.ToLower().Contains("ipm.schedule.meeting"))
                                {
                                    // Here a meeting failure has no separate try and falls to the
                                    // per-item catch below.
                                    Exportindividualmeeting(ref service, item, ref props, destination, folder.DisplayName, itemclass, ref error);
                                }
                                else
                                {
                                    Write_trace("unknown item class " + itemclass.ToLower());
                                    try
                                    {

                                        EmailMessage em = (EmailMessage)item;
                                        // em is the same object as item after the cast, so this
                                        // tests the item's subject.
                                        if (em.Subject == null)
                                        {
                                            writemailbytearray(item.MimeContent.Content, "No Subject", ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                        }
                                        else
                                        {
                                            writemailbytearray(item.MimeContent.Content, item.Subject, ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // After a failed cast, the file name has a space before
                                        // the class: a null subject with "IPM.Post" gives "No
                                        // Subject ipm.post". The message goes to error, but this
                                        // path does not call CheckForErrors.
                                        if (item.Subject == null)
                                            writemailbytearray(item.MimeContent.Content, "No Subject " + itemclass.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);
                                        else
                                            writemailbytearray(item.MimeContent.Content, item.Subject + " " + itemclass.ToLower(), ".eml", destination, folder.DisplayName, "", item.Id.UniqueId);

                                        error = ex.Message;
                                        Write_trace("unknown item in ExportMIMEcontact" + ex.ToString());

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Catches any other single-item failure, including meeting errors,
                                // records it and moves on to the next response.
                                Console.WriteLine("Exception while getting a message: {0}", ex.Message);
                                error = ex.Message;
                                CheckForErrors(ex.Message);
                            }
                        }
                    }

                    // Sends the whole page to Exportonbatchfailure when the batch result is Error.
                    if (itemResponse.OverallResult == ServiceResult.Error)
                    {
                        Exportonbatchfailure(ref service, ref folder, nextOffset, destination, foldername, ref error);
                    }
                }
                // Advances by the number of items returned; paging continues while MoreAvailable
                // is true.
                iv.Offset += results.Items.Count;
                nextOffset = iv.Offset;
                Write_trace("offset movement " + nextOffset.ToString());
            } while (results.MoreAvailable);

            // Without an enclosing try, an exception from this listing ends the method and reaches
            // the caller.
            IEnumerable<Folder> listFolders = boundFolder.FindFolders(new FolderView(int.MaxValue)).Folders;
            foreach (Folder subFolder in listFolders)
            {
                // Each contact subfolder is handled in its own try, so one failure does not stop
                // the others.
                try
                {
                    string taskpath = boundFolder.DisplayName + "/" + subFolder.DisplayName;
                    string foldertype = "";
                    try
                    {
                        foldertype = subFolder.FolderClass.ToString();
                    }
                    catch (Exception ex)
                    {
                        Write_trace("error in FolderClass " + ex.ToString());
                    }
                    // Falls back to "IPF.Note" when FolderClass was missing or threw.
                    if (foldertype.Length <= 1)
                    {
                        foldertype = "IPF.Note";
                    }

                    write_todestination(destination, taskpath, foldertype);
                    Write_trace("Entered backup mails for folder" + taskpath);
                    // Contact subfolders are exported by recursiveExportMIMEContact with the
                    // combined parent/child path.
                    recursiveExportMIMEContact(ref service, subFolder, destination, taskpath, ref error);
                }
                catch (Exception ex)
                {
                    Write_trace("error in subfolders Contact " + ex.ToString());
                }
            }


        }




    }



}
