/*
 * Walks an Exchange folder tree and exports its items to files under a destination path. Each
 * folder is read in pages of 100 through FindItems, and each page is bound again in one batched
 * BindToItems call to get MIME content. Each item is then handed, by its lowercased class, to a
 * per-type exporter or written as .eml, and batches that throw or report Error go to
 * Exportonbatchfailure with the page's start offset. The journal variant adds an IPM.Activity
 * route and recurses into itself, while the task and note variants route the same classes and both
 * descend through recursiveExporttaskITEM. All three share the static nErrorcount, compared with
 * nCount before each page, and report the latest failure through the error reference.
 */
using System;
using System.Linq;
using System.Xml;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Exports one folder's items, then every subfolder through this same method, using
        /// parentfoler as the folder path under destination. error ends up holding the message of
        /// the most recent failure. An exception from FindItems or FindFolders ends this folder's
        /// export with only a trace; it is not counted.
        /// </summary>
        private static void recursiveExporttaskITEM(ref ExchangeService service, Folder folder, string destination, string parentfoler, ref string error)
        {
            try
            {
                Write_trace("Entered recursiveExporttaskITEM for folder " + parentfoler);
                // Pages hold up to 100 items. j keeps the offset at which the current page began
                // (0, then 100, 200 and so on), and that value is what Exportonbatchfailure
                // receives.
                var view = new ItemView(100);
                int j = 0;
                FindItemsResults<Item> folderResults=null;
                do
                {
                    // Once the shared error count reaches nCount, no further page is fetched here.
                    // The subfolder walk below still runs, but every folder it visits stops at
                    // this same check before reading items.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExporttaskITEM");
                        break;
                    }
                        
                    // FindItems returns only summary properties, which is why the page is bound
                    // again below with a property set that includes MimeContent.
                    folderResults  =  folder.FindItems(view);
                    // An empty folder leaves the loop before any bind; its subfolders are still
                    // visited.
                    if (folderResults.TotalCount <= 0)
                        break;
                    

                    var propset = new PropertySet(
                        ItemSchema.ItemClass,
                        ItemSchema.MimeContent,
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
                        ItemSchema.Importance,
                        ItemSchema.Id);
                    ServiceResponseCollection<GetItemResponse> items = null;
                    try
                    {
                        // All ids of the page are fetched in one batched call. If the call throws,
                        // items stays null and the whole page goes to Exportonbatchfailure
                        // instead.
                        items = service.BindToItems(
                            folderResults.Select(item => item.Id),
                            propset);
                    }
                    catch (Exception exp)
                    {

                        Write_trace("batch item response failed" + exp.ToString());
                    }

                    if (items == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        Exportonbatchfailure(ref service, ref folder, j, destination, parentfoler, ref error);
                    }
                    else
                    {
                        // Success and Warning batches are walked response by response. A response
                        // without an item throws when its class is read, and the per-item catch
                        // below records and counts it.
                        if (items.OverallResult == ServiceResult.Success || items.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in items)
                            {
                                try
                                {
                                    var item = response.Item;

                                    string strItemtye = item.ItemClass;
                                    // Classes are matched case-insensitively by containment, in
                                    // this order. IPM.TaskRequest contains "ipm.task" and so goes
                                    // to Exportindividualtask. IPM.Activity has no branch here and
                                    // falls to the generic .eml writer.
                                    if (strItemtye.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, item, ref propset, destination, parentfoler, ref error);
                                    }

                                    else if (strItemtye.ToLower().Contains("ipm.appointment"))
                                        Exportindividualappointment(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.contact"))
                                        Exportindividualcontact(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.task"))
                                        Exportindividualtask(ref service, item, ref propset, destination, parentfoler, ref error);


                                    else if (strItemtye.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        // Meeting requests, responses and cancellations go to
                                        // Exportindividualmeeting with their full class. A failure
                                        // there is recorded, counted and traced.
                                        Write_trace("Entered ipm.schedule.meeting RecursiveTask");
                                        try
                                        {
                                            Exportindividualmeeting(ref service, item, ref propset, destination, parentfoler,
                                                strItemtye, ref error);
                                          
                                        }
                                        catch (Exception exp)
                                        {
                                            error = exp.Message;
                                            CheckForErrors(exp.Message);
                                            Write_trace("unknown item");
                                        }
                                    }

                                    else
                                    {
                                        try
                                        {
                                            // Any other class is written as .eml. The name passed
                                            // is the subject, or No Subject when it is null,
                                            // followed by the lowercased class; subject Hi with
                                            // class IPM.Post gives "Hiipm.post".
                                            Write_trace("unknown item class " + strItemtye.ToLower());
                                            // This cast throws for items that are not
                                            // EmailMessage. The catch then retries with the same
                                            // properties read through the base Item.
                                            EmailMessage email1 = (EmailMessage) item;
                                            if (email1.Subject == null)
                                                writemailbytearray(email1.MimeContent.Content,
                                                    "No Subject" + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            else
                                                writemailbytearray(email1.MimeContent.Content,
                                                    email1.Subject + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                        }
                                        catch (Exception exp)
                                        {

                                            // error always takes the cast failure's message, but
                                            // the count rises only if this fallback write fails
                                            // too.
                                            try
                                            {
                                                if (item.Subject == null)
                                                    writemailbytearray(item.MimeContent.Content,
                                                        "No Subject" + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                else
                                                    writemailbytearray(item.MimeContent.Content,
                                                        item.Subject + strItemtye.ToLower(), ".eml", destination, parentfoler,"", item.Id.UniqueId);

                                              

                                            }
                                            catch (Exception)
                                            {
                                                CheckForErrors(exp.Message);
                                            }
                                            error=exp.Message;
                                        }
                                       

                                    }
                                }
                                catch (Exception exp)
                                {
                                    // Any other failure for one item is printed, recorded and
                                    // counted, and the loop moves on to the next response.
                                    Console.WriteLine("Exception while getting a message: {0}", exp.Message);
                                    error = exp.Message;
                                    CheckForErrors(exp.Message);
                                }
                            }
                        }

                        // An Error result sends the whole page, starting at offset j, to
                        // Exportonbatchfailure.
                        if (items.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folder, j, destination, parentfoler, ref error);
                        }
                    }
                    
                    // The offset moves by the number of items actually returned, and paging goes
                    // on while the server reports more.
                    view.Offset += folderResults.Items.Count;
                    j = view.Offset;
                    Write_trace("offset movement " + j);
                } while (folderResults.MoreAvailable);
                // A FolderView of Int32.MaxValue asks for all direct child folders in a single
                // call.
                foreach (Folder childFolder in
                folder.FindFolders(new FolderView(Int32.MaxValue)))
                {
                    try
                    {

                        // The slash is appended once and stays on parentfoler for later siblings;
                        // "Tasks" with child "Sub" gives "Tasks/Sub".
                        if (!parentfoler.EndsWith("/"))
                            parentfoler += "/";
                        var foldername = parentfoler + childFolder.DisplayName;
                        string strFolderClassName = "";
                        try
                        {
                            // A folder with no class throws here, leaving the empty string. That
                            // empty string, like any class of one character or less, becomes
                            // IPF.Note.
                            strFolderClassName = childFolder.FolderClass.ToString();
                        }
                        catch (Exception exp)
                        {
                            Write_trace("error in FolderClass " + exp.ToString());
                        }
                        if (strFolderClassName.Length <= 1)
                            strFolderClassName = "IPF.Note";
                        // The child's class is written before its items are exported. A failure
                        // inside one child is traced, and the next sibling is still exported.
                        write_todestination(destination, foldername, strFolderClassName);
                        Write_trace("Entered backup mails for folder" + foldername);
                        recursiveExporttaskITEM(ref service, childFolder, destination, foldername, ref error);
                    }
                    catch (Exception e)
                    {
                        Write_trace("Error in recursive subfolder task ::"+ e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Write_trace("Error " + e.ToString());
                
            }
        }
  
         /// <summary>
         /// Uses the same paging, batching and item routing as recursiveExporttaskITEM. Its
         /// subfolders, however, are handed to recursiveExporttaskITEM, so only the folder passed
         /// in is processed by this method.
         /// </summary>
         private static void recursiveExportNoteITEM(ref ExchangeService service, Folder folder, string destination, string parentfoler, ref string error)
        {
            try
            {
                Write_trace("Entered recursiveExporttaskITEM for folder "  + parentfoler);
                var view = new ItemView(100);
                int j = 0;
                FindItemsResults<Item> results=null;
                do
                {
                    // The same limit check as the task export: once nErrorcount reaches nCount, no
                    // page is read from this folder.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExporttaskITEM");
                        break;
                    }
                    // Pages of 100 items; j stays at the start offset of the page being processed
                    // and is what a failed batch reports.
                    results= folder.FindItems(view);
                    if (results.TotalCount <= 0)
                        break;
                    

                    var propset = new PropertySet(
                        ItemSchema.ItemClass,
                        ItemSchema.MimeContent,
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
                        ItemSchema.Importance,
                        ItemSchema.Id);
                    ServiceResponseCollection<GetItemResponse> items = null;
                    try
                    {
                        // One batched bind per page. A throw leaves items null, and the page goes
                        // to Exportonbatchfailure with offset j.
                        items = service.BindToItems(
                            results.Select(item => item.Id),
                            propset);
                    }
                    catch (Exception exp)
                    {

                        Write_trace("batch item response failed" + exp.ToString());
                    }

                    if (items == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        Exportonbatchfailure(ref service, ref folder, j, destination, parentfoler, ref error);
                    }
                    else
                    {
                        // Warning batches are walked like Success ones; a response whose item
                        // cannot be read ends in the per-item catch and is counted.
                        if (items.OverallResult == ServiceResult.Success || items.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in items)
                            {
                                try
                                {
                                    var item = response.Item;

                                    string strItemtye = item.ItemClass;
                                    // Sticky notes match first. As in the task export,
                                    // IPM.Activity has no branch here and reaches the generic .eml
                                    // writer.
                                    if (strItemtye.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, item, ref propset, destination, parentfoler, ref error);

                                    }

                                    else if (strItemtye.ToLower().Contains("ipm.appointment"))
                                        Exportindividualappointment(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.contact"))
                                        Exportindividualcontact(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.task"))
                                        Exportindividualtask(ref service, item, ref propset, destination, parentfoler, ref error);


                                    else if (strItemtye.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        Write_trace("Entered ipm.schedule.meeting RecursiveTask");
                                        try
                                        {
                                            Exportindividualmeeting(ref service, item, ref propset, destination, parentfoler,
                                                strItemtye, ref error);
                                          
                                        }
                                        catch (Exception exp)
                                        {
                                            error = exp.Message;
                                            CheckForErrors(exp.Message);
                                            Write_trace("unknown item");
                                        }
                                    }

                                    else
                                    {
                                        try
                                        {
                                            Write_trace("unknown item class " + strItemtye.ToLower());
                                            // Non-EmailMessage items throw on this cast and are
                                            // retried through the base Item with the same
                                            // subject-plus-class name.
                                            EmailMessage email1 = (EmailMessage) item;
                                            if (email1.Subject == null)
                                                writemailbytearray(email1.MimeContent.Content,
                                                    "No Subject" + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            else
                                                writemailbytearray(email1.MimeContent.Content,
                                                    email1.Subject + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                        }
                                        catch (Exception exp)
                                        {

                                            try
                                            {
                                                // Here error takes the cast failure's message
                                                // whether or not the fallback write succeeds. Only a
                                                // failed fallback raises the count.
                                                if (item.Subject == null)
                                                    writemailbytearray(item.MimeContent.Content,
                                                        "No Subject" + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                else
                                                    writemailbytearray(item.MimeContent.Content,
                                                        item.Subject + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                error=exp.Message;
                                            }
                                            catch (Exception)
                                            {
                                                CheckForErrors(exp.Message);
                                                error=exp.Message;
                                            }
                                        }
                                       

                                    }
                                }
                                catch (Exception exp)
                                {
                                    Console.WriteLine("Exception while getting a message: {0}", exp.Message);
                                    error = exp.Message;
                                    CheckForErrors(exp.Message);
                                }
                            }
                        }

                        // An Error result hands the whole page at offset j to
                        // Exportonbatchfailure.
                        if (items.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folder, j, destination, parentfoler, ref error);
                        }
                    }
                    
                    // The loop goes on while the server reports more items, stepping the offset by
                    // the number returned.
                    view.Offset += results.Items.Count;
                    j = view.Offset;
                    Write_trace("offset movement " + j);
                } while (results.MoreAvailable);
                foreach (Folder childFolder in
                folder.FindFolders(new FolderView(Int32.MaxValue)))
                {
                    try
                    {

                        // The trailing slash is added once and kept for later siblings.
                        if (!parentfoler.EndsWith("/"))
                            parentfoler += "/";
                        var foldername = parentfoler + childFolder.DisplayName;
                        string strFolderClassName = "";
                        try
                        {
                            // A missing folder class throws here, and the empty result is replaced
                            // by IPF.Note.
                            strFolderClassName = childFolder.FolderClass.ToString();
                        }
                        catch (Exception exp)
                        {
                            Write_trace("error in FolderClass " + exp.ToString());
                        }
                        if (strFolderClassName.Length <= 1)
                            strFolderClassName = "IPF.Note";
                        write_todestination(destination, foldername, strFolderClassName);
                        Write_trace("Entered backup mails for folder" + foldername);
                        // Each child is exported by recursiveExporttaskITEM, which then walks the
                        // rest of that subtree itself.
                        recursiveExporttaskITEM(ref service, childFolder, destination, foldername, ref error);
                    }
                    catch (Exception e)
                    {
                        Write_trace("Error in recursive subfolder task ::"+ e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                Write_trace("Error " + e.ToString());
                
            }
        }
         /// <summary>
         /// Follows the same flow as the task export, plus a branch that sends IPM.Activity items
         /// to Exportindividualjournal. It recurses into itself for every subfolder, so journal
         /// items get that route at every depth.
         /// </summary>
         private static void recursiveExportJournalITEM(ref ExchangeService service, Folder folder, string destination, string parentfoler, ref string error)
        {
            try
            {
                Write_trace("Entered recursiveExporttaskITEM for folder " + parentfoler);
                var view = new ItemView(100);
                int j = 0;
                FindItemsResults<Item> results=null;
                do
                {
                    // Stops reading pages from this folder once nErrorcount has reached nCount.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking recursiveExporttaskITEM");
                        break;
                    }
                    results = folder.FindItems(view);
                    // An empty folder skips binding, and its subfolders are still visited.
                    if (results.TotalCount <= 0)
                        break;
                    

                    var propset = new PropertySet(
                        ItemSchema.ItemClass,
                        ItemSchema.MimeContent,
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
                        ItemSchema.Importance,
                        ItemSchema.Id);
                    ServiceResponseCollection<GetItemResponse> items = null;
                    try
                    {
                        // One batched bind for the whole page. A throw leaves items null, and the
                        // page is retried through Exportonbatchfailure from offset j.
                        items = service.BindToItems(
                            results.Select(item => item.Id),
                            propset);
                    }
                    catch (Exception exp)
                    {

                        Write_trace("batch item response failed" + exp.ToString());
                    }

                    if (items == null)
                    {
                        Write_trace("Enetred batchfailure update");
                        Exportonbatchfailure(ref service, ref folder, j, destination, parentfoler, ref error);
                    }
                    else
                    {
                        if (items.OverallResult == ServiceResult.Success || items.OverallResult == ServiceResult.Warning)
                        {
                            foreach (GetItemResponse response in items)
                            {
                                try
                                {
                                    var item = response.Item;

                                    string strItemtye = item.ItemClass;
                                    // The activity test sits after the task test, so a class
                                    // containing both strings would go to the task exporter. A
                                    // plain IPM.Activity reaches Exportindividualjournal.
                                    if (strItemtye.ToLower().Contains("ipm.stickynote"))
                                    {
                                        Exportindividualnotes(ref service, item, ref propset, destination, parentfoler, ref error);
                                    }

                                    else if (strItemtye.ToLower().Contains("ipm.appointment"))
                                        Exportindividualappointment(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.contact"))
                                        Exportindividualcontact(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.task"))
                                        Exportindividualtask(ref service, item, ref propset, destination, parentfoler, ref error);
                                    else if (strItemtye.ToLower().Contains("ipm.activity"))
                                        Exportindividualjournal(ref service, item, ref propset, destination, parentfoler, ref error);


                                    else if (strItemtye.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        // Meeting-related classes keep their full class name for
                                        // Exportindividualmeeting; a failure there is recorded and
                                        // counted.
                                        Write_trace("Entered ipm.schedule.meeting RecursiveTask");
                                        try
                                        {
                                            Exportindividualmeeting(ref service, item, ref propset, destination, parentfoler,
                                                strItemtye, ref error);
                                          
                                        }
                                        catch (Exception exp)
                                        {
                                            error = exp.Message;
                                            CheckForErrors(exp.Message);
                                            Write_trace("unknown item");
                                        }
                                    }

                                    else
                                    {
                                        try
                                        {
                                            // Remaining classes are written as .eml, named by
                                            // subject, or No Subject, plus the lowercased class.
                                            Write_trace("unknown item class " + strItemtye.ToLower());
                                            EmailMessage email1 = (EmailMessage) item;
                                            if (email1.Subject == null)
                                                writemailbytearray(email1.MimeContent.Content,
                                                    "No Subject" + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                            else
                                                writemailbytearray(email1.MimeContent.Content,
                                                    email1.Subject + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                        }
                                        catch (Exception exp)
                                        {

                                            try
                                            {
                                                // The fallback through Item covers non-email types.
                                                // error is set either way, and the count rises only
                                                // if this write fails too.
                                                if (item.Subject == null)
                                                    writemailbytearray(item.MimeContent.Content,
                                                        "No Subject" + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);
                                                else
                                                    writemailbytearray(item.MimeContent.Content,
                                                        item.Subject + strItemtye.ToLower(), ".eml", destination, parentfoler, "", item.Id.UniqueId);


                                            }
                                            catch (Exception)
                                            {
                                                CheckForErrors(exp.Message);
                                            }
                                            error = exp.Message;

                                           
                                        }
                                        

                                    }
                                }
                                catch (Exception exp)
                                {
                                    // Any other per-item failure is printed, recorded and counted
                                    // before the next response.
                                    Console.WriteLine("Exception while getting a message: {0}", exp.Message);
                                    error = exp.Message;
                                    CheckForErrors(exp.Message);
                                }
                            }
                        }

                        // An Error batch result sends the page at offset j to
                        // Exportonbatchfailure.
                        if (items.OverallResult == ServiceResult.Error)
                        {
                            Exportonbatchfailure(ref service, ref folder, j, destination, parentfoler, ref error);
                        }
                    }
                    
                    // The offset advances by the items returned; the loop ends when the server
                    // reports no more.
                    view.Offset += results.Items.Count;
                    j = view.Offset;
                    Write_trace("offset movement " + j);
                } while (results.MoreAvailable);
                // All direct child folders are requested at once.
                foreach (Folder childFolder in
                folder.FindFolders(new FolderView(Int32.MaxValue)))
                {
                    try
                    {

                        if (!parentfoler.EndsWith("/"))
                            parentfoler += "/";
                        var foldername = parentfoler + childFolder.DisplayName;
                        string strFolderClassName = "";
                        try
                        {
                            // A folder with no class throws here, and an empty or one-character
                            // class becomes IPF.Note.
                            strFolderClassName = childFolder.FolderClass.ToString();
                        }
                        catch (Exception exp)
                        {
                            Write_trace("error in FolderClass " + exp.ToString());
                        }
                        if (strFolderClassName.Length <= 1)
                            strFolderClassName = "IPF.Note";
                        write_todestination(destination, foldername, strFolderClassName);
                        Write_trace("Entered backup mails for folder" + foldername);
                        // Recursion stays in the journal export, so the activity route applies
                        // throughout the subtree.
                        recursiveExportJournalITEM(ref service, childFolder, destination, foldername, ref error);
                    }
                    catch (Exception e)
                    {
                        Write_trace("Error in recursive subfolder task ::"+ e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                // A FindItems or FindFolders failure ends this folder with a trace only;
                // nErrorcount is not raised.
                Write_trace("Error " + e.ToString());
                
            }
        }
    }
   
}
