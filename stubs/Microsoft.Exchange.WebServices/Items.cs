// Stand-in for the EWS Managed API's items, property sets and schemas. An item is the JSON object the
// Exchange stand-in keeps for it: every stored property comes back whatever the PropertySet asks for.
using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data.Credentials
{
    /// <summary>
    /// The Base64 text kept with the item is decoded here. The EWS Managed API's Load fetches the
    /// attachment's content from the server with a GetAttachment call.
    /// </summary>
    public abstract class CustomTokenCredentials : ExchangeCredentials
    {
        public abstract string GetCustomToken();
    }
}

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BasePropertySet { FirstClassProperties }
    public enum MapiPropertyType { String, Integer }
    public enum DefaultExtendedPropertySet { Address, Appointment }
    public enum Importance { Normal, Low, High }
    public enum Sensitivity { Normal, Personal, Private, Confidential }
    public enum TaskStatus { NotStarted, InProgress, Completed, WaitingOnOthers, Deferred }
    public enum AppointmentType { Single, Occurrence, Exception, RecurringMaster }

    public abstract class PropertyDefinitionBase
    {
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        private string name;

        internal PropertyDefinition(string name)
        {
            this.name = name;
        }

        public override string ToString()
        {
            return name;
        }
    }

    // Stored in an item's "ExtendedProperties" under "0xTAG", "SET/ID" or "GUID/ID".
    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        internal string key;
        internal MapiPropertyType type;

        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType)
        {
            key = "0x" + tag.ToString("X4");
            type = mapiType;
        }

        public ExtendedPropertyDefinition(DefaultExtendedPropertySet propertySet, int id, MapiPropertyType mapiType)
        {
            key = propertySet + "/" + id;
            type = mapiType;
        }

        public ExtendedPropertyDefinition(Guid propertySetId, int id, MapiPropertyType mapiType)
        {
            key = propertySetId.ToString().ToUpperInvariant() + "/" + id;
            type = mapiType;
        }
    }

    public class PropertySet
    {
        private List<PropertyDefinitionBase> definitions = new List<PropertyDefinitionBase>();

        public PropertySet(params PropertyDefinitionBase[] additionalProperties)
        {
            definitions.AddRange(additionalProperties);
        }

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) : this(additionalProperties)
        {
        }

        public void Add(PropertyDefinitionBase property)
        {
            definitions.Add(property);
        }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
        public static readonly PropertyDefinition ItemClass = new PropertyDefinition("ItemClass");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition LastModifiedName = new PropertyDefinition("LastModifiedName");
        public static readonly PropertyDefinition ReminderDueBy = new PropertyDefinition("ReminderDueBy");
        public static readonly PropertyDefinition IsReminderSet = new PropertyDefinition("IsReminderSet");
        public static readonly PropertyDefinition Importance = new PropertyDefinition("Importance");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments");
    }

    public static class TaskSchema
    {
        public static readonly PropertyDefinition StartDate = new PropertyDefinition("StartDate");
        public static readonly PropertyDefinition DueDate = new PropertyDefinition("DueDate");
        public static readonly PropertyDefinition Owner = new PropertyDefinition("Owner");
        public static readonly PropertyDefinition Mileage = new PropertyDefinition("Mileage");
        public static readonly PropertyDefinition TotalWork = new PropertyDefinition("TotalWork");
        public static readonly PropertyDefinition PercentComplete = new PropertyDefinition("PercentComplete");
    }

    public static class AppointmentSchema
    {
        public static readonly PropertyDefinition AppointmentType = new PropertyDefinition("AppointmentType");
        public static readonly PropertyDefinition Start = new PropertyDefinition("Start");
        public static readonly PropertyDefinition FirstOccurrence = new PropertyDefinition("FirstOccurrence");
        public static readonly PropertyDefinition LastOccurrence = new PropertyDefinition("LastOccurrence");
        public static readonly PropertyDefinition ModifiedOccurrences = new PropertyDefinition("ModifiedOccurrences");
        public static readonly PropertyDefinition DeletedOccurrences = new PropertyDefinition("DeletedOccurrences");
        public static readonly PropertyDefinition Recurrence = new PropertyDefinition("Recurrence");
        public static readonly PropertyDefinition RequiredAttendees = new PropertyDefinition("RequiredAttendees");
        public static readonly PropertyDefinition OptionalAttendees = new PropertyDefinition("OptionalAttendees");
    }

    public class MimeContent
    {
        public MimeContent(string characterSet, byte[] content)
        {
            CharacterSet = characterSet;
            Content = content;
        }

        internal string CharacterSet { get; set; }
        public byte[] Content { get; set; }
    }

    public abstract class Attachment
    {
        public string Name { get; internal set; }
    }

    public class FileAttachment : Attachment
    {
        internal string content;

        public byte[] Content { get; private set; }

        public void Load()
        {
            Content = Convert.FromBase64String(content);
        }
    }

    public class Attendee
    {
        public string Address { get; set; }
    }

    public class CompleteName
    {
        public string YomiGivenName { get; set; }
        public string YomiSurname { get; set; }
    }

    public class Recurrence
    {
        public DateTime StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public int? NumberOfOccurrences { get; set; }
    }

    public class OccurrenceInfo
    {
        public ItemId ItemId { get; internal set; }
        public DateTime Start { get; internal set; }
    }

    public class Item
    {
        internal ExchangeService service;
        internal JObject data;

        internal Item(ExchangeService service, string itemClass)
        {
            this.service = service;
            data = new JObject { ["ItemClass"] = itemClass };
        }

        internal static Item create(ExchangeService service, JObject data)
        {
            string itemClass = ((string)data["ItemClass"] ?? "").ToLower();
            Item item = itemClass.StartsWith("ipm.appointment") ? new Appointment(service)
                : itemClass.StartsWith("ipm.contact") ? new Contact(service)
                : itemClass == "ipm.task" ? new Task(service)
                : (Item)new EmailMessage(service);
            item.data = data;
            return item;
        }

        /// <summary>
        /// A property that the item does not hold, or holds as JSON null, reads as default(T). So a
        /// missing Importance reads as Normal and a missing bool reads as false. The EWS Managed
        /// API instead throws ServiceObjectPropertyException when a property that was not loaded is
        /// read.
        /// </summary>
        internal T get<T>(string name)
        {
            JToken value = data[name];
            return value == null || value.Type == JTokenType.Null ? default(T) : value.ToObject<T>();
        }

        public ItemId Id
        {
            get { return data["Id"] == null ? null : new ItemId((string)data["Id"]); }
        }

        public string ItemClass
        {
            get { return get<string>("ItemClass"); }
            set { data["ItemClass"] = value; }
        }

        public string Subject
        {
            get { return get<string>("Subject"); }
            set { data["Subject"] = value; }
        }

        public MimeContent MimeContent
        {
            // The stub always reports UTF-8 and encodes the stored text as UTF-8. The EWS Managed
            // API gives the character set that the server sent with the MIME content.
            get { return data["MimeContent"] == null ? null : new MimeContent("UTF-8", Encoding.UTF8.GetBytes((string)data["MimeContent"])); }
            set { data["MimeContent"] = Encoding.GetEncoding(value.CharacterSet).GetString(value.Content); }
        }

        public List<Attachment> Attachments
        {
            get
            {
                List<Attachment> attachments = new List<Attachment>();
                foreach (JToken attachment in data["Attachments"] ?? new JArray())
                {
                    attachments.Add(new FileAttachment { Name = (string)attachment["Name"], content = (string)attachment["Content"] });
                }
                return attachments;
            }
        }

        public bool HasAttachments
        {
            // The value is counted from the stored Attachments list. The EWS Managed API reads
            // HasAttachments as a property that the server returns.
            get { return Attachments.Count > 0; }
        }

        public string LastModifiedName
        {
            get { return get<string>("LastModifiedName"); }
        }

        public DateTime LastModifiedTime
        {
            get { return get<DateTime>("LastModifiedTime"); }
        }

        public Importance Importance
        {
            get { return get<Importance>("Importance"); }
        }

        public bool TryGetProperty(ExtendedPropertyDefinition propertyDefinition, out object value)
        {
            JToken stored = data["ExtendedProperties"] == null ? null : data["ExtendedProperties"][propertyDefinition.key];
            value = stored == null ? null : propertyDefinition.type == MapiPropertyType.Integer ? (object)(int)stored : (string)stored;
            return stored != null;
        }

        public void Save(FolderId parentFolderId)
        {
            data = (JObject)service.call("CreateItem", new JObject { ["Folder"] = parentFolderId.json(), ["Item"] = data });
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service, "IPM.Note")
        {
        }

        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return new EmailMessage(service) { data = service.getitem(id) };
        }
    }

    public class Contact : Item
    {
        public Contact(ExchangeService service) : base(service, "IPM.Contact")
        {
        }

        public static Contact Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return new Contact(service) { data = service.getitem(id) };
        }

        public CompleteName CompleteName
        {
            get { return get<CompleteName>("CompleteName"); }
        }
    }

    public class Task : Item
    {
        public Task(ExchangeService service) : base(service, "IPM.Task")
        {
        }

        public static Task Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return new Task(service) { data = service.getitem(id) };
        }

        public DateTime? StartDate { get { return get<DateTime?>("StartDate"); } }
        public DateTime? DueDate { get { return get<DateTime?>("DueDate"); } }
        public DateTime? CompleteDate { get { return get<DateTime?>("CompleteDate"); } }
        public DateTime? ReminderDueBy { get { return get<DateTime?>("ReminderDueBy"); } }
        public string Body { get { return get<string>("Body"); } }
        public int? TotalWork { get { return get<int?>("TotalWork"); } }
        public int? ActualWork { get { return get<int?>("ActualWork"); } }
        public List<string> Companies { get { return get<List<string>>("Companies"); } }
        public double? PercentComplete { get { return get<double?>("PercentComplete"); } }
        public string Owner { get { return get<string>("Owner"); } }
        public bool IsTeamTask { get { return get<bool>("IsTeamTask"); } }
        public string BillingInformation { get { return get<string>("BillingInformation"); } }
        public TaskStatus Status { get { return get<TaskStatus>("Status"); } }
        public string Mileage { get { return get<string>("Mileage"); } }
        public int ReminderMinutesBeforeStart { get { return get<int>("ReminderMinutesBeforeStart"); } }
        public bool IsReminderSet { get { return get<bool>("IsReminderSet"); } }
        public string DisplayCc { get { return get<string>("DisplayCc"); } }
        public string DisplayTo { get { return get<string>("DisplayTo"); } }
        public Recurrence Recurrence { get { return get<Recurrence>("Recurrence"); } }
        public Sensitivity Sensitivity { get { return get<Sensitivity>("Sensitivity"); } }
    }

    public class Appointment : Item
    {
        public Appointment(ExchangeService service) : base(service, "IPM.Appointment")
        {
        }

        public static Appointment Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            return new Appointment(service) { data = service.getitem(id) };
        }

        public static Appointment BindToRecurringMaster(ExchangeService service, ItemId occurrenceId, PropertySet propertySet)
        {
            return new Appointment(service) { data = (JObject)service.call("GetRecurringMaster", new JObject { ["Id"] = occurrenceId.UniqueId }) };
        }

        public static Appointment BindToOccurrence(ExchangeService service, ItemId recurringMasterId, int occurrenceIndex, PropertySet propertySet)
        {
            return new Appointment(service) { data = (JObject)service.call("GetOccurrence", new JObject { ["Id"] = recurringMasterId.UniqueId, ["Index"] = occurrenceIndex }) };
        }

        private OccurrenceInfo occurrence(JToken info)
        {
            return new OccurrenceInfo { ItemId = new ItemId((string)info["ItemId"]), Start = (DateTime)info["Start"] };
        }

        private List<OccurrenceInfo> occurrences(string name)
        {
            JToken list = data[name];
            if (list == null || list.Type == JTokenType.Null)
            {
                return null;
            }
            List<OccurrenceInfo> result = new List<OccurrenceInfo>();
            foreach (JToken info in list)
            {
                result.Add(occurrence(info));
            }
            return result;
        }

        public List<Attendee> RequiredAttendees { get { return get<List<Attendee>>("RequiredAttendees") ?? new List<Attendee>(); } }
        public List<Attendee> OptionalAttendees { get { return get<List<Attendee>>("OptionalAttendees") ?? new List<Attendee>(); } }
        public AppointmentType AppointmentType { get { return get<AppointmentType>("AppointmentType"); } }
        public DateTime Start { get { return get<DateTime>("Start"); } }
        public OccurrenceInfo FirstOccurrence { get { return data["FirstOccurrence"] == null ? null : occurrence(data["FirstOccurrence"]); } }
        public OccurrenceInfo LastOccurrence { get { return data["LastOccurrence"] == null ? null : occurrence(data["LastOccurrence"]); } }
        public List<OccurrenceInfo> ModifiedOccurrences { get { return occurrences("ModifiedOccurrences"); } }
        public List<OccurrenceInfo> DeletedOccurrences { get { return occurrences("DeletedOccurrences"); } }
    }
}
