/*
 * Walks a site from the command line. It reads the web's title and server-relative url, lists the
 * document libraries and the first library's content, and reads each subsite's title. It then
 * uploads the local file into the first library, downloads it beside the original, checks it out
 * and in, and reads its versioning type. Each step goes through Fail at its first error, so the
 * exit code is 0 on success, 1 on a reported error and 2 on wrong usage.
 */
using System;
using System.IO;
using System.Linq;
using SharePointClient;

namespace Example
{
    /// <summary>
    /// Usage: Example <site url> <user> <password> <local file>
    /// Shows what the site holds, then sends the file to its first library and fetches it back.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: Example <site url> <user> <password> <local file>");
                return 2;
            }
            string siteUrl = args[0], file = args[3], error;
            WSLists lists = new WSLists();
            lists.Initialize("", 0, "", "", args[1], args[2], "", siteUrl);
            WSCopy copy = new WSCopy();
            copy.Initialize("", 0, "", "", args[1], args[2], "", siteUrl);

            if (!lists.GetServerRelativeUrlAndTitle(out string serverRelativeUrl, out string title, out error))
                return Fail(error);
            Console.WriteLine("Web: " + title + " (" + serverRelativeUrl + ")");

            if (!lists.GetDocumentLibraries(out string[] libraries, out error))
                return Fail(error);
            Console.WriteLine("Libraries: " + string.Join(", ", libraries));
            // Entries have the form title;folder, so "Documents;Shared Documents" gives the list
            // title "Documents" for GetFolderContent and the folder "Shared Documents" for the
            // upload url.
            string[] library = libraries[0].Split(';');

            if (!lists.GetFolderContent(library[0], out string[] names, out string[] urls, out int[] types, out error))
                return Fail(error);
            for (int i = 0; i < names.Length; i++)
                Console.WriteLine((types[i] == 1 ? "  file   " : "  folder ") + names[i] + "  " + urls[i]);

            if (!lists.GetSubSites(out ISubSiteCollection subsites, out error))
                return Fail(error);
            for (int i = 0; i < subsites.Count; i++)
            {
                subsites.GetSubSite(i).GetServerRelativeUrlAndTitle(out serverRelativeUrl, out title, out error);
                Console.WriteLine("Subsite: " + title + " (" + serverRelativeUrl + ")");
            }

            string fileUrl = siteUrl + "/" + library[1] + "/" + Path.GetFileName(file), back = file + ".downloaded";
            if (!copy.UploadFile(fileUrl, file, out error, out int code))
                return Fail(error);
            Console.WriteLine("Uploaded " + fileUrl);
            if (!copy.DownloadFile(fileUrl, back, out error))
                return Fail(error);
            Console.WriteLine("Downloaded " + back + (File.ReadAllBytes(back).SequenceEqual(File.ReadAllBytes(file)) ? ": unchanged" : ": CHANGED"));

            // The || stops at a failed check-out, so the check-in runs only on a file this run
            // checked out; its type "0" is parsed as a number.
            if (!lists.CheckoutFile(fileUrl, "", "", out error) || !lists.CheckInFile(fileUrl, "Checked in by the example", "0", out error))
                return Fail(error);
            Console.WriteLine("Checked out and in");
            if (!lists.GetVersioningTypeForFile(fileUrl, out int versioningType, out int minor, out error))
                return Fail(error);
            Console.WriteLine("Versioning type: " + versioningType + ", minor version: " + minor);
            return 0;
        }

        static int Fail(string error)
        {
            Console.WriteLine("Error: " + error);
            return 1;
        }
    }
}
