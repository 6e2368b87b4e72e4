// Stand-in for the SharePoint client object model (Microsoft.SharePoint.Client), which no registry
// here serves. Only what SharePointClient's WSLists and WSCopy use. As in the real client, nothing is
// sent until ExecuteQuery(): it sends what Load() and the methods queued, in order, to the site's
// REST API (<web url>/_api/web/...) and fills the objects from the JSON answers. On Windows the real
// SharePoint client object model takes its place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Web.Script.Serialization;

namespace Microsoft.SharePoint.Client
{
    public enum FileSystemObjectType { Invalid = -1, File = 0, Folder = 1, Web = 2 }

    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public class CamlQuery { }

    public class SubwebQuery { }

    public class SharePointOnlineCredentials : ICredentials
    {
        readonly string userName;
        readonly SecureString password;

        public SharePointOnlineCredentials(string username, SecureString password)
        {
            userName = username;
            this.password = password;
        }

        public NetworkCredential GetCredential(Uri uri, string authType) { return new NetworkCredential(userName, password); }
    }

    public class WebRequestExecutor
    {
        internal WebRequestExecutor(HttpWebRequest request) { WebRequest = request; }

        public HttpWebRequest WebRequest { get; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        internal WebRequestEventArgs(WebRequestExecutor executor) { WebRequestExecutor = executor; }

        public WebRequestExecutor WebRequestExecutor { get; }
    }

    public class ClientContext
    {
        readonly List<Tuple<string, string, ClientObject>> queue = new List<Tuple<string, string, ClientObject>>();

        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
            Web = new Web(this, webFullUrl);
        }

        public string Url { get; }
        public Web Web { get; }
        public ICredentials Credentials { get; set; }

        public event EventHandler<WebRequestEventArgs> ExecutingWebRequest;

        public void Load<T>(T clientObject) where T : ClientObject
        {
            // An object that a queued method fills (GetItems) needs no second request.
            if (!queue.Any(q => q.Item3 == clientObject))
                Queue("GET", clientObject.Path, clientObject);
        }

        internal void Queue(string method, string url, ClientObject target)
        {
            queue.Add(Tuple.Create(method, url, target));
        }

        public void ExecuteQuery()
        {
            var requests = queue.ToArray();
            queue.Clear();
            JavaScriptSerializer json = new JavaScriptSerializer();
            // Each queued entry is its own HTTP request, sent one after another, so a failure
            // leaves the earlier ones done and drops the rest; the real client sends the whole
            // batch in one request.
            foreach (var q in requests)
            {
                HttpWebRequest request = (HttpWebRequest)System.Net.WebRequest.Create(q.Item2);
                request.Method = q.Item1;
                request.Accept = "application/json";
                request.Credentials = Credentials;
                if (q.Item1 == "POST")
                    request.ContentLength = 0;
                ExecutingWebRequest?.Invoke(this, new WebRequestEventArgs(new WebRequestExecutor(request)));
                try
                {
                    using (WebResponse response = request.GetResponse())
                    using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                    {
                        var answer = (Dictionary<string, object>)json.DeserializeObject(reader.ReadToEnd());
                        q.Item3?.Fill(answer);
                    }
                }
                catch (WebException e) when (e.Response != null)
                {
                    string body;
                    using (e.Response)
                    using (StreamReader reader = new StreamReader(e.Response.GetResponseStream()))
                        body = reader.ReadToEnd();
                    var error = json.DeserializeObject(body) as Dictionary<string, object>;
                    if (error == null || !error.ContainsKey("error"))
                        throw;
                    // The server's message is thrown as a plain Exception; the real client throws
                    // a ServerException.
                    throw new Exception((string)((Dictionary<string, object>)error["error"])["message"], e);
                }
            }
        }
    }

    /// <summary>
    /// A property that ExecuteQuery has not filled reads as null or zero here, while the real
    /// client throws PropertyOrFieldNotInitializedException.
    /// </summary>
    public class ClientObject
    {
        internal ClientObject(ClientContext context, string path)
        {
            Context = context;
            Path = path;
        }

        internal ClientContext Context { get; }

        /// <summary>The REST url of this object.</summary>
        internal string Path { get; }

        /// <summary>The REST url of the web that holds the object at path.</summary>
        internal static string WebPath(string path) { return path.Substring(0, path.IndexOf("/_api/web") + "/_api/web".Length); }

        /// <summary>Sets each property that the answer names.</summary>
        internal virtual void Fill(Dictionary<string, object> answer)
        {
            foreach (var pair in answer)
            {
                var property = GetType().GetProperty(pair.Key);
                if (property == null || !property.CanWrite || pair.Value == null)
                    continue;
                Type type = property.PropertyType;
                property.SetValue(this, type.IsEnum ? Enum.ToObject(type, pair.Value) : Convert.ChangeType(pair.Value, type));
            }
        }
    }

    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        readonly List<T> items = new List<T>();
        readonly Func<Dictionary<string, object>, T> create;

        internal ClientObjectCollection(ClientContext context, string path, Func<Dictionary<string, object>, T> create) : base(context, path)
        {
            this.create = create;
        }

        internal override void Fill(Dictionary<string, object> answer)
        {
            items.Clear();
            foreach (Dictionary<string, object> value in (object[])answer["value"])
            {
                T item = create(value);
                item.Fill(value);
                items.Add(item);
            }
        }

        public IEnumerator<T> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Web : ClientObject
    {
        internal Web(ClientContext context, string url) : base(context, url.TrimEnd('/') + "/_api/web")
        {
            Lists = new ListCollection(context, Path + "/lists");
        }

        public string Title { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public ListCollection Lists { get; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(Context, Path + "/GetFileByServerRelativeUrl('" + serverRelativeUrl + "')");
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(Context, Path + "/GetFolderByServerRelativeUrl('" + serverRelativeUrl + "')");
        }

        public WebCollection GetSubwebsForCurrentUser(SubwebQuery query)
        {
            // The SubwebQuery is ignored and the filters are fixed here; the real client sends the
            // query's template and configuration filters.
            return new WebCollection(Context, Path + "/GetSubwebsFilteredForCurrentUser(nWebTemplateFilter=-1,nConfigurationFilter=0)");
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
        internal WebCollection(ClientContext context, string path) : base(context, path, v => new Web(context, (string)v["Url"])) { }
    }

    public class List : ClientObject
    {
        internal List(ClientContext context, string path) : base(context, path)
        {
            RootFolder = new Folder(context, path + "/RootFolder");
        }

        public string Title { get; private set; }
        public int BaseTemplate { get; private set; }
        public bool EnableVersioning { get; private set; }
        public bool EnableMinorVersions { get; private set; }
        public Folder RootFolder { get; }

        public ListItemCollection GetItems(CamlQuery query)
        {
            // The CamlQuery is ignored and the POST carries no body, so no query reaches the
            // server; the real client sends the query's view.
            ListItemCollection items = new ListItemCollection(Context, Path + "/GetItems");
            Context.Queue("POST", items.Path, items);
            return items;
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientContext context, string path) : base(context, path, v => new List(context, path + "/GetByTitle('" + v["Title"] + "')")) { }

        public List GetByTitle(string title)
        {
            return new List(Context, Path + "/GetByTitle('" + title + "')");
        }
    }

    public class ListItem : ClientObject
    {
        internal ListItem(ClientContext context, string path) : base(context, path) { }

        public FileSystemObjectType FileSystemObjectType { get; private set; }
        public Dictionary<string, object> FieldValues { get; private set; }

        internal override void Fill(Dictionary<string, object> answer)
        {
            base.Fill(answer);
            FieldValues = answer;
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
        internal ListItemCollection(ClientContext context, string path) : base(context, path, v => new ListItem(context, path)) { }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string path) : base(context, path)
        {
            Files = new FileCollection(context, path + "/Files");
            Folders = new FolderCollection(context, path + "/Folders");
        }

        public string Name { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public FileCollection Files { get; }
        public FolderCollection Folders { get; }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal FolderCollection(ClientContext context, string path)
            : base(context, path, v => new Folder(context, WebPath(path) + "/GetFolderByServerRelativeUrl('" + v["ServerRelativeUrl"] + "')")) { }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, string path) : base(context, path) { }

        public string Name { get; private set; }
        public string ServerRelativeUrl { get; private set; }
        public int MinorVersion { get; private set; }

        public void CheckOut()
        {
            Context.Queue("POST", Path + "/CheckOut()", null);
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            Context.Queue("POST", Path + "/CheckIn(comment='" + Uri.EscapeDataString(comment) + "',checkintype=" + (int)checkInType + ")", null);
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(ClientContext context, string path)
            : base(context, path, v => new File(context, WebPath(path) + "/GetFileByServerRelativeUrl('" + v["ServerRelativeUrl"] + "')")) { }
    }
}
