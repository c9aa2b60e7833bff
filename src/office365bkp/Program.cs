/*
 * Console entry point that backs up or restores one mailbox, with the parameters taken from a text
 * file. A named mutex keeps a second copy from running at the same time. Backup passes the
 * parameters to DobackupEWS. Restore either passes a single file to Dorestore or, for a .linc
 * archive, reads a list of file pairs from backup.ini in the archive's folder. Each listed pair is
 * extracted into that folder, restored, and then deleted.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using office365lib;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Threading;
using Ionic.Zip;
namespace office365bkp
{
    class Program
    {
        /// <summary>
        /// Held in a static field so the mutex object stays referenced while Main runs.
        /// </summary>
        static private Mutex mutex = null;
        [DllImport("kernel32.dll")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        /// <summary>
        /// Win32 INI reader used by getlincfiles.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);


        /// <summary>
        /// Adds to listfile each non-empty piece of the Linc value in the Backup section of
        /// backup.ini, split on '#'. For example, "a#b#" adds "a" and "b". Any exception is
        /// swallowed, so the list can come back empty or partly filled.
        /// </summary>
        public static void getlincfiles(string inifile,ref List<string>listfile)
        {
            try
            {
                // The buffer holds 2550 characters; the API cuts longer values to that size.
                StringBuilder temp = new StringBuilder(255 * 10);
                // When inifile is "", the path becomes "\backup.ini".
                GetPrivateProfileString("Backup", "Linc", "", temp, 255 * 10, inifile+"\\backup.ini");
                string lincvalue = temp.ToString();
                if (lincvalue.Length > 0)
                {
                    string[] fileentry = lincvalue.Split(new char[] { '#'});
                    if (fileentry.Length > 0)
                    {
                        for (int i = 0; i < fileentry.Length; i++)
                        {
                            // Skips the empty pieces produced by doubled or trailing '#'.
                            if (fileentry[i].Length > 0 && fileentry[i] != "")
                            {
                                listfile.Add(fileentry[i]);
                            }
                        }
                    }
                }
            }
            catch(Exception er)
            {

            }   
        }
        static void Main(string[] args)
        {
            bool createdNew;
            // Asks to own the mutex named "office365"; if it already exists, this instance exits
            // without doing anything.
            mutex = new Mutex(true, "office365", out createdNew);
            if (!createdNew)
                return;
            // Expects exactly two arguments: the parameters file and "backup" or "restore". Any
            // other count does nothing.
            if (args.Length == 2)
            {
                string infile = args[0];
                string operation = args[1];
                if (File.Exists(infile))
                {
                    StreamReader reader = new StreamReader(infile);
                    if (reader != null)
                    {
                        string content = reader.ReadToEnd();
                        reader.Close();
                        

                        if (content.Length > 0)
                        {
                            // Exactly five CRLF-separated pieces are required. Four lines that
                            // each end in CRLF give five pieces, the last one empty. A file with
                            // LF-only line ends gives too few pieces and nothing runs.
                            string[] contentarr = Regex.Split(content, "\r\n");
                            if (contentarr.Length == 5)
                            {
                                if (operation == "backup")
                                {
                                    // Backup order: user, password, backup file, mailbox. The
                                    // fifth piece is not read.
                                    string username = contentarr[0];
                                    string password = contentarr[1];
                                    string backupfile = contentarr[2];
                                    string mailbox = contentarr[3];

                                    if (String.IsNullOrEmpty(backupfile) == false)
                                    {
                                        office365lib.office365bkp bkr = new office365lib.office365bkp();
                                        bkr.DobackupEWS(username, password, backupfile, mailbox);//office365lib library
                                    }
                                }
                                else if (operation == "restore")
                                {
                                    // Restore order differs from backup: the mailbox comes before
                                    // the file.
                                    string username = contentarr[0];
                                    string password = contentarr[1];
                                    string mailbox = contentarr[2];
                                    string restoreedbfile = contentarr[3];
                                    if (String.IsNullOrEmpty(password) == false)
                                    {
                                        office365lib.office365bkp bkr = new office365lib.office365bkp();
                                        // A case-sensitive ".linc" suffix selects the archive
                                        // path.
                                        if (restoreedbfile.EndsWith(".linc"))
                                        {
                                            List<string> listfile = new List<string>();
                                            string restorefolder = "";
                                            // Takes everything before the last backslash, so
                                            // "D:\bk\x.linc" gives "D:\bk". If there is no
                                            // backslash or it is the first character, the folder
                                            // stays "".
                                            int lendir = restoreedbfile.LastIndexOf('\\');
                                            if(lendir > 0)
                                            {
                                                restorefolder = restoreedbfile.Substring(0, lendir);
                                            }

                                            getlincfiles(restorefolder, ref listfile);
                                            foreach(string st in listfile)
                                            {
                                                string[] parts = st.Split(new char[] { '\u0008' }, StringSplitOptions.RemoveEmptyEntries);
                                                string onlyfileofl = "";
                                                string onlyfiledat = "";
                                                if(parts.Length == 2)
                                                {
                                                    
                                                    // The archive is reopened for every entry. Flattened
                                                    // extraction writes each file straight into
                                                    // restorefolder, overwriting any existing file.
                                                    using (ZipFile archive = ZipFile.Read(restoreedbfile))
                                                    {
                                                        archive.FlattenFoldersOnExtract = true;
                                                        archive[parts[0]].Extract(restorefolder,ExtractExistingFileAction.OverwriteSilently);
                                                        
                                                        // Files are classified by extension. If both names
                                                        // share an extension, the second one replaces the
                                                        // first, and the other path stays "".
                                                        if (File.Exists(restorefolder + "\\"+ parts[0]))
                                                        {
                                                            string restorefile = restorefolder + "\\" + parts[0];
                                                            if (restorefile.EndsWith(".ofl")){
                                                                onlyfileofl = restorefile;
                                                            }
                                                            if (restorefile.EndsWith(".dat"))
                                                            {
                                                                onlyfiledat = restorefile;
                                                            }
                                                        }
                                                        
                                                        archive[parts[1]].Extract(restorefolder,ExtractExistingFileAction.OverwriteSilently);
                                                        if (File.Exists(restorefolder + "\\"+ parts[1]))
                                                        {
                                                            string restorefile = restorefolder + "\\" + parts[1];
                                                            if (restorefile.EndsWith(".ofl"))
                                                            {
                                                                onlyfileofl = restorefile;
                                                            }
                                                            if (restorefile.EndsWith(".dat"))
                                                            {
                                                                onlyfiledat = restorefile;
                                                            }
                                                        }
                                                    }
                                                }
                                                // Restores this pair before moving to the next
                                                // entry.
                                                bkr.Dorestore(username, password, mailbox,onlyfileofl,onlyfiledat);//office365lib library
                                                try
                                                {
                                                    // Extracted files are deleted after each restore
                                                    // whatever the outcome. Failures are ignored, and a
                                                    // "" path fails File.Exists, so no delete is
                                                    // attempted.
                                                    if (File.Exists(onlyfileofl))
                                                    {
                                                        File.Delete(onlyfileofl);
                                                    }
                                                }
                                                catch(Exception f)
                                                {
                                                }

                                                try
                                                {
                                                    if (File.Exists(onlyfiledat))
                                                    {
                                                        File.Delete(onlyfiledat);
                                                    }
                                                }
                                                catch (Exception f)
                                                {
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // A non-.linc file goes in the argument position the
                                            // .linc branch uses for the .ofl file, with "" for the
                                            // second path.
                                            bkr.Dorestore(username, password, mailbox, restoreedbfile,"");//office365lib library
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }
}
