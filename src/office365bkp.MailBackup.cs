/*
 * Exports items from an Exchange Web Services mailbox folder into a backup destination, and cleans
 * up backup directories on disk. ExportMAIL pages through a folder 100 items at a time and loads
 * each page with one BindToItems call. It then picks an export routine for each item by matching
 * substrings of its lowercased item class. When the batch call throws or returns an overall Error,
 * Exportonbatchfailure reads the same page again at the saved offset and binds items one at a
 * time. Subfolders are then created with write_todestination and exported through
 * recursiveExportMAIL. Failures are recorded through the shared error reference, CheckForErrors
 * and Write_trace, and loops stop once nErrorcount reaches nCount.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Mime;
using System.IO;
using Microsoft.Exchange.WebServices.Data;
using Ionic.Zip;
using System.Threading;


namespace office365lib
{
   public partial class office365bkp
    {
        #region MailBackup
        /// <summary>
        /// Exports one task by binding it twice: first with first-class properties, to build an
        /// XML-like metadata string, and then with only MimeContent, to get the raw bytes. The
        /// bytes, subject, ".task" extension and metadata string are then handed to
        /// writemailbytearray together with the item's UniqueId.
        /// </summary>
        public static void Exportindividualtask(ref ExchangeService service, Item item, ref PropertySet props, string destination,string displayname, ref string error)
        {
            // Because props is passed by ref, the caller's property-set variable is replaced here
            // and again before the second bind. A caller that reuses props afterwards sees the
            // MimeContent-only set.
            props = new PropertySet(BasePropertySet.FirstClassProperties);
            
            // Any exception outside the per-field try blocks lands in the outer catch, such as a
            // failed bind, a throw while reading the subject, or a failed MIME write. That catch
            // stores the message in error, calls CheckForErrors, increments errornumber and writes
            // a trace, so the task is skipped as a whole.
            try
            {
                Task task = Task.Bind(service, item.Id, props);
                string PInfo = "";
                // PInfo is built as one string with a single root element and one child element
                // per task property, in the fixed order below.
                PInfo = "<root>" + "<startdate>";
                try
                {
                    // The startdate element is always emitted, and it is left empty when the task
                    // has no start date.
                    if (task.StartDate.HasValue)
                    {
                        // StartDate is a nullable DateTime, so after the HasValue check
                        // Convert.ToDateTime yields the date itself. It is appended with the
                        // default DateTime-to-string conversion, so its text depends on the
                        // current culture.
                        DateTime startDate = Convert.ToDateTime(task.StartDate);
                        PInfo += startDate;
                    } 
                     PInfo += "</startdate>";
                }
                catch (Exception e) { PInfo += "</startdate>";}
                try
                {
                    // Unlike startdate, the duedate element is emitted only when a due date is
                    // present. A task without one has no duedate element at all.
                    if (task.DueDate.HasValue)
                    {
                        PInfo += "<duedate>";
                        DateTime dueDate = Convert.ToDateTime(task.DueDate);
                        PInfo += dueDate + "</duedate>";

                    }
                }
                catch (Exception e) { PInfo += "</duedate>"; }
                // The subject is read outside any per-field try, so an exception here aborts the
                // whole task export through the outer catch.
                string subject = task.Subject;
                // SecurityElement.Escape replaces the XML-special characters <, >, &, " and '. For
                // a null subject it returns null, which concatenates as empty text, so the element
                // is written empty.
                PInfo += "<subject>" + System.Security.SecurityElement.Escape(subject) + "</subject>";
                // Each field follows the same pattern: the opening tag is appended inside the try,
                // and the catch appends only the closing tag. A property that throws after its tag
                // is opened still leaves a closed element, and the remaining fields are still
                // written.
                try
                {
                    PInfo += "<txtbody>";
                    // The body text goes through Base64Encode instead of Escape, unlike the other
                    // free-text fields.
                    string body =  Base64Encode(task.Body.ToString());
                    PInfo += body + "</txtbody>";
                }
                catch (Exception e) { PInfo += "</txtbody>"; }
                try
                {
                    PInfo += "<totalwork>";
                    string totalWork = task.TotalWork.ToString();
                    PInfo += totalWork + "</totalwork>";

                }
                catch (Exception e) { PInfo += "</totalwork>"; }
                try
                {
                    PInfo += "<Listcomp>";
                    string listWithComma = "";
                    // Each company name is escaped and prefixed with a semicolon. For example,
                    // ["A","B"] produces ";A;B", and an empty collection leaves the element empty.
                    var stringList = task.Companies;
                    if (stringList.Count > 0)
                    {
                        for (int i = 0; i < stringList.Count; i++)
                        {
                            listWithComma += ";" + System.Security.SecurityElement.Escape(stringList[i]);
                        }
                    }
                    PInfo += listWithComma + "</Listcomp>";
                }
                catch (Exception e) { PInfo += "</Listcomp>"; }
                try
                {
                    PInfo += "<CompleteDate>";
                    // CompleteDate is converted with ToString, so an unset nullable value yields
                    // an empty element rather than an exception.
                    string CompleteDate = task.CompleteDate.ToString();
                    PInfo += CompleteDate + "</CompleteDate>";

                }
                catch (Exception e) { PInfo += "</CompleteDate>"; }
                try
                {
                    PInfo += "<percentcomplete>";
                    string PercentComplete = task.PercentComplete.ToString();
                    PInfo += PercentComplete + "</percentcomplete>";

                }
                catch (Exception e) { PInfo += "</percentcomplete>"; }
                try
                {
                    // Owner, LastModifiedName, BillingInformation, Mileage, DisplayCc and
                    // DisplayTo are free text, so each is escaped. Numeric, boolean, enum and date
                    // fields are appended with plain ToString.
                    PInfo += "<owner>";
                    string Owner = task.Owner;
                    PInfo += System.Security.SecurityElement.Escape(Owner) + "</owner>";

                }
                catch (Exception e) { PInfo += "</owner>"; }
                try
                {
                    PInfo += "<teamtask>";
                    string isTeamTask = task.IsTeamTask.ToString();
                    PInfo += isTeamTask + "</teamtask>";

                }
                catch (Exception e) { PInfo += "</teamtask>"; }
                try
                {
                    PInfo += "<LastModifiedName>";
                    string LastModifiedName = task.LastModifiedName;
                    PInfo += System.Security.SecurityElement.Escape(LastModifiedName) + "</LastModifiedName>";

                }
                catch (Exception e) { PInfo += "</LastModifiedName>"; }
                try
                {
                    PInfo += "<Billing>";
                    string billingInformation = task.BillingInformation;
                    PInfo += System.Security.SecurityElement.Escape(billingInformation) + "</Billing>";

                }
                catch (Exception e) { PInfo += "</Billing>"; }
                try
                {
                    PInfo += "<Status>";
                    string Status = task.Status.ToString();
                    PInfo += Status + "</Status>";

                }
                catch (Exception e) { PInfo += "</Status>"; }
                try
                {
                    PInfo += "<Mileage>";
                    string Mileage = task.Mileage;
                    PInfo += System.Security.SecurityElement.Escape(Mileage) + "</Mileage>";

                }
                catch (Exception e)
                { PInfo += "</Mileage>"; }
                try
                {
                    PInfo += "<ReminderDueBy>";
                    string ReminderDueBy = task.ReminderDueBy.ToString();
                    PInfo += ReminderDueBy + "</ReminderDueBy>";

                }
                catch (Exception e) { PInfo += "</ReminderDueBy>"; }
                try
                {
                    PInfo += "<ReminderDueBy_minutes>";
                    string ReminderMinutesBeforeStart= task.ReminderMinutesBeforeStart.ToString();
                    PInfo += ReminderMinutesBeforeStart + "</ReminderDueBy_minutes>";

                }
                catch (Exception e) { PInfo += "</ReminderDueBy_minutes>"; }
                try
                {
                    PInfo += "<IsReminderSet>";
                    string IsReminderSet = task.IsReminderSet.ToString();
                    PInfo += IsReminderSet + "</IsReminderSet>";

                }
                catch (Exception e) { PInfo += "</IsReminderSet>"; }
                try
                {
                    PInfo += "<actualwork>";
                    string actualWork = task.ActualWork.ToString();
                    PInfo += actualWork + "</actualwork>";

                }
                catch (Exception e) { PInfo += "</actualwork>"; }
                try
                {
                    PInfo += "<DisplayCc>";
                    string display_Cc = task.DisplayCc;
                    PInfo += System.Security.SecurityElement.Escape(display_Cc) + "</DisplayCc>";

                }
                catch (Exception e) { PInfo += "</DisplayCc>"; }
                try
                {
                    PInfo += "<DisplayTo>";
                    string display_To = task.DisplayTo;
                    PInfo += System.Security.SecurityElement.Escape(display_To) + "</DisplayTo>";

                }
                catch (Exception e) { PInfo += "</DisplayTo>"; }
                // Recurrence-related elements are added only for a recurring task. Sensitivity is
                // read and written only inside this branch, so a non-recurring task has no
                // sensitivity element.
                Recurrence recurrence = task.Recurrence;
                if (recurrence != null)
                {
                    Sensitivity sensitivity = task.Sensitivity;
                    try
                    {
                        PInfo += "<recurrence.StartDate>";
                        string recurrenceStartDate = recurrence.StartDate.ToString();
                        PInfo += recurrenceStartDate + "</recurrence.StartDate>";

                    }
                    catch (Exception e) { PInfo += "</recurrence.StartDate>"; }
                    try
                    {
                        PInfo += "<recurrence.EndDate>";
                        string recurrenceEndDate = recurrence.EndDate.ToString();
                        PInfo += recurrenceEndDate + "</recurrence.EndDate>";

                    }
                    catch (Exception e) { PInfo += "</recurrence.EndDate>"; }
                    try
                    {
                        PInfo += "<recurrence.NumberOfOccurrences>";
                        // NumberOfOccurrences is nullable. A recurrence without a fixed count
                        // gives an empty element.
                        string numberOfOccurrences = recurrence.NumberOfOccurrences.ToString();
                        PInfo += numberOfOccurrences + "</recurrence.NumberOfOccurrences>";

                    }
                    catch (Exception e) { PInfo += "</recurrence.NumberOfOccurrences>"; }
                    try
                    {
                        PInfo += "<sensisitivity>";
                        PInfo += sensitivity.ToString() + "</sensisitivity>";

                    }
                    catch (Exception e)
                    { PInfo += "</sensisitivity>"; }
                }

                try
                {
                    PInfo += "<LastModifiedtime>";
                    string LastModifiedtime = task.LastModifiedTime.ToString();
                    PInfo += LastModifiedtime + "</LastModifiedtime>";

                }
                catch (Exception e) { PInfo += "</LastModifiedtime>"; }
                try
                {
                    PInfo += "<LastModifiedName>";
                    string LastModifiedName = task.LastModifiedName.ToString();
                    PInfo += System.Security.SecurityElement.Escape(LastModifiedName) + "</LastModifiedName>";

                }
                catch (Exception e) { PInfo += "</LastModifiedName>"; }
                try
                {
                    PInfo += "<totalwork>"; 
                    string totalwork  = task.TotalWork.ToString();
                    PInfo += totalwork + "</totalwork>";
                }
                catch (Exception e) { PInfo += "</totalwork>"; }
                try
                {
                    PInfo += "<importance>";
                    string importance = task.Importance.ToString();
                    PInfo += importance + "</importance>";
                }
                catch (Exception e) { PInfo += "</importance>"; }
                // The root element is closed last. Any element added after this point would fall
                // outside the root.
                PInfo += "</root>";
                props = new PropertySet(ItemSchema.MimeContent);
                // The second bind fetches only the MIME content, which is the payload actually
                // written out. The metadata string travels beside it as a separate argument.
                Task taskMimeContent = Task.Bind(service, item.Id, props);
                // The file name falls back to "No Subject" based on the subject of the item passed
                // in, not the bound task.
                if (item.Subject == null)
                {
                    writemailbytearray(taskMimeContent.MimeContent.Content, "No Subject", ".task", destination, displayname, PInfo, item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(taskMimeContent.MimeContent.Content, item.Subject, ".task", destination, displayname, PInfo, item.Id.UniqueId);
                }
            }
            catch (Exception e){ error = e.Message; CheckForErrors(e.Message); errornumber++; Write_trace("Error in task bind "+e.ToString()); }
        }
        /// <summary>
        /// Writes a contact's MIME content as a ".vcf" export. It uses the item as given, so
        /// MimeContent must already be loaded on it. Failures are only traced: error is not set and
        /// CheckForErrors is not called.
        /// </summary>
        public static void Exportindividualcontact1(ref ExchangeService service, Item item, ref PropertySet props, string destination,string displayname)
        {
            try
            {
                // A direct cast, so an item that is not a Contact throws InvalidCastException.
                // That exception goes to the trace-only catch.
                Contact contact = (Contact)item;
                if (item.Subject == null)
                {
                    writemailbytearray(contact.MimeContent.Content, "No Subject", ".vcf", destination, displayname, "", item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(contact.MimeContent.Content, item.Subject, ".vcf", destination, displayname, "", item.Id.UniqueId);
                }
            }
            catch(Exception e){ Write_trace("Error " + e.ToString()); }           
        }
        /// <summary>
        /// Fallback used by ExportMAIL when a batch bind fails. It fetches the same page of up to
        /// 100 items again, starting at offset, and exports each one with its own bind. A failure
        /// then affects only that one item and not the whole page.
        /// </summary>
        public static void Exportonbatchfailure(ref ExchangeService service,ref Folder folder,int offset,string destination_folder,string folderpath,ref string error)
        {
            try {
                Write_trace("Enter of Exportonbatchfailure:: ");
                Write_trace("offset value from start " + offset.ToString());
                // The page size matches ExportMAIL's view, and OffsetBasePoint.Beginning counts
                // from the start of the folder. For example, offset 200 reads items 200 to 299,
                // the same page whose batch bind failed.
                var view = new ItemView(100, offset, OffsetBasePoint.Beginning);
                FindItemsResults<Item> items = folder.FindItems(view);
                PropertySet props = null;

                foreach (var item in items)
                {
                        // The shared error counter is checked before each item, so once
                        // nErrorcount reaches nCount the rest of the page is skipped.
                        if (nErrorcount >= nCount)
                        {
                            break;
                        }
                        try
                        {
                    var contype = item.ItemClass;
                    // Branches are tested in order with substring matching. Because "ipm.task"
                    // also matches "ipm.taskrequest", task requests take the task path here.
                    if (contype.ToLower().Contains("ipm.stickynote"))
                    {
                            try
                            {
                                // The note exporter receives a property set that includes Id. Its
                                // failures are reported here as well as in the per-item catch
                                // below.
                                props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass, ItemSchema.Id);
                                Exportindividualnotes(ref service, item, ref props, destination_folder, folderpath, ref error);
                            }
                            catch (Exception e)
                            {
                                error = e.Message;
                                CheckForErrors(e.Message);
                                Write_trace("Single item failure " + e.ToString());
                            }
                    }                    
                    else if (contype.ToLower().Contains("ipm.appointment"))
                    {
                        Exportindividualappointment(ref service, item, ref props, destination_folder, folderpath, ref error);
                    }
                    else if (contype.ToLower().Contains("ipm.contact"))
                    {
                        // Exportindividualcontact receives this set by ref along with the item.
                        props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                        Contact.Bind(service, item.Id, props);
                        Exportindividualcontact(ref service, item, ref props, destination_folder, folderpath, ref error);
                    }
                    else if (contype.ToLower().Contains("ipm.task"))
                    {
                        Exportindividualtask(ref service, item, ref props, destination_folder, folderpath, ref error);
                    }
                    else
                    {
                        // Any item class not matched above is bound as an EmailMessage with MIME,
                        // subject and class, and written with the ".eml" extension. A bind failure
                        // here is recorded without stopping the loop.
                        try
                        {
                            props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                            var message = EmailMessage.Bind(service, item.Id, props);
                            if (message.Subject == null)
                            {
                                writemailbytearray(message.MimeContent.Content, "No Subject", ".eml", destination_folder, folderpath, "", item.Id.UniqueId);
                            }
                            else
                            {
                                writemailbytearray(message.MimeContent.Content, message.Subject, ".eml", destination_folder, folderpath, "", item.Id.UniqueId);
                            }
                        }
                        catch (Exception e){ error = e.Message; CheckForErrors(e.Message); Write_trace("unknown item error in exportbatchfailure" + e.ToString()); }
                        }
                        }
                        catch (Exception e)
                        { error = e.Message; CheckForErrors(e.Message); Write_trace("Single item failure in Exportonbatchfailure " + e.ToString()); }
                }
            }
            catch (Exception e) { error = e.Message; CheckForErrors(e.Message); Write_trace("Error in Exportonbatchfailure " + e.ToString()); }
        }

        /// <summary>
        /// Exports one page of up to 100 items starting at offset, binding each item on its own.
        /// Compared with Exportonbatchfailure, it separates task requests from tasks, adds routes
        /// for mail and meeting messages, and sends every other class to extramail.
        /// </summary>
        public static void Exportonsingleitem(ref ExchangeService service, ref Folder folder, int offset, string destination_folder, string folderpath, ref string error)
        {
            try
            {
                Write_trace("Enter of Exportonbatchfailure:: ");
                Write_trace("offset value from start " + offset.ToString());
                var view = new ItemView(100, offset, OffsetBasePoint.Beginning);
                FindItemsResults<Item> items = folder.FindItems(view);
                PropertySet props = null;

                foreach (var item in items)
                {
                    // Processing stops for the remaining items once nErrorcount reaches nCount.
                    if (nErrorcount >= nCount)
                    {
                        break;
                    }
                    try
                    {
                        var contype = item.ItemClass;
                        if (contype.ToLower().Contains("ipm.stickynote"))
                        {
                            try
                            {
                                props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass, ItemSchema.Id);
                                // An exception thrown by the note exporter is swallowed here
                                // without setting error or tracing.
                                Exportindividualnotes(ref service, item, ref props, destination_folder, folderpath, ref error);
                            }
                            catch (Exception e)
                            {
                            }
                        }
                        else if (contype.ToLower().Contains("ipm.appointment"))
                        {
                            Exportindividualappointment(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (contype.ToLower().Contains("ipm.contact"))
                        {
                            props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass);
                            Exportindividualcontact(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (contype.ToLower().Contains("ipm.task") && !contype.ToLower().Contains("ipm.taskrequest"))
                        {
                            Exportindividualtask(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (contype.ToLower().Contains("ipm.note"))
                        {
                            props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject, ItemSchema.ItemClass, ItemSchema.Id);
                            ExportindividualMail(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                        else if (contype.ToLower().Contains("ipm.schedule.meeting"))
                        {
                            Write_trace("Entered ipm.schedule.meeting in Appointment");
                            Exportindividualmeeting(ref service, item, ref props, destination_folder, folderpath, contype, ref error);
                        }
                        else if (contype.ToLower().Contains("ipm.taskrequest"))
                        {
                            Write_trace("Entered ipm.taskrequest in Appointment");
                            Exportindividualtaskrequest(ref service, item, ref props, destination_folder, folderpath, contype, ref error);
                        }
                        else
                        {
                            // Only item classes that none of the substrings above match are
                            // exported as generic MIME items.
                            extramail(ref service, item, ref props, destination_folder, folderpath, ref error);
                        }
                    }
                    catch (Exception e)
                    { error = e.Message; CheckForErrors(e.Message); Write_trace("Single item failure in Exportonsingleitem " + e.ToString()); }
                }
            }
            catch (Exception e) { error = e.Message; CheckForErrors(e.Message); Write_trace("Error in Exportonsingleitem " + e.ToString()); }
        }
        public static void enumerate_getresponse(ref ExchangeService service, ServiceResponseCollection<GetItemResponse> response)
        {
         
        }

        /// <summary>
        /// Exports an item of a class the other routines do not handle as raw MIME. The file
        /// extension is chosen from the item class. It binds as an EmailMessage first and falls
        /// back to the MIME content already on the passed item if that bind throws.
        /// </summary>
        public static void extramail(ref ExchangeService service, Item item, ref PropertySet props, string destination,string displayname, ref string error)
        {try{
                string itemclass = item.ItemClass;
                string mailcontenttype  = "";
            // The switch needs an exact match on the lowercased class, so "IPM.Post" matches the
            // "ipm.post" case and gets ".eml.post". A subclass such as "IPM.Post.Custom" falls
            // through to the default.
            switch (itemclass.ToLower())
            {
                    case "ipm.abchperson":
                        mailcontenttype = ".eml.abchperson";
                        break;
                    case "ipm.distlist":
                        mailcontenttype = ".eml.distlist";
                        break;
                    case "ipm.file":
                        mailcontenttype = ".eml.file";
                        break;
                    case "ipm.document":
                        mailcontenttype = ".eml.document";
                        break;
                    case "ipm.post":
                        mailcontenttype = ".eml.post";
                        break;
                    case "ipm.file.document":
                        mailcontenttype = ".eml.fdocument";
                        break;
                    case "ipm.report":
                        mailcontenttype = ".eml.report";
                        break;
                    case "ipm.recall.report":
                        mailcontenttype = ".eml.rreport";
                        break;
                    case "ipm.remote":
                        mailcontenttype = ".eml.remote";
                        break;
                    case "ipm.resend":
                        mailcontenttype = ".eml.resend";
                        break;
                    case "ipm.note.secure.sign":
                        mailcontenttype = ".eml.sign";
                        break;
                default:
                        // The default keeps the class in its original case. For example,
                        // "IPM.Sharing" becomes the extension ".IPM.Sharing.eml".
                        mailcontenttype = "." + item.ItemClass + ".eml";
                    break;

            }

                try
                {
                    Write_trace("extra mail item class " + item.ItemClass.ToLower());
                    // Only MimeContent and Subject are requested, which is all writemailbytearray
                    // needs here.
                    EmailMessage message = EmailMessage.Bind(service, item.Id, new PropertySet(ItemSchema.MimeContent, ItemSchema.Subject));
                    if (message.Subject == null)
                    {
                        writemailbytearray(message.MimeContent.Content, "No Subject", mailcontenttype, destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(message.MimeContent.Content, message.Subject, mailcontenttype, destination, displayname, "", item.Id.UniqueId);
                    }
                }
                catch (Exception e)
                {
                    // This fallback reads MimeContent and Subject from the item the caller passed
                    // in. Any exception thrown here reaches the outer catch, which also calls
                    // CheckForErrors.
                    if (item.Subject == null)
                    {
                        writemailbytearray(item.MimeContent.Content, "No Subject", mailcontenttype, destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(item.MimeContent.Content, item.Subject, mailcontenttype, destination, displayname, "", item.Id.UniqueId);
                    }
                    // error is set even when the fallback write succeeded, so a recovered item
                    // still reports the bind failure. CheckForErrors is not called on this path.
                    error = e.Message;
                    Write_trace("unknown item other than EMAIL Message ExportMail" + e.ToString());
                }
                }
                catch (Exception e)
                { error = e.Message; CheckForErrors(e.Message); Write_trace("Error in extramail " + e.ToString()); }
        }
            /// <summary>
            /// Backs up one folder and, through recursiveExportMAIL, its subfolders. It pages
            /// through the items, batch-binds each page with MIME content, and dispatches each item
            /// by class substring. When a batch call throws or fails overall, it falls back to
            /// Exportonbatchfailure at the current offset. All exceptions end in a trace only.
            /// </summary>
            public static void ExportMAIL(ref ExchangeService service, ref Folder folder,string destination_folder,ref string error)
        {try
            {

                Console.WriteLine("\nName: " + folder.DisplayName + "\n  Id: " + folder.Id);
            // The page size of 100 must match the views in Exportonbatchfailure and
            // Exportonsingleitem so that the offsets line up.
            var view = new ItemView(100);

                FindItemsResults<Item> items = null;
                int offset = 0;
                do
                {
                    // The error limit is checked once per page, so no new page is requested once
                    // nErrorcount has reached nCount.
                    if (nErrorcount >= nCount)
                    {
                        Write_trace("nErrorcount reached breaking ExportMAIL");
                        break;
                    }
                    // The view's Offset is advanced at the end of each pass, so each call returns
                    // the next page.
                    items = folder.FindItems(view);

                    // Requesting MimeContent in the batch lets most items be written without a
                    // second bind per item.
                    PropertySet props = new PropertySet(ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject, ItemSchema.ItemClass);
                    ServiceResponseCollection<GetItemResponse> response = null;

                    // An empty folder skips binding and also leaves the offset unchanged. The loop
                    // then ends because MoreAvailable is false.
                    if (items.TotalCount > 0)
                    {
                        try
                        {
                            // One BindToItems call loads the whole page. If it throws, response
                            // stays null, and that selects the per-item fallback below.
                            response = service.BindToItems(
                            items.Select(item => item.Id), props);
                        }
                        catch (Exception e)
                        {
                            Write_trace("failure of batch update:: " + e.ToString());
                        }
                        if (response == null)
                        {
                            // The page is exported again item by item, starting at the offset of
                            // the page that failed.
                            Exportonbatchfailure(ref service, ref folder, offset, destination_folder, folder.DisplayName, ref error);
                        Write_trace("offset movement " + view.Offset);
                        }
                        else
                        {
                            // Under a Warning result, some responses in the collection may carry
                            // errors. Each item is handled in its own try, so one bad response
                            // does not stop the others.
                            if ((response.OverallResult == ServiceResult.Success) || ((response.OverallResult == ServiceResult.Warning)))
                        {
                                foreach (GetItemResponse r in response)
                            {
                                try
                                {
                                    Item item = r.Item;
                                    var contype = item.ItemClass;
                                    if (contype.ToLower().Contains("ipm.stickynote"))
                                    {
                                        try
                                        {
                                            Exportindividualnotes(ref service, item, ref props, destination_folder, folder.DisplayName, ref error);
                                        }
                                        catch (Exception e)
                                        {
                                            CheckForErrors(e.Message);
                                            error = e.Message;
                                        }
                                    }
                                    else if (contype.ToLower().Contains("ipm.appointment"))
                                    {
                                        Exportindividualappointment(ref service, item, ref props, destination_folder, folder.DisplayName, ref error);
                                    }
                                    else if (contype.ToLower().Contains("ipm.contact"))
                                    {
                                        Exportindividualcontact(ref service, item, ref props, destination_folder, folder.DisplayName, ref error);
                                    }
                                    else if (contype.ToLower().Contains("ipm.task"))
                                    {
                                        Exportindividualtask(ref service, item, ref props, destination_folder, folder.DisplayName, ref error);
                                    }
                                    else if (contype.ToLower().Contains("ipm.schedule.meeting"))
                                    {
                                        Write_trace("Entered ipm.schedule.meeting in Mail");
                                        Exportindividualmeeting(ref service, item, ref props, destination_folder, folder.DisplayName, contype, ref error);
                                    }
                                    else
                                    {
                                        try
                                        {
                                            Write_trace("unknown item class " + contype.ToLower());
                                            // A direct cast, so an item that is not an
                                            // EmailMessage throws InvalidCastException. It is then
                                            // written in the catch from the Item's own
                                            // MimeContent.
                                            EmailMessage message = (EmailMessage)item;
                                            if (message.Subject == null)
                                            {
                                                // The lowercased class is appended to the subject
                                                // without a separator. For example, subject "Hi"
                                                // with class "IPM.Post" gives "Hiipm.post", while
                                                // the fallback path below inserts a space ("Hi
                                                // ipm.post").
                                                writemailbytearray(message.MimeContent.Content, "No Subject" + contype.ToLower(), ".eml", destination_folder, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(message.MimeContent.Content, message.Subject + contype.ToLower(), ".eml", destination_folder, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            if (item.Subject == null)
                                            {
                                                writemailbytearray(item.MimeContent.Content, "No Subject " + contype.ToLower(), ".eml", destination_folder, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            else
                                            {
                                                writemailbytearray(item.MimeContent.Content, item.Subject + " " + contype.ToLower(), ".eml", destination_folder, folder.DisplayName, "", item.Id.UniqueId);
                                            }
                                            error = e.Message;
                                            Write_trace("unknown item in ExportMail" + e.ToString());
                                        }
                                    }
                                }
                                catch (Exception e)
                                {
                                    Console.WriteLine("Exception while getting a message: {0}", e.Message);
                                    error = e.Message;
                                    CheckForErrors(e.Message);
                                }
                            }
                        }
                            // This check runs after the Success/Warning block. On an overall Error
                            // none of the batch items were written above, and the page is exported
                            // item by item instead.
                            if (response.OverallResult == ServiceResult.Error)
                            {
                                Write_trace("service failure ServiceResult.Error ");
                                Write_trace("offset movement " + offset);
                                Exportonbatchfailure(ref service, ref folder, offset, destination_folder, folder.DisplayName, ref error);
                            }
                        }

                        // The offset advances by the number of items actually returned. For
                        // example, pages of 100, 100 and 37 move it 0 → 100 → 200 → 237. This
                        // keeps the view and the value passed to the fallback in step.
                        view.Offset += items.Items.Count;
                        offset = view.Offset;
                        Write_trace("offset movement " + offset.ToString());
                    }
                } while (items.MoreAvailable);
                // A page size of Int32.MaxValue requests all direct subfolders in one call.
                FindFoldersResults subfolders = folder.FindFolders(new FolderView(Int32.MaxValue));
            foreach (var subfolder in subfolders.Folders)
            {
                    try
                    {
                        string destFolderClass = "";
                        // A failed read of FolderClass leaves destFolderClass empty, and the check
                        // below then replaces it.
                        try {
                            destFolderClass = subfolder.FolderClass.ToString();
                        }
                        catch(Exception e)
                        {
                            Write_trace("error in FolderClass "+e.ToString());
                        }
                        // A folder class that is empty or a single character is treated as a mail
                        // folder, "IPF.Note".
                        if (destFolderClass.Length <= 1)
                        {
                            destFolderClass = "IPF.Note";
                        }
                        // The path joins display names with "/". For example, "Inbox" and
                        // "Projects" give "Inbox/Projects", and this path is passed down to deeper
                        // levels.
                        string subfolderpath = folder.DisplayName + "/" + subfolder.DisplayName;
                        Write_trace("Entered backup mails for folder" + subfolderpath);
                        // The destination for the subfolder is written before its contents are
                        // exported recursively. An exception from either step skips only that
                        // subfolder.
                        write_todestination(destination_folder, subfolderpath, destFolderClass);
                        recursiveExportMAIL(ref service, subfolder, destination_folder, subfolderpath, ref error);
                    }
                    catch (Exception e) { Write_trace("error in subfolders ExportMail " + e.ToString()); }
                }
            }
            catch (Exception e) { Write_trace("Error " + e.ToString()); }
        }
      
        /// <summary>
        /// Deletes a directory tree by first clearing the ReadOnly, Archive and Hidden attributes,
        /// which can otherwise block deletion. It uses an explicit stack instead of recursion.
        /// Every error is swallowed, so a caller must check afterwards whether the directory is
        /// gone.
        /// </summary>
        public static void  ForceDeleteDirectory(string path)
        {
            try
            {
                var directory = new DirectoryInfo(path);
                // Each directory is popped once, its attributes are cleared, its children are
                // pushed, and its files are deleted. Files in nested folders are removed when
                // those folders are popped.
                Stack<DirectoryInfo> dirStack = new Stack<DirectoryInfo>();
                dirStack.Push(directory);
                while (dirStack.Count > 0)
                {
                    // Pop the next directory from the stack.
                    DirectoryInfo dir = dirStack.Pop();
                    dir.Attributes = dir.Attributes & ~FileAttributes.ReadOnly;
                    dir.Attributes = dir.Attributes & ~FileAttributes.Archive;
                    dir.Attributes = dir.Attributes & ~FileAttributes.Hidden;
                    // Push all child directories on the stack for processing.
                    foreach (DirectoryInfo child in dir.GetDirectories())
                    {
                        dirStack.Push(child);
                    }
                    // Each file has its blocking attributes cleared and is deleted on its own, so
                    // one locked file does not stop the rest.
                    foreach (FileInfo file in dir.GetFiles())
                    {
                        file.Attributes = file.Attributes & ~FileAttributes.ReadOnly;
                        file.Attributes = file.Attributes & ~FileAttributes.Archive;
                        file.Attributes = file.Attributes & ~FileAttributes.Hidden;
                        try
                        {
                            file.Delete();
                        }
                        catch
                        { }
                    }
                }
                try
                {
                    // A recursive delete of the root finally removes the emptied directory
                    // structure. Anything still locked leaves the directory in place.
                    directory.Delete(true);
                }
                catch
                { }
            }
            catch { }            
        }
        /// <summary>
        /// Removes a backup-set directory, retrying because files may still be held open briefly.
        /// It makes up to seven attempts one second apart and stops early once the directory no
        /// longer exists.
        /// </summary>
        public static void DeleteBackupsetfolder(string Folderpath)
        {
            try
            {
                // Paths of three characters or fewer are refused, for example a drive root such as
                // "C:\".
                if (Folderpath.Length <= 3)
                {
                    return;
                }
                if (!Directory.Exists(Folderpath))
                {
                    return;
                }
                // count counts failed attempts. Seven times the directory still exists gives count
                // 7, and the loop breaks after about seven seconds.
                int count = 0;
                while (true)
                {
                    try
                    {
                        if (count >= 7)
                        {
                            break;
                        }
                        // The one-second sleep runs before every attempt, including the first, to
                        // give other handles time to close.
                        Thread.Sleep(1000);
                        ForceDeleteDirectory(Folderpath);
                        // Success is judged only by whether the directory still exists, because
                        // ForceDeleteDirectory reports no errors.
                        if (Directory.Exists(Folderpath))
                        {
                            count += 1;
                        }
                        else
                        {
                            break;
                        }
                    }
                    catch { count += 1; }
                }
            }
            catch { }
        }
        #endregion MailBackup

    }
}
