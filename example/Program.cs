/*
 * Example start of the library: lists the folders of a mailbox (or of the public folders) and
 * exports every folder's messages to files, or with --clear blanks the export markers.
 * mono ExchPstExport.Example.exe --user DOMAIN\user --password PW [--serverUrl URL] [--userguid G]
 *     [--publicfolders] [--markitems] [--processmarkitems] [--clear] [--from DATE] [--to DATE]
 *     --destination DIR mailbox@address
 */
using System;
using System.Collections.Generic;
using System.IO;
using ExchPstExport.EWS;
using ExchPstExport.Proto.Json;
using ExchPstExport.Sync;

namespace ExchPstExport.Example
{
    public static class Program
    {
        /// <summary>
        /// Parses the arguments, sets up the DAL, prints the folder tree, then exports or clears
        /// each folder below the root. Returns 0 when all of that finishes and 1 when an exception
        /// is caught inside the try.
        /// </summary>
        public static int Main(string[] args)
        {
            // Keys are stored without their leading dashes and compared ignoring case, and a
            // repeated option keeps its last value. A bare argument becomes the mailbox, so with
            // two bare arguments the later one wins.
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string mailbox = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                {
                    mailbox = args[i];
                }
                else if (Array.IndexOf(new[] { "--publicfolders", "--markitems", "--processmarkitems", "--clear" }, args[i]) >= 0)
                {
                    options[args[i].Substring(2)] = "";
                }
                else
                {
                    // Every other option consumes the argument after it. An option given last
                    // makes args[++i] read past the array, which throws before the try below is
                    // entered.
                    options[args[i].Substring(2)] = args[++i];
                }
            }

            // These three lines run outside the try, so a failure here skips both the error
            // message and the UnInit in finally.
            EwsDAL.Inititialise();
            EEWizDAL dal = EwsDAL.GetDal();
            var wps = new WaitPauseStop();
            // Setting e.Cancel keeps the process alive on Ctrl+C, and Walk sees wps.Stop before
            // the next folder and returns.
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; wps.Stop = true; };
            try
            {
                foreach (var option in options)
                {
                    // Every parsed option is handed to SetOption, flags and from/to/destination
                    // included. Only "user" is renamed, to "user/dom".
                    dal.SetOption(option.Key == "user" ? "user/dom" : option.Key, option.Value);
                }
                string from, to;
                if (options.TryGetValue("from", out from))
                {
                    // DateTime.Parse uses the current culture. An unparsable date throws, is
                    // caught below and gives exit code 1.
                    dal.cutoffTimeStart = DateTime.Parse(from);
                }
                if (options.TryGetValue("to", out to))
                {
                    dal.cutoffTimeEnd = DateTime.Parse(to);
                }
                dal.destination = options.ContainsKey("destination") ? options["destination"] : ".";
                // CreateDirectory does nothing when the folder already exists, and the default "."
                // is the working directory.
                Directory.CreateDirectory(dal.destination);

                dal.Init(mailbox);
                dal.SetXOwner(null, false);
                Tree tree = dal.GetFolders();
                Print(tree, 0);
                // Walk starts at the children of the root, so the root node is printed but never
                // exported or cleared.
                Walk(dal, tree, options.ContainsKey("clear"), mailbox, wps);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Error: " + ex.Message);
                return 1;
            }
            finally
            {
                dal.UnInit();
            }
        }

        private static void Print(Tree node, int depth)
        {
            // Indents two spaces per level, so a folder at depth 3 is indented by six spaces.
            Console.WriteLine("{0}{1} ({2})  fullPath={3}  ID_Path={4}", new string(' ', depth * 2), node.Name, node.Count, node.fullPath, node.ID_Path);
            foreach (Tree child in node.nodes)
            {
                Print(child, depth + 1);
            }
        }

        private static void Walk(EEWizDAL dal, Tree parent, bool clear, string mailbox, WaitPauseStop wps)
        {
            // Depth first: each folder is handled before its subfolders. Stop is checked before
            // every folder at every level, so after Ctrl+C each level of the recursion returns at
            // its next check.
            foreach (Tree node in parent.nodes)
            {
                if (wps.Stop)
                {
                    return;
                }
                if (clear)
                {
                    Console.WriteLine("Clearing " + node.fullPath);
                    dal.ClearEmails(node.ID, subject => { }, wps);
                }
                else
                {
                    Console.WriteLine("== " + node.fullPath);
                    // Each folder gets a new Status with its own GUID. It is passed by ref, so the
                    // counters printed after the call come from whatever object SaveEmails leaves
                    // in status.
                    var status = new Status { Id = Guid.NewGuid().ToString(), DateTimeExported = DateTime.Now, MailboxProvider = mailbox, FolderName = node.fullPath };
                    // Null or empty subjects are not printed, and the rest are indented under the
                    // folder line.
                    dal.SaveEmails(node.ID, subject => { if (!String.IsNullOrEmpty(subject)) Console.WriteLine("   " + subject); },
                        "X-Folder: " + node.fullPath, ref status, wps);
                    Console.WriteLine("   processed {0}, failed {1}, skipped {2}, total {3}", status.Processed, status.Failed, status.Skipped, status.Total);
                }
                Walk(dal, node, clear, mailbox, wps);
            }
        }
    }
}
