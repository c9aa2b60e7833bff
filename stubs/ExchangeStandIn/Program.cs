// Stand-in for Exchange Online: `mono ExchangeStandIn.exe PORT STOREDIR`, on 127.0.0.1 only.
// Serves autodiscover and the EWS operations that stubs/Microsoft.Exchange.WebServices sends as JSON, on one
// file a mailbox, STOREDIR/SMTP.json: the folder tree under the mailbox root, read for each request and
// written back after each change. No sign-in is asked for.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ExchangeStandIn
{
    class Program
    {
        const string autodiscover = "/autodiscover/autodiscover.json/v1.0/";
        static int port;
        static string storedir;
        static JObject root;
        static bool changed;

        static void Main(string[] args)
        {
            port = int.Parse(args[0]);
            storedir = args[1];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("Exchange stand-in on http://127.0.0.1:" + port + "/ over " + storedir);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body;
                try
                {
                    body = handle(context.Request);
                }
                catch (FileNotFoundException ex)
                {
                    context.Response.StatusCode = 404;
                    body = new JObject { ["Error"] = ex.Message }.ToString();
                }
                catch (Exception ex)
                {
                    context.Response.StatusCode = 500;
                    body = new JObject { ["Error"] = ex.Message }.ToString();
                }
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string storefile(string smtp)
        {
            string file = Path.Combine(storedir, smtp + ".json");
            if (smtp.Contains("/") || smtp.Contains("\\") || !File.Exists(file))
            {
                throw new FileNotFoundException("No mailbox " + smtp);
            }
            return file;
        }

        static string handle(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            // The Protocol query of the autodiscover request is ignored and EWS is always named,
            // whereas Exchange Online's v1.0 JSON autodiscover answers for the protocol the
            // request asks for.
            if (request.HttpMethod == "GET" && path.StartsWith(autodiscover))
            {
                storefile(Uri.UnescapeDataString(path.Substring(autodiscover.Length)));
                return new JObject { ["Protocol"] = "EWS", ["Url"] = "http://127.0.0.1:" + port + "/EWS/Exchange.asmx" }.ToString();
            }
            if (request.HttpMethod != "POST" || path != "/EWS/Exchange.asmx")
            {
                throw new FileNotFoundException("No such page " + path);
            }
            JObject call;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                call = (JObject)JsonConvert.DeserializeObject(reader.ReadToEnd(), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            }
            string file = storefile((string)call["Mailbox"] ?? (string)call.SelectToken("Folder.Mailbox"));
            root = (JObject)JsonConvert.DeserializeObject(File.ReadAllText(file), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            changed = false;
            normalize(root);
            JToken result = operation(call);
            if (changed)
            {
                File.WriteAllText(file, root.ToString(Formatting.Indented));
            }
            return result.ToString(Formatting.None);
        }

        static JToken operation(JObject call)
        {
            string name = (string)call["Operation"];
            if (name == "GetItems")
            {
                // An unknown id gives a null entry in the array here, where Exchange Online
                // answers that id with an ErrorItemNotFound response.
                return new JArray(call["Ids"].Select(id => (object)lookup((string)id)));
            }
            if (name == "GetOccurrence")
            {
                return occurrence(master((string)call["Id"]), (int)call["Index"]);
            }
            if (name == "GetRecurringMaster")
            {
                return output(master((string)call["Id"]));
            }
            JObject folder = findfolder(root, (JObject)call["Folder"]);
            if (name == "GetFolder")
            {
                return summary(folder);
            }
            if (name == "FindFolders")
            {
                return new JArray(list(folder, "Folders").Take((int)call["Max"]).Select(child => summary((JObject)child)));
            }
            if (name == "FindItems")
            {
                JArray items = list(folder, "Items");
                int offset = (int)call["Offset"];
                JArray page = new JArray(items.Skip(offset).Take((int)call["Max"]).Select(item => output((JObject)item)));
                return new JObject { ["TotalCount"] = items.Count, ["Items"] = page, ["MoreAvailable"] = offset + page.Count < items.Count };
            }
            if (name == "SyncFolderItems")
            {
                // The sync state here is a change number written as a decimal string, not the
                // opaque state Exchange Online hands out. Only items whose change number exceeds
                // it come back, and deletions are never reported, unlike Exchange Online, which
                // reports them.
                long state = call["SyncState"].Type == JTokenType.Null ? 0 : long.Parse((string)call["SyncState"]);
                List<JObject> items = list(folder, "Items").Cast<JObject>().Where(item => (long)item["ChangeNumber"] > state).OrderBy(item => (long)item["ChangeNumber"]).Take((int)call["Max"]).ToList();
                string syncstate = items.Count > 0 ? items.Last()["ChangeNumber"].ToString() : state.ToString();
                return new JObject { ["SyncState"] = syncstate, ["Changes"] = new JArray(items.Select(output)) };
            }
            if (name == "CreateFolder")
            {
                JObject created = new JObject { ["DisplayName"] = call["DisplayName"], ["FolderClass"] = call["FolderClass"], ["Folders"] = new JArray(), ["Items"] = new JArray() };
                list(folder, "Folders").Add(created);
                normalize(created);
                return summary(created);
            }
            if (name == "CreateItem")
            {
                JObject item = (JObject)call["Item"];
                item.Remove("Id");
                item.Remove("ChangeNumber");
                list(folder, "Items").Add(item);
                normalize(folder);
                return output(item);
            }
            // Only the operations above are served; others that Exchange Online serves, such as
            // updating or deleting items, end in a 500 here.
            throw new Exception("Unknown operation " + name);
        }

        static JArray list(JObject folder, string name)
        {
            if (folder[name] == null)
            {
                folder[name] = new JArray();
            }
            return (JArray)folder[name];
        }

        // gives ids, change numbers, modification times and subjects to what has none
        static void normalize(JObject folder)
        {
            if (folder["Id"] == null)
            {
                folder["Id"] = newid();
                changed = true;
            }
            foreach (JObject item in list(folder, "Items"))
            {
                if (item["Id"] == null)
                {
                    item["Id"] = newid();
                    changed = true;
                }
                if (item["ChangeNumber"] == null)
                {
                    root["LastChange"] = (long)(root["LastChange"] ?? 0) + 1;
                    item["ChangeNumber"] = root["LastChange"];
                    item["LastModifiedTime"] = item["LastModifiedTime"] ?? DateTime.UtcNow.ToString("o");
                    changed = true;
                }
                if (item["Subject"] == null && subject((string)item["MimeContent"]) != null)
                {
                    item["Subject"] = subject((string)item["MimeContent"]);
                    changed = true;
                }
            }
            foreach (JObject child in list(folder, "Folders"))
            {
                normalize(child);
            }
        }

        static string newid()
        {
            byte[] bytes = new byte[114];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return Convert.ToBase64String(bytes);
        }

        // the MIME "Subject:", iCal "SUMMARY:" or vCard "FN:" line
        static string subject(string mime)
        {
            foreach (string line in (mime ?? "").Split('\n'))
            {
                foreach (string field in new[] { "Subject:", "SUMMARY:", "FN:" })
                {
                    if (line.StartsWith(field, StringComparison.OrdinalIgnoreCase))
                    {
                        return line.Substring(field.Length).Trim();
                    }
                }
            }
            return null;
        }

        static JObject summary(JObject folder)
        {
            return new JObject { ["Id"] = folder["Id"], ["DisplayName"] = folder["DisplayName"], ["FolderClass"] = folder["FolderClass"], ["ChildFolderCount"] = list(folder, "Folders").Count };
        }

        static JObject findfolder(JObject folder, JObject id)
        {
            if ((string)id["WellKnown"] == "MsgFolderRoot" || (string)folder["Id"] == (string)id["Id"])
            {
                return folder;
            }
            foreach (JObject child in list(folder, "Folders"))
            {
                JObject found = findfolder(child, id);
                if (found != null)
                {
                    return found;
                }
            }
            if (folder == root)
            {
                throw new Exception("The specified folder could not be found in the store.");
            }
            return null;
        }

        static IEnumerable<JObject> allitems(JObject folder)
        {
            return list(folder, "Items").Cast<JObject>().Concat(list(folder, "Folders").SelectMany(child => allitems((JObject)child)));
        }

        static JObject stored(string id)
        {
            return allitems(root).FirstOrDefault(item => (string)item["Id"] == id);
        }

        // a stored item, or an occurrence of a recurring master; null for an unknown id
        static JObject lookup(string id)
        {
            JObject item = stored(id);
            if (item != null)
            {
                return output(item);
            }
            int index;
            JObject series = occurrencemaster(id, out index);
            return series == null ? null : occurrence(series, index);
        }

        // an occurrence's id is its master's with the last 8 characters holding "OC" and the index
        static string occurrenceid(JObject series, int index)
        {
            return ((string)series["Id"]).Substring(0, 144) + Convert.ToBase64String(new byte[] { (byte)'O', (byte)'C', 0, 0, (byte)(index >> 8), (byte)index });
        }

        static JObject occurrencemaster(string id, out int index)
        {
            index = 0;
            byte[] tail;
            try
            {
                tail = Convert.FromBase64String(id.Substring(144));
            }
            catch (Exception)
            {
                return null;
            }
            if (id.Length != 152 || tail[0] != 'O' || tail[1] != 'C')
            {
                return null;
            }
            index = tail[4] * 256 + tail[5];
            return allitems(root).FirstOrDefault(item => (string)item["AppointmentType"] == "RecurringMaster" && ((string)item["Id"]).StartsWith(id.Substring(0, 144)));
        }

        static JObject master(string id)
        {
            int index;
            JObject series = occurrencemaster(id, out index) ?? stored(id);
            if (series == null || (string)series["AppointmentType"] != "RecurringMaster")
            {
                throw new Exception("The item is not part of a recurring series.");
            }
            return series;
        }

        static DateTime time(JToken value)
        {
            return DateTime.Parse((string)value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }

        // index and start of each occurrence the master's Recurrence (Pattern Daily or Weekly, Interval,
        // NumberOfOccurrences or EndDate, Modified: index to start, Deleted: indexes) gives, deleted ones included
        static List<KeyValuePair<int, DateTime>> occurrences(JObject series)
        {
            JObject recurrence = (JObject)series["Recurrence"];
            string pattern = (string)recurrence["Pattern"];
            // Only Daily and Weekly patterns are served here; Exchange Online also serves monthly
            // and yearly recurrences.
            if (pattern != "Daily" && pattern != "Weekly")
            {
                throw new Exception("Recurrence pattern not served: " + pattern);
            }
            int days = (pattern == "Daily" ? 1 : 7) * (int)(recurrence["Interval"] ?? 1);
            List<KeyValuePair<int, DateTime>> all = new List<KeyValuePair<int, DateTime>>();
            for (int index = 1; recurrence["NumberOfOccurrences"] != null ? index <= (int)recurrence["NumberOfOccurrences"] : time(series["Start"]).AddDays(days * (index - 1)) <= time(recurrence["EndDate"]); index++)
            {
                all.Add(new KeyValuePair<int, DateTime>(index, time(series["Start"]).AddDays(days * (index - 1))));
            }
            return all;
        }

        static bool deleted(JObject series, int index)
        {
            return series["Recurrence"]["Deleted"] != null && series["Recurrence"]["Deleted"].Any(value => (int)value == index);
        }

        static JToken modified(JObject series, int index)
        {
            return series["Recurrence"]["Modified"] == null ? null : series["Recurrence"]["Modified"][index.ToString()];
        }

        static JObject occurrenceinfo(JObject series, KeyValuePair<int, DateTime> occurrence)
        {
            JToken start = modified(series, occurrence.Key);
            return new JObject { ["ItemId"] = occurrenceid(series, occurrence.Key), ["Start"] = start == null ? occurrence.Value : time(start) };
        }

        static JObject occurrence(JObject series, int index)
        {
            KeyValuePair<int, DateTime> found = occurrences(series).FirstOrDefault(occurrence => occurrence.Key == index);
            if (found.Key == 0 || deleted(series, index))
            {
                throw new Exception("Occurrence index is out of recurrence range or deleted: " + index);
            }
            JObject item = (JObject)series.DeepClone();
            item.Remove("Recurrence");
            item["Id"] = occurrenceid(series, index);
            item["AppointmentType"] = modified(series, index) == null ? "Occurrence" : "Exception";
            item["Start"] = occurrenceinfo(series, found)["Start"];
            return item;
        }

        // what a client sees of a stored item: a recurring master with its occurrences
        static JObject output(JObject item)
        {
            if ((string)item["AppointmentType"] != "RecurringMaster")
            {
                return item;
            }
            JObject series = (JObject)item.DeepClone();
            List<KeyValuePair<int, DateTime>> all = occurrences(item);
            List<KeyValuePair<int, DateTime>> kept = all.Where(occurrence => !deleted(item, occurrence.Key)).ToList();
            JArray modifiedlist = new JArray(kept.Where(occurrence => modified(item, occurrence.Key) != null).Select(occurrence => occurrenceinfo(item, occurrence)));
            JArray deletedlist = new JArray(all.Where(occurrence => deleted(item, occurrence.Key)).Select(occurrence => new JObject { ["Start"] = occurrence.Value }));
            series["FirstOccurrence"] = kept.Count > 0 ? occurrenceinfo(item, kept.First()) : null;
            series["LastOccurrence"] = kept.Count > 0 ? occurrenceinfo(item, kept.Last()) : null;
            series["ModifiedOccurrences"] = modifiedlist.Count > 0 ? modifiedlist : null;
            series["DeletedOccurrences"] = deletedlist.Count > 0 ? deletedlist : null;
            return series;
        }
    }
}
