// Stand-in for the EWS Managed API's service side (ExchangeService, folders, ids, views and results):
// each operation is sent as JSON over HTTP to ExchangeService.Url, served by stubs/ExchangeStandIn.
// No sign-in: the credentials are kept but never asked for a token.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }

    public abstract class ExchangeCredentials
    {
    }

    public enum ConnectingIdType { SmtpAddress }
    public enum WellKnownFolderName { MsgFolderRoot }
    public enum ServiceResult { Success, Warning, Error }
    public enum ChangeType { Create, Update, Delete, ReadFlagChange }
    public enum SyncFolderItemsScope { NormalItems }
    public enum OffsetBasePoint { Beginning }
    public enum ServiceError { ErrorItemNotFound }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(ServiceError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceError ErrorCode { get; private set; }
    }

    public class ImpersonatedUserId
    {
        public ImpersonatedUserId(ConnectingIdType idType, string id)
        {
            // The id type is dropped here; the EWS Managed API keeps it in an IdType property.
            Id = id;
        }

        internal string Id { get; set; }
    }

    public class Mailbox
    {
        public Mailbox(string address)
        {
            Address = address;
        }

        internal string Address { get; set; }
    }

    public class ItemId
    {
        public ItemId(string uniqueId)
        {
            UniqueId = uniqueId;
        }

        public string UniqueId { get; private set; }

        public override string ToString()
        {
            return UniqueId;
        }
    }

    public class FolderId
    {
        private string uniqueId;
        private WellKnownFolderName? folderName;
        private Mailbox mailbox;

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            this.folderName = folderName;
            this.mailbox = mailbox;
        }

        internal FolderId(WellKnownFolderName folderName)
        {
            this.folderName = folderName;
        }

        internal FolderId(string uniqueId)
        {
            this.uniqueId = uniqueId;
        }

        internal JObject json()
        {
            return new JObject { ["Id"] = uniqueId, ["WellKnown"] = folderName == null ? null : folderName.ToString(), ["Mailbox"] = mailbox == null ? null : mailbox.Address };
        }
    }

    public class ItemView
    {
        public ItemView(int pageSize) : this(pageSize, 0, OffsetBasePoint.Beginning)
        {
        }

        public ItemView(int pageSize, int offset, OffsetBasePoint offsetBasePoint)
        {
            PageSize = pageSize;
            // The offset base point is ignored, so an offset always counts from the beginning,
            // unlike the EWS Managed API, which can also count from the end.
            Offset = offset;
        }

        internal int PageSize { get; set; }
        public int Offset { get; set; }
    }

    public class FolderView
    {
        public FolderView(int pageSize)
        {
            PageSize = pageSize;
        }

        internal int PageSize { get; set; }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem>
    {
        public int TotalCount { get; internal set; }
        public bool MoreAvailable { get; internal set; }
        public Collection<TItem> Items { get; } = new Collection<TItem>();

        public IEnumerator<TItem> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FindFoldersResults : IEnumerable<Folder>
    {
        public Collection<Folder> Folders { get; } = new Collection<Folder>();

        public IEnumerator<Folder> GetEnumerator()
        {
            return Folders.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class GetItemResponse
    {
        public Item Item { get; internal set; }
    }

    public class ServiceResponseCollection<TResponse> : List<TResponse>
    {
        public ServiceResult OverallResult { get; internal set; }
    }

    public class ItemChange
    {
        public ChangeType ChangeType { get; internal set; }
        public Item Item { get; internal set; }
    }

    public class ChangeCollection<TChange> : List<TChange>
    {
        public string SyncState { get; internal set; }
    }

    public class ExchangeService
    {
        public Uri Url { get; set; }
        public ExchangeCredentials Credentials { get; set; }
        public ImpersonatedUserId ImpersonatedUserId { get; set; }
        public ITraceListener TraceListener { get; set; }
        public bool TraceEnabled { get; set; }

        internal JToken call(string operation, JObject request)
        {
            request["Operation"] = operation;
            request["Mailbox"] = ImpersonatedUserId == null ? null : ImpersonatedUserId.Id;
            string body = request.ToString(Formatting.None);
            // Only the request is traced here, as JSON, unlike the EWS Managed API, which traces
            // request and response XML as TraceFlags choose.
            if (TraceEnabled && TraceListener != null)
            {
                TraceListener.Trace("EwsRequest", body);
            }
            using (WebClient client = new WebClient())
            {
                client.Encoding = Encoding.UTF8;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                try
                {
                    return JToken.Parse(client.UploadString(Url, body));
                }
                catch (WebException ex)
                {
                    if (ex.Response == null)
                    {
                        throw;
                    }
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        // An error reply becomes a plain Exception carrying the reply text, unlike
                        // the EWS Managed API, which throws its own service exception types.
                        throw new Exception(operation + ": " + reader.ReadToEnd(), ex);
                    }
                }
            }
        }

        internal JObject getitem(ItemId itemId)
        {
            JToken item = call("GetItems", new JObject { ["Ids"] = new JArray(itemId.UniqueId) })[0];
            if (item.Type == JTokenType.Null)
            {
                throw new ServiceResponseException(ServiceError.ErrorItemNotFound, "The specified object was not found in the store: " + itemId.UniqueId);
            }
            return (JObject)item;
        }

        public ServiceResponseCollection<GetItemResponse> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet)
        {
            // The property set is ignored and every stored property comes back. A missing item
            // gives a response with a null Item, where the EWS Managed API sets that response's
            // Result and ErrorCode.
            JToken items = call("GetItems", new JObject { ["Ids"] = new JArray(itemIds.Select(id => id.UniqueId)) });
            ServiceResponseCollection<GetItemResponse> responses = new ServiceResponseCollection<GetItemResponse>();
            foreach (JToken item in items)
            {
                responses.Add(new GetItemResponse { Item = item.Type == JTokenType.Null ? null : Item.create(this, (JObject)item) });
            }
            responses.OverallResult = responses.Any(r => r.Item == null) ? ServiceResult.Error : ServiceResult.Success;
            return responses;
        }

        public ChangeCollection<ItemChange> SyncFolderItems(FolderId syncFolderId, PropertySet propertySet, IEnumerable<ItemId> ignoredItemIds, int maxChangesReturned, SyncFolderItemsScope syncScope, string syncState)
        {
            // The property set, ignored ids and scope are not sent, and each change is reported as
            // Create, unlike the EWS Managed API, which also reports updates, deletions and
            // read-flag changes.
            JToken result = call("SyncFolderItems", new JObject { ["Folder"] = syncFolderId.json(), ["SyncState"] = syncState, ["Max"] = maxChangesReturned });
            ChangeCollection<ItemChange> changes = new ChangeCollection<ItemChange> { SyncState = (string)result["SyncState"] };
            foreach (JToken item in result["Changes"])
            {
                changes.Add(new ItemChange { ChangeType = ChangeType.Create, Item = Item.create(this, (JObject)item) });
            }
            return changes;
        }

        public FindFoldersResults FindFolders(FolderId parentFolderId, FolderView view)
        {
            FindFoldersResults results = new FindFoldersResults();
            foreach (JToken folder in call("FindFolders", new JObject { ["Folder"] = parentFolderId.json(), ["Max"] = view.PageSize }))
            {
                results.Folders.Add(new Folder(this, (JObject)folder));
            }
            return results;
        }

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, FolderView view)
        {
            return FindFolders(new FolderId(parentFolderName), view);
        }
    }

    public class Folder
    {
        private ExchangeService service;
        private JObject data;

        public Folder(ExchangeService service) : this(service, new JObject())
        {
        }

        internal Folder(ExchangeService service, JObject data)
        {
            this.service = service;
            this.data = data;
        }

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            return new Folder(service, (JObject)service.call("GetFolder", new JObject { ["Folder"] = id.json() }));
        }

        public FolderId Id
        {
            get { return data["Id"] == null ? null : new FolderId((string)data["Id"]); }
        }

        public string DisplayName
        {
            get { return (string)data["DisplayName"]; }
            set { data["DisplayName"] = value; }
        }

        public string FolderClass
        {
            get { return (string)data["FolderClass"]; }
            set { data["FolderClass"] = value; }
        }

        public int ChildFolderCount
        {
            get { return (int)data["ChildFolderCount"]; }
        }

        public void Load()
        {
            data = Bind(service, Id).data;
        }

        public FindItemsResults<Item> FindItems(ItemView view)
        {
            JToken result = service.call("FindItems", new JObject { ["Folder"] = Id.json(), ["Offset"] = view.Offset, ["Max"] = view.PageSize });
            FindItemsResults<Item> results = new FindItemsResults<Item> { TotalCount = (int)result["TotalCount"], MoreAvailable = (bool)result["MoreAvailable"] };
            foreach (JToken item in result["Items"])
            {
                results.Items.Add(Item.create(service, (JObject)item));
            }
            return results;
        }

        public FindFoldersResults FindFolders(FolderView view)
        {
            return service.FindFolders(Id, view);
        }

        public void Save(FolderId parentFolderId)
        {
            data = (JObject)service.call("CreateFolder", new JObject { ["Folder"] = parentFolderId.json(), ["DisplayName"] = DisplayName, ["FolderClass"] = FolderClass });
        }

        public void Save(WellKnownFolderName parentFolderName)
        {
            Save(new FolderId(parentFolderName));
        }
    }
}
