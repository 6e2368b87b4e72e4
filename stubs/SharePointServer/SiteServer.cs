// Stand-in for a SharePoint server, which cannot be had here: it serves a site from a folder over
// HttpListener, answering the client object model's REST requests (<web url>/_api/web/...) with JSON
// and plain GET and PUT for files. A web is a folder with a web.json (Title, Lists); its subwebs are
// its subfolders that hold one. Check-outs and versions are kept in memory.
// Start: SharePointServer <site folder> <listener prefix> [user password]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SharePointServer
{
    /// <summary>
    /// Answers each request by matching its path against the api pattern, building the answers from
    /// web.json files, folder listings and in-memory state, and reads or writes any other path as a
    /// file under the site folder.
    /// </summary>
    public class ListInfo
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public int BaseTemplate { get; set; }
        public bool EnableVersioning { get; set; }
        public bool EnableMinorVersions { get; set; }
    }

    public class WebInfo
    {
        public string Title { get; set; }
        public List<ListInfo> Lists { get; set; }
    }

    public class SiteServer
    {
        readonly string root, user, password;
        readonly HttpListener listener = new HttpListener();
        readonly JavaScriptSerializer json = new JavaScriptSerializer();
        readonly HashSet<string> checkedOut = new HashSet<string>();
        readonly Dictionary<string, int> minorVersions = new Dictionary<string, int>();

        static readonly Regex api = new Regex(@"^(?<web>.*?)/_api/web(?:/(?<op>lists/GetByTitle|GetFileByServerRelativeUrl|GetFolderByServerRelativeUrl)\('(?<arg>[^']*)'\))?(?<sub>.*)$");
        static readonly Regex checkIn = new Regex(@"^/CheckIn\(comment='(?<comment>.*)',checkintype=(?<type>\d+)\)$");

        public static void Main(string[] args)
        {
            if (args.Length != 2 && args.Length != 4)
            {
                Console.WriteLine("usage: SharePointServer <site folder> <listener prefix> [user password]");
                return;
            }
            new SiteServer(args[0], args[1], args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null).Start();
            Console.WriteLine("Serving " + Path.GetFullPath(args[0]) + " at " + args[1]);
            Thread.Sleep(Timeout.Infinite);
        }

        public SiteServer(string siteFolder, string prefix, string user, string password)
        {
            root = Path.GetFullPath(siteFolder);
            this.user = user;
            this.password = password;
            listener.Prefixes.Add(prefix);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    // A closed listener or a client gone away ends one request, not the server.
                    try { Handle(listener.GetContext()); }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() { listener.Close(); }

        void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                // Only Basic credentials are checked here and no X-RequestDigest header is
                // required, unlike SharePoint, which needs a form digest on REST calls that change
                // data.
                if (!Authorized(context.Request.Headers["Authorization"]))
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"SharePoint\"");
                    throw new SiteException(401, "Access denied. You do not have permission to perform this action or access this resource.");
                }
                string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
                Match m = api.Match(path);
                if (m.Success)
                    Answer(response, Api(context.Request.Url.GetLeftPart(UriPartial.Authority), m));
                else if (context.Request.HttpMethod == "PUT")
                    Put(path, context.Request.InputStream, response);
                else
                    Send(response, System.IO.File.ReadAllBytes(FileOf(path)), "application/octet-stream");
            }
            catch (Exception e)
            {
                SiteException error = e as SiteException ?? new SiteException(500, e.Message);
                response.StatusCode = error.Status;
                // The error is given as a plain error.message string, whereas SharePoint's verbose
                // JSON puts the text in message.value and adds a code beside it.
                Answer(response, new { error = new { message = error.Message } });
            }
            response.Close();
        }

        bool Authorized(string authorization)
        {
            if (user == null)
                return true;
            if (authorization == null || !authorization.StartsWith("Basic "))
                return false;
            string[] pair = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return pair.Length == 2 && pair[0].Substring(pair[0].LastIndexOf('\\') + 1) == user && pair[1] == password;
        }

        object Api(string authority, Match m)
        {
            string webUrl = m.Groups["web"].Value, arg = m.Groups["arg"].Value, sub = m.Groups["sub"].Value;
            WebInfo web = WebAt(webUrl) ?? throw new SiteException(404, "No web at " + webUrl + "/.");
            if (!arg.StartsWith("/"))
                arg = webUrl + "/" + arg;
            switch (m.Groups["op"].Value)
            {
                case "":
                    if (sub == "")
                        return WebJson(authority, webUrl, web);
                    if (sub == "/lists")
                        return new { value = web.Lists };
                    // The filter arguments and the user's permissions are ignored, so every
                    // subfolder holding a web.json is returned, unlike SharePoint, which filters
                    // by what the current user may see.
                    if (sub.StartsWith("/GetSubwebsFilteredForCurrentUser("))
                        return new
                        {
                            value = Directory.GetDirectories(FolderOf(webUrl)).Select(d => webUrl + "/" + Path.GetFileName(d))
                                .Where(w => WebAt(w) != null).Select(w => WebJson(authority, w, WebAt(w)))
                        };
                    break;
                case "lists/GetByTitle":
                    ListInfo list = web.Lists.FirstOrDefault(l => l.Title == m.Groups["arg"].Value)
                        ?? throw new SiteException(404, "List '" + m.Groups["arg"].Value + "' does not exist at site with URL '" + authority + webUrl + "'.");
                    string listUrl = webUrl + "/" + list.Url;
                    if (sub == "")
                        return list;
                    if (sub == "/RootFolder")
                        return FolderJson(listUrl);
                    // The request body is ignored, so a CAML query sent to GetItems is not applied
                    // as it would be in SharePoint.
                    if (sub == "/GetItems")
                        return new
                        {
                            value = Entries(listUrl).Select(u => new Dictionary<string, object> {
                                { "FileSystemObjectType", Directory.Exists(FolderOf(u)) ? 1 : 0 }, { "FileLeafRef", Path.GetFileName(u) }, { "FileRef", u } })
                        };
                    break;
                case "GetFileByServerRelativeUrl":
                    if (!System.IO.File.Exists(FolderOf(arg)))
                        throw new SiteException(404, "File Not Found.");
                    if (sub == "")
                        return FileJson(arg);
                    if (sub == "/CheckOut()")
                    {
                        if (!checkedOut.Add(arg))
                            throw new SiteException(400, "The file \"" + arg + "\" is checked out for editing.");
                        return new { };
                    }
                    Match c = checkIn.Match(sub);
                    if (c.Success)
                    {
                        if (!checkedOut.Remove(arg))
                            throw new SiteException(400, "The file \"" + arg + "\" is not checked out.");
                        // The check-in comment is dropped and no major version is kept. Type 1
                        // (major) only resets the minor number to 0, and type 2 (overwrite) leaves
                        // it unchanged.
                        int type = int.Parse(c.Groups["type"].Value);
                        if (type == 0)
                            minorVersions[arg] = Minor(arg) + 1;
                        else if (type == 1)
                            minorVersions[arg] = 0;
                        return new { };
                    }
                    break;
                case "GetFolderByServerRelativeUrl":
                    if (!Directory.Exists(FolderOf(arg)))
                        throw new SiteException(404, "File Not Found.");
                    if (sub == "")
                        return FolderJson(arg);
                    if (sub == "/Files")
                        return new { value = Entries(arg).Where(u => System.IO.File.Exists(FolderOf(u))).Select(FileJson) };
                    if (sub == "/Folders")
                        return new { value = Entries(arg).Where(u => Directory.Exists(FolderOf(u))).Select(FolderJson) };
                    break;
            }
            throw new SiteException(400, "Unknown request " + m.Value + ".");
        }

        WebInfo WebAt(string webUrl)
        {
            string file = Path.Combine(FolderOf(webUrl), "web.json");
            return System.IO.File.Exists(file) ? json.Deserialize<WebInfo>(System.IO.File.ReadAllText(file)) : null;
        }

        object WebJson(string authority, string webUrl, WebInfo web)
        {
            return new { web.Title, ServerRelativeUrl = webUrl == "" ? "/" : webUrl, Url = authority + webUrl };
        }

        object FolderJson(string url) { return new { Name = Path.GetFileName(url), ServerRelativeUrl = url }; }

        /// <summary>
        /// Has no MajorVersion or check-out fields, unlike SharePoint's File resource.
        /// </summary>
        object FileJson(string url) { return new { Name = Path.GetFileName(url), ServerRelativeUrl = url, MinorVersion = Minor(url) }; }

        int Minor(string url) { return minorVersions.TryGetValue(url, out int minor) ? minor : 0; }

        /// <summary>The server-relative urls of what the folder at url holds; none when it does not exist.</summary>
        IEnumerable<string> Entries(string url)
        {
            string folder = FolderOf(url);
            return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder).OrderBy(e => e).Select(e => url.TrimEnd('/') + "/" + Path.GetFileName(e)) : new string[0];
        }

        string FolderOf(string url)
        {
            return Path.Combine(root, url.TrimStart('/'));
        }

        string FileOf(string url)
        {
            string file = FolderOf(url);
            return System.IO.File.Exists(file) ? file : throw new SiteException(404, "File Not Found.");
        }

        void Put(string url, Stream body, HttpListenerResponse response)
        {
            string file = FolderOf(url);
            if (!Directory.Exists(Path.GetDirectoryName(file)))
            {
                string error = "The folder " + url.Substring(0, url.LastIndexOf('/') + 1) + " does not exist.";
                response.AddHeader("X-MSDAVEXT_Error", "0x80070003;" + Uri.EscapeDataString(error));
                throw new SiteException(409, error);
            }
            using (FileStream stream = System.IO.File.Create(file))
                body.CopyTo(stream);
        }

        void Answer(HttpListenerResponse response, object answer)
        {
            Send(response, Encoding.UTF8.GetBytes(json.Serialize(answer)), "application/json");
        }

        void Send(HttpListenerResponse response, byte[] body, string type)
        {
            response.ContentType = type;
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
        }
    }

    class SiteException : Exception
    {
        public SiteException(int status, string message) : base(message) { Status = status; }

        public int Status { get; }
    }
}
