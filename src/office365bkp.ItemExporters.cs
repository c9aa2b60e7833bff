/*
 * Exports individual Exchange items (contacts, task requests, journal entries, notes,
 * appointments, mails and meeting messages) by binding each item through EWS and handing its MIME
 * content to writemailbytearray with a subject, a file suffix, the destination, the display name,
 * a metadata string and the item's unique id. Contacts and notes carry a small hand-built XML
 * string of extra properties, and appointments carry a text block of attendees and attachment
 * paths. Appointment file attachments are written as separate entries into the zip at
 * destination_temp through GetAttachmentsFromEmail and addcalendarattachment. Failures are
 * reported through the ref error string, Write_trace, CheckForErrors and the shared errornumber
 * counter.
 */
using System;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Ionic.Zip;

namespace office365lib
{
    public partial class office365bkp
    {
        /// <summary>
        /// Binds the contact twice: first with the caller's props, whose MimeContent becomes the
        /// exported .vcf body, and then with first-class properties plus three extended definitions
        /// used only to build the XML metadata. The result is always five child elements under
        /// root, in the order yomigivenname, yomisurname, hobby, school, location. An absent value
        /// gives an empty element, for example
        /// "&lt;root&gt;&lt;yomigivenname&gt;&lt;/yomigivenname&gt;…&lt;location&gt;&lt;/location&gt;&lt;/root&gt;".
        /// A failure in the first bind reaches the outer catch, which also sets error. A failure
        /// after it reaches the inner catch, which counts and traces but leaves error untouched.
        /// </summary>
        public static void Exportindividualcontact(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            try
            {
                string extendedproperties = "";

                Microsoft.Exchange.WebServices.Data.Contact contact = Microsoft.Exchange.WebServices.Data.Contact.Bind(service, item.Id, props);

                try
                {

                    string hobby = "";
                    string school = "";
                    string location = "";
                    string yomigivenname = "";
                    string yomisurname = "";

                    // The hobby definition uses a numeric property tag parsed from a hex string,
                    // while school and location use property ids inside named property sets. All
                    // three are typed as strings, so TryGetProperty returns their values as text.
                    ExtendedPropertyDefinition hobbydef = new ExtendedPropertyDefinition(Convert.ToInt32("0x3A43", 16), MapiPropertyType.String);
                    ExtendedPropertyDefinition schooldef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Address, 33001, MapiPropertyType.String);
                    ExtendedPropertyDefinition locationdef = new ExtendedPropertyDefinition(DefaultExtendedPropertySet.Appointment, 33288, MapiPropertyType.String);
                    PropertySet exchangedefinitions = new PropertySet(BasePropertySet.FirstClassProperties);
                    exchangedefinitions.Add(hobbydef);
                    exchangedefinitions.Add(schooldef);
                    exchangedefinitions.Add(locationdef);

                    Microsoft.Exchange.WebServices.Data.Contact extendedcontact = Microsoft.Exchange.WebServices.Data.Contact.Bind(service, item.Id, exchangedefinitions);

                    // The opening tag is appended before the try, so the catch only has to close
                    // the element, which keeps the XML balanced whether or not reading
                    // CompleteName throws.
                    extendedproperties = "<root><yomigivenname>";

                    try
                    {
                        yomigivenname = extendedcontact.CompleteName.YomiGivenName;
                        extendedproperties += System.Security.SecurityElement.Escape(yomigivenname) + "</yomigivenname>";
                    }
                    catch (Exception)
                    {
                        extendedproperties += "</yomigivenname>";
                    }

                    try
                    {
                        // Here the opening tag sits inside the try, but it is appended before
                        // anything that can throw, so the catch's closing tag still matches it.
                        extendedproperties += "<yomisurname>";
                        yomisurname = extendedcontact.CompleteName.YomiSurname;
                        extendedproperties += System.Security.SecurityElement.Escape(yomisurname) + "</yomisurname>";
                    }
                    catch (Exception)
                    {
                        extendedproperties += "</yomisurname>";
                    }
                    object hobbyvalue = null;
                    extendedproperties += "<hobby>";

                    // TryGetProperty returns false when the property is not set on the item. In
                    // that case an empty element is written instead of failing the export. Values
                    // are passed through SecurityElement.Escape so characters such as & or <
                    // cannot break the XML.
                    if (extendedcontact.TryGetProperty(hobbydef, out hobbyvalue))
                    {
                        hobby = hobbyvalue.ToString();
                        extendedproperties += System.Security.SecurityElement.Escape(hobby) + "</hobby>";
                    }
                    else
                    {
                        extendedproperties += "</hobby>";
                    }
                    
                    object schoolvalue = null;
                    extendedproperties += "<school>";
                    if (extendedcontact.TryGetProperty(schooldef, out schoolvalue))
                    {
                        school = schoolvalue.ToString();
                        extendedproperties += System.Security.SecurityElement.Escape(school) + "</school>";
                    }
                    else
                    {
                        extendedproperties += "</school>";
                    }
                    object locationvalue = null;
                    extendedproperties += "<location>";
                    if (extendedcontact.TryGetProperty(locationdef, out locationvalue))
                    {
                        location = locationvalue.ToString();
                        extendedproperties += System.Security.SecurityElement.Escape(location) + "</location>";
                    }
                    else
                    {
                        extendedproperties += "</location>";
                    }

                    extendedproperties += "</root>";

                    // A null subject is replaced by the literal "No subject". The item's unique id
                    // is also passed so that identical subjects can still be told apart.
                    if (item.Subject == null)
                    {
                        writemailbytearray(contact.MimeContent.Content, "No subject", ".vcf", destination, displayname, extendedproperties, item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(contact.MimeContent.Content, item.Subject, ".vcf", destination, displayname, extendedproperties, item.Id.UniqueId);
                    }

                }
                catch (Exception ex)
                {
                    errornumber++;
                    Write_trace("Error in contact " + ex.ToString());
                    CheckForErrors(ex.Message);
                }

            }
            catch (Exception ex)
            {
                error = ex.Message;
                errornumber++;
                Write_trace("Error in contact " + ex.ToString());
                CheckForErrors(ex.Message);
            }
        }

        #region TaskRequest

        /// <summary>
        /// Maps the lowercased item class to a file suffix. For example, "IPM.TaskRequest.Accept"
        /// gives ".accept.taskrequest". A class matching none of the four branches leaves the
        /// suffix empty. A null itemclass throws on ToLower and reaches the outer catch, which sets
        /// error and traces without counting.
        /// </summary>
        public static void Exportindividualtaskrequest(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, string itemclass, ref string error)
        {
            try
            {
                string tmpstring = "";

                if (itemclass.ToLower() == "ipm.taskrequest.accept")
                {
                    tmpstring = ".accept.taskrequest";
                }
                else if (itemclass.ToLower() == "ipm.taskrequest.decline")
                {
                    tmpstring = ".decline.taskrequest";
                }
                else if (itemclass.ToLower() == "ipm.taskrequest")
                {
                    tmpstring = ".taskrequest";
                }
                else if (itemclass.ToLower() == "ipm.taskrequest.update")
                {
                    tmpstring = ".update.taskrequest";
                }
                // Overwrites the caller's props through ref, so after this call the caller holds
                // this three-property set. The bind below fetches only MIME content, id and
                // subject.
                props = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject });

                try
                {
                    // The task request is bound as an EmailMessage only to read its MimeContent.
                    // The subject tested is the one on the item passed in, not on the rebound
                    // message.
                    EmailMessage itemmsg = EmailMessage.Bind(service, item.Id, props);
                    if (item.Subject == null)
                    {
                        writemailbytearray(itemmsg.MimeContent.Content, "No Subject", tmpstring, destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(itemmsg.MimeContent.Content, item.Subject, tmpstring, destination, displayname, "", item.Id.UniqueId);
                    }

                }
                catch (Exception ex)
                {
                    // The return stops the method after a failed bind, so nothing is written for
                    // this item. The outer catch is not reached in that case.
                    error = ex.Message;
                    Write_trace("Error Exporting in taskrequest" + ex.ToString());
                    CheckForErrors(ex.Message);
                    errornumber++;
                    return;
                }

            }
            catch (Exception ex)
            {
                error = ex.Message;
                Write_trace("Error " + ex.ToString());
            }
        }

        #endregion TaskRequest

        #region Journal

        /// <summary>
        /// Follows the same bind-and-write pattern as task requests, with the fixed suffix
        /// ".journal" and no metadata. On a failed bind the inner catch sets error and calls
        /// CheckForErrors, then returns.
        /// </summary>
        public static void Exportindividualjournal(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            try
            {
                // Replaces the caller's props through ref with a set holding only MIME content, id
                // and subject.
                props = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent , ItemSchema.Id, ItemSchema.Subject });
                try
                {
                    EmailMessage itemmsg = EmailMessage.Bind(service, item.Id, props);
                    if (item.Subject == null)
                    {
                        writemailbytearray(itemmsg.MimeContent.Content, "No Subject", ".journal", destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(itemmsg.MimeContent.Content, item.Subject, ".journal", destination, displayname, "", item.Id.UniqueId);
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    CheckForErrors(ex.Message);
                    return;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                Write_trace("Error " + ex.ToString());
            }
        }

        #endregion

        /// <summary>
        /// Works in two phases. The first binds the note with five integer extended properties and
        /// builds an XML string of color, height, width, top and left. The second binds again with
        /// MIME content and writes the ".note" file with that string. Any exception in the first
        /// phase is swallowed, so the export still proceeds. The metadata is then whatever was
        /// built before the failure: an empty string if the bind failed, or a partly built string
        /// if it failed later.
        /// </summary>
        public static void Exportindividualnotes(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            string colorheightwidth = "";
            try
            {
                // All five definitions share this property-set GUID and differ only in their
                // numeric ids. The props built on the next line are the set used for the MIME bind
                // in the second phase, and the caller also receives it through ref.
                Guid setguid = new Guid("0006200E-0000-0000-C000-000000000046");
                props = new PropertySet(BasePropertySet.FirstClassProperties, new PropertyDefinitionBase[] { ItemSchema.MimeContent , ItemSchema.Id });

                ExtendedPropertyDefinition extendedPropertyNoteColor = new ExtendedPropertyDefinition(setguid, 35584, MapiPropertyType.Integer);
                ExtendedPropertyDefinition NoteHeightdef = new ExtendedPropertyDefinition(setguid, 35587, MapiPropertyType.Integer);
                ExtendedPropertyDefinition NoteWidthdef = new ExtendedPropertyDefinition(setguid, 35586, MapiPropertyType.Integer);
                ExtendedPropertyDefinition NoteXdef = new ExtendedPropertyDefinition(setguid, 35588, MapiPropertyType.Integer);
                ExtendedPropertyDefinition NoteYdef = new ExtendedPropertyDefinition(setguid, 35589, MapiPropertyType.Integer);

                PropertySet propset = new PropertySet(BasePropertySet.FirstClassProperties);
                propset.Add(extendedPropertyNoteColor);
                propset.Add(NoteHeightdef);
                propset.Add(NoteWidthdef);
                propset.Add(NoteXdef);
                propset.Add(NoteYdef);

                EmailMessage emailMessage = EmailMessage.Bind(service, item.Id, propset);

                colorheightwidth = "<root><color>";
                object val = null;
                object NoteHeightvalue = null;
                object NoteWidthvalue = null;
                object NoteXvalue = null;
                object NoteYvalue = null;
                // Each missing property yields an empty element, so the XML always has the same
                // five children in the same order. The values are integers, so they are added
                // without escaping.
                if (emailMessage.TryGetProperty(extendedPropertyNoteColor, out val))
                {
                    string value = val.ToString();
                    colorheightwidth += value + "</color>";
                }
                else
                {
                    colorheightwidth += "</color>";
                }
                colorheightwidth += "<height>";
                if (emailMessage.TryGetProperty(NoteHeightdef, out NoteHeightvalue))
                {
                    string value = NoteHeightvalue.ToString();
                    colorheightwidth += value + "</height>";
                }
                else
                {
                    colorheightwidth += "</height>";
                }
                colorheightwidth += "<width>";
                if (emailMessage.TryGetProperty(NoteWidthdef, out NoteWidthvalue))
                {
                    string value = NoteWidthvalue.ToString();
                    colorheightwidth += value + "</width>";
                }
                else
                {
                    colorheightwidth += "</width>";
                }
                // The top element is filled from the NoteY definition and the left element from
                // NoteX. For example, a note with Y = 120 and X = 40 produces
                // "<top>120</top><left>40</left>".
                colorheightwidth += "<top>";
                if (emailMessage.TryGetProperty(NoteYdef, out NoteYvalue))
                {
                    string value = NoteYvalue.ToString();
                    colorheightwidth += value + "</top>";
                }
                else
                {
                    colorheightwidth += "</top>";
                }
                colorheightwidth += "<left>";
                if (emailMessage.TryGetProperty(NoteXdef, out NoteXvalue))
                {
                    string value = NoteXvalue.ToString();
                    colorheightwidth += value + "</left>";
                }
                else
                {
                    colorheightwidth += "</left>";
                }

                colorheightwidth += "</root>";
            }
            catch (Exception ex)
            {

            }

            try
            {
                // This second bind uses the MIME-bearing props from the first phase and runs even
                // if metadata collection failed. Only a failure here is reported and counted.
                EmailMessage itemmsg = EmailMessage.Bind(service, item.Id, props);
                if (item.Subject == null)
                {
                    writemailbytearray(itemmsg.MimeContent.Content, "No Subject", ".note", destination, displayname, colorheightwidth, item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(itemmsg.MimeContent.Content, item.Subject, ".note", destination, displayname, colorheightwidth, item.Id.UniqueId);
                }

            }
            catch (Exception ex)
            {
                error = ex.Message;
                Write_trace("Error Exporting in Notes" + ex.ToString());
                CheckForErrors(ex.Message);
                errornumber++;
            }
        }

        /// <summary>
        /// Returns the Base64 form of the UTF-8 bytes of plainText; for example, "hi" becomes
        /// "aGk=". A null input makes GetBytes throw, and the swallowed exception leaves the result
        /// as an empty string.
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            string tmpstring = "";
            try
            {
                tmpstring = Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
            }
            catch (Exception ex)
            {

            }
            return tmpstring;
        }

        /// <summary>
        /// Opens the zip at destination_temp, adds a single entry named folderpath plus
        /// attachmentfilename, saves, and returns true. Any exception is traced, passed to
        /// CheckForErrors and turns into false. Because the archive is opened and saved on every
        /// call, each attachment costs a full save of the zip. An entry name already present in the
        /// archive makes AddEntry throw, so the call returns false.
        /// </summary>
        public static bool addcalendarattachment(string folderpath, string attachmentfilename, byte[] content)
        {
            try
            {
                // Zip entry names use forward slashes. The trailing slash makes "Calendar" and
                // "Cal-1-a.pdf" form "Calendar/Cal-1-a.pdf" rather than "CalendarCal-1-a.pdf".
                if (!folderpath.EndsWith("/"))
                {
                    folderpath = folderpath + "/";
                }
                using (ZipFile zip = new ZipFile(destination_temp))
                {
                    // A threshold of -1 turns off DotNetZip's parallel deflate. Zip64 is used only
                    // once the archive or an entry needs it.
                    zip.ParallelDeflateThreshold = -1;
                    zip.UseZip64WhenSaving = Ionic.Zip.Zip64Option.AsNecessary;
                    // Zero-length content is added through the string overload as an empty entry,
                    // so the attachment still appears in the archive.
                    if (content.Length != 0)
                    {
                        zip.AddEntry(folderpath + attachmentfilename, content);
                    }
                    else
                    {
                        zip.AddEntry(folderpath + attachmentfilename, "");
                    }
                    zip.Save();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Write_trace("Error in addcalendarattachment " + ex.ToString());
                CheckForErrors(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Strips any directory part, splitting on either slash kind. For example, "a/b\\c.txt"
        /// gives "c.txt", "report.pdf" is returned unchanged, and "dir/" gives an empty string.
        /// Null or empty input is returned as is.
        /// </summary>
        private static string attachmentleafname(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }
            int index = name.LastIndexOfAny(new char[] { '/', '\\' });
            return index >= 0 ? name.Substring(index + 1) : name;
        }

        /// <summary>
        /// Binds the item as an Appointment with only its attachment collection, then loads each
        /// file attachment and stores its bytes in the zip. The return value is a string with one
        /// ";"-prefixed zip path per entry saved successfully, for example
        /// ";Calendar/Cal-638…-agenda.pdf". Item attachments are skipped. Any failure ends the
        /// loop, and the paths collected so far are returned.
        /// </summary>
        public static string GetAttachmentsFromEmail(Microsoft.Exchange.WebServices.Data.ExchangeService service, Microsoft.Exchange.WebServices.Data.ItemId itemId, string folderpath)
        {
            string attachments = "";
            try
            {
                Appointment appointment = Appointment.Bind(service, itemId, new PropertySet(ItemSchema.Attachments));
                foreach (Attachment attachment in appointment.Attachments)
                {
                    if (attachment is FileAttachment)
                    {
                        FileAttachment fileAttachment = attachment as FileAttachment;
                        fileAttachment.Load();
                        string timestamp = "";
                        try
                        {
                            // The timestamp is the number of milliseconds since DateTime.MinValue,
                            // converted to text with the current culture, so it may include a
                            // fractional part. It prefixes the entry name so that two attachments
                            // with the same file name are less likely to collide in the zip.
                            timestamp = DateTime.Now.Subtract(DateTime.MinValue).TotalMilliseconds.ToString();
                        }
                        catch (Exception ex)
                        {

                        }
                        byte[] fileContent = fileAttachment.Content;
                        if (fileContent != null)
                        {
                            // Normalizing folderpath here means the path returned in the list
                            // matches the entry name that addcalendarattachment builds.
                            if (!folderpath.EndsWith("/"))
                            {
                                folderpath = folderpath + "/";
                            }
                            string entryname = "Cal-" + timestamp + "-" + attachmentleafname(fileAttachment.Name);
                            // A path is recorded only when the zip write reports success, so the
                            // list never names an entry that failed to save.
                            if (addcalendarattachment(folderpath, entryname, fileContent)) //added for adding calendar in the zip file
                            {
                                attachments = attachments + ";" + folderpath + entryname;
                            }
                            
                        }

                        Console.WriteLine(string.Format("File attachment name: {0}", fileAttachment.Name));
                    }
                }

            }
            catch (Exception ex)
            {
                Write_trace("Error in GetAttachmentsFromEmail " + ex.ToString());
                CheckForErrors(ex.Message);
            }
            return attachments;
        }

        #region Appointment

        public static void Exportindividualappointment(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            try
            {
                props = new PropertySet(BasePropertySet.FirstClassProperties);
                Microsoft.Exchange.WebServices.Data.Appointment itemcal = Microsoft.Exchange.WebServices.Data.Appointment.Bind(service, item.Id, props);

                int i = itemcal.RequiredAttendees.Count;
                string attendeereq = "";
                string attendeeopt = "";
                string attendees = "";
                for (int u = 0; u < i; u++)
                {
                    attendeereq = attendeereq + ";" + itemcal.RequiredAttendees[u].Address;
                }
                attendees = "Required =" + attendeereq + Environment.NewLine;
                i = itemcal.OptionalAttendees.Count;
                for (int u = 0; u < i; u++)
                {
                    attendeeopt = attendeeopt + ";" + itemcal.OptionalAttendees[u].Address;
                }
                attendees = attendees + "Optional =" + attendeeopt + Environment.NewLine;

                // The caller's props is replaced through ref. The itemcal variable is reassigned
                // by the bind below, so the MimeContent used for writing comes from this second
                // bind.
                props = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.HasAttachments });

                try
                {
                    itemcal = Microsoft.Exchange.WebServices.Data.Appointment.Bind(service, item.Id, props);
                    if (itemcal.HasAttachments)
                    {
                        // The display name is passed as the zip folder, so calendar attachments
                        // are stored under that folder name inside destination_temp.
                        String attachments = GetAttachmentsFromEmail(service,item.Id,displayname);
                        // A length greater than 1 means at least one ";"-prefixed path was
                        // returned. An empty result adds no Attachment line.
                        if (attachments.Length > 1)
                        {
                            attendees = attendees + "Attachment =" + attachments+Environment.NewLine;
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    Write_trace("Error in Appointment Schema " + ex.ToString());
                    CheckForErrors(ex.Message);
                    errornumber++;
                    // A failure in the second bind or in attachment extraction stops the export of
                    // this appointment, so no .ics file is written.
                    return;
                }

                if (item.Subject == null)
                {
                    writemailbytearray(itemcal.MimeContent.Content, "No Subject", ".ics", destination, displayname, attendees, item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(itemcal.MimeContent.Content, item.Subject, ".ics", destination, displayname, attendees, item.Id.UniqueId);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                errornumber++;
                Write_trace("Error in Appointment base properties " + ex.ToString());
                CheckForErrors(ex.Message);
            }
        }

        #endregion

        #region Mail

        // Mail
        public static void ExportindividualMail(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, ref string error)
        {
            // Binds first-class properties plus subject and MIME content, then writes the MIME
            // content as a ".eml" file with no metadata. The null test reads the subject of the
            // bound message, but the non-null branch passes the subject of the item handed in.
            try
            {
                props = new PropertySet(BasePropertySet.FirstClassProperties, new PropertyDefinitionBase[] { ItemSchema.Subject,ItemSchema.MimeContent  });
                var responseEmail = EmailMessage.Bind(service, item.Id, props);
                if (responseEmail.Subject == null)
                {
                    writemailbytearray(responseEmail.MimeContent.Content, "No Subject", ".eml", destination, displayname, "", item.Id.UniqueId);
                }
                else
                {
                    writemailbytearray(responseEmail.MimeContent.Content, item.Subject, ".eml", destination, displayname, "", item.Id.UniqueId);
                }

            }
            catch (Exception ex)
            {
                error = ex.Message;
                errornumber++;
                Write_trace("Error in Mail:" + ex.ToString());
                CheckForErrors(ex.Message);
            }
        }

        #endregion

        #region Meeting

        /*Meeting*/
        public static void Exportindividualmeeting(ref ExchangeService service, Item item, ref PropertySet props, string destination, string displayname, string itemclass, ref string error)
        {
            // Maps the lowercased meeting item class to a file suffix. For example,
            // "IPM.Schedule.Meeting.Resp.Tent" gives ".tent.meeting". Any class not listed,
            // including other response kinds, falls back to ".request.meeting", so the suffix is
            // never empty.
            try
            {
                string tmpstring = "";
                if (itemclass.ToLower() == "ipm.schedule.meeting.request")
                {
                    tmpstring = ".request.meeting";
                }
                else if (itemclass.ToLower() == "ipm.schedule.meeting.canceled")
                {
                    tmpstring = ".canceled.meeting";
                }
                else if (itemclass.ToLower() == "ipm.schedule.meeting.resp.pos")
                {
                    tmpstring = ".pos.meeting";
                }
                else if (itemclass.ToLower() == "ipm.schedule.meeting.resp.neg")
                {
                    tmpstring = ".neg.meeting";
                }
                else if (itemclass.ToLower() == "ipm.schedule.meeting.resp.tent")
                {
                    tmpstring = ".tent.meeting";
                }
                else{
                    tmpstring = ".request.meeting";
                }
                // Replaces the caller's props through ref. Meeting items are bound as EmailMessage
                // only to obtain their MIME content.
                props = new PropertySet(new PropertyDefinitionBase[] { ItemSchema.MimeContent, ItemSchema.Id, ItemSchema.Subject });

                try
                {
                    EmailMessage itemmsg = EmailMessage.Bind(service, item.Id, props);
                    if (item.Subject == null)
                    {
                        writemailbytearray(itemmsg.MimeContent.Content, "No Subject", tmpstring, destination, displayname, "", item.Id.UniqueId);
                    }
                    else
                    {
                        writemailbytearray(itemmsg.MimeContent.Content, item.Subject, tmpstring, destination, displayname, "", item.Id.UniqueId);
                    }

                }
                catch (Exception ex)
                {
                    // A failed bind or write counts once and returns, so the outer catch is left
                    // for failures such as a null itemclass.
                    error = ex.Message;
                    Write_trace("Error in Export Meeting :" + ex.ToString());
                    CheckForErrors(ex.Message);
                    errornumber++;
                    return;
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                errornumber++;
                Write_trace("Error " + ex.ToString());
                CheckForErrors(ex.Message);
            }
        }

        #endregion
    }
}
