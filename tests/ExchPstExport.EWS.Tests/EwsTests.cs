/*
 * Runs the EWS export layer against a StandInServer that serves a fresh copy of the stubs/data
 * tree on a loopback port, so each test can change mailbox state freely. The constructor builds
 * that copy and points the autodiscovery setting at the server. Dal then creates a configured
 * EEWizDAL, and Save runs one folder export into the out directory, whose files Written reads
 * back. Several tests swap the DAL's private binding for FlakyBinding through reflection to drop
 * GetItem calls or record sync batch sizes. Dispose stops the server, deletes the copy and removes
 * the app settings that some tests add.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ExchPstExport.EWS;
using ExchPstExport.EWS.EWS;
using ExchPstExport.Proto.Json;
using ExchPstExport.Sync;
using EwsStandIn;
using Xunit;

namespace ExchPstExport.EWS.Tests
{
    // Each test gets its own stand-in server on a free loopback port, over a copy of stubs/data.
    public class EwsTests : IDisposable
    {
        private readonly StandInServer server;
        /// <summary>
        /// A unique temp directory per test instance, so the server and exported files never
        /// collide between tests.
        /// </summary>
        private readonly string data = Path.Combine(Path.GetTempPath(), "ewstest-" + Guid.NewGuid());
        private readonly string destination;
        private readonly string url;
        private readonly int port;

        public EwsTests()
        {
            string source = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the build output until a folder holding stubs/data is found. TrimEnd
            // drops a trailing slash, so GetDirectoryName removes a real path component and does
            // not just strip the slash.
            while (!Directory.Exists(Path.Combine(source, "stubs", "data")))
            {
                source = Path.GetDirectoryName(source.TrimEnd('/'));
            }
            // The copy is what the server reads and changes, so marking and deleting items leaves
            // the checked-in stub data untouched.
            Copy(Path.Combine(source, "stubs", "data"), data);
            destination = Path.Combine(data, "out");
            Directory.CreateDirectory(destination);
            // Binding to port 0 makes the OS pick a free loopback port. The port is read and
            // released, then handed to the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = new StandInServer(data);
            server.Start(port);
            url = "http://127.0.0.1:" + port + "/EWS/Exchange.asmx";
            NameValueCollection settings = ConfigurationManager.AppSettings;
            // AppSettings is read-only by default. Clearing the non-public IsReadOnly flag lets
            // the tests write keys such as autodiscovery, EWSNumItems and EWSBypassProxy.
            typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
            settings["autodiscovery"] = "http://127.0.0.1:" + port + "/autodiscover/autodiscover.xml";
            UseProxy.DisableProxy(false);
        }

        public void Dispose()
        {
            server.Stop();
            Directory.Delete(data, true);
            // These keys are only added by single tests and are removed here so the next test
            // starts without them.
            ConfigurationManager.AppSettings.Remove("EWSNumItems");
            ConfigurationManager.AppSettings.Remove("EWSBypassProxy");
        }

        /// <summary>
        /// Recursive copy: files first, then each subdirectory under the same name in the target.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>
        /// Builds a DAL for one mailbox. When withUrl is false, no serverUrl is set and the server
        /// must come from autodiscovery.
        /// </summary>
        private EEWizDAL Dal(string mailbox, bool withUrl, params string[] switches)
        {
            EwsDAL.Inititialise();
            EEWizDAL dal = EwsDAL.GetDal();
            dal.SetOption("user/dom", "example.com\\alice");
            dal.SetOption("password", "pw");
            dal.SetOption("userguid", "G");
            if (withUrl) dal.SetOption("serverUrl", url);
            // Each switch is set with a null value, so only the option's presence acts as the
            // flag.
            foreach (string option in switches) dal.SetOption(option, null);
            dal.destination = destination;
            dal.Init(mailbox);
            dal.SetXOwner(null, false);
            return dal;
        }

        private static Tree Find(Tree tree, string fullPath)
        {
            // Depth-first search in node order that returns the first node whose escaped fullPath
            // matches, or null if none does.
            return tree.fullPath == fullPath ? tree : tree.nodes.Select(n => Find(n, fullPath)).FirstOrDefault(n => n != null);
        }

        private Status Save(EEWizDAL dal, Tree folder, WaitPauseStop wps = null)
        {
            var status = new Status();
            // Passes the X-Folder line as header text, a no-op progress callback and, unless
            // given, a fresh WaitPauseStop. Status comes back through the ref argument.
            dal.SaveEmails(folder.ID, s => { }, "X-Folder: " + folder.fullPath, ref status, wps ?? new WaitPauseStop());
            return status;
        }

        private string[] Written()
        {
            // Reads every file in the shared out directory, so the counts cover everything this
            // test has written so far.
            return Directory.GetFiles(destination).Select(File.ReadAllText).ToArray();
        }

        [Fact]
        public void MailboxTreeHasCountsEscapedPathsAndSourceKeyIdPaths()
        {
            Tree tree = Dal("alice@example.com", true).GetFolders();
            // Name holds the raw folder name, while fullPath escapes it (see the last assertion).
            Assert.Equal(new[] { "Deleted Items", "Inbox", "Old|Mail\\2023", "Sent Items" }, tree.nodes.Select(n => n.Name));
            Assert.Equal(new[] { "D_G", "I_G", "S_G" }, new[] { "Deleted Items", "Inbox", "Sent Items" }.Select(p => Find(tree, p).ID_Path));
            Tree projects = Find(tree, "Inbox|Projects");
            Assert.Equal(2, projects.Count);
            Assert.Matches("^I_G\\|[0-9A-F]{40,}$", projects.ID_Path);
            // In fullPath each '|' and '\' inside a name gets a backslash prefix, so a literal '|'
            // can't be read as the path separator.
            Assert.NotNull(Find(tree, "Old\\|Mail\\\\2023"));
        }

        [Fact]
        public void ExportWritesHeadersAndMimeSkipsOtherClassesAndMarksItems()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            Status status = Save(dal, inbox);
            // Inbox holds four items. Three are exported, and one of another item class is
            // skipped, giving Processed 3, Failed 0, Skipped 1, Total 4.
            Assert.Equal(new uint[] { 3, 0, 1, 4 }, new[] { status.Processed, status.Failed, status.Skipped, status.Total });
            string first = Written().Single(t => t.Contains("Subject: Welcome"));
            // Line endings are first folded to LF and then expanded to CRLF, so the prefix check
            // works whichever endings the file used. X-Owner comes before the X-Folder text that
            // Save passed.
            Assert.StartsWith("X-Owner: alice@example.com\r\nX-Folder: Inbox\r\n", first.Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Contains("From: ", first);
            // The first export marked the items, so all four are skipped on a second pass.
            status = Save(dal, inbox);
            Assert.Equal(new uint[] { 0, 4 }, new[] { status.Processed, status.Skipped });
            dal.UnInit();
        }

        [Fact]
        public void ClearEmailsLetsTheNextExportTakeTheItemsAgain()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            Save(dal, inbox);
            dal.ClearEmails(inbox.ID, s => { }, new WaitPauseStop());
            // Three again, because the other-class item is still skipped.
            Assert.Equal(3u, Save(dal, inbox).Processed);
        }

        [Fact]
        public void MarkItemsSwitchLeavesItemsUnmarkedAndProcessMarkItemsExportsMarkedOnes()
        {
            EEWizDAL dal = Dal("alice@example.com", true, "markitems");
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            Save(dal, inbox);
            // With markitems set, the first pass left nothing marked, so the second pass exports
            // the same three items.
            Assert.Equal(3u, Save(dal, inbox).Processed);

            dal = Dal("alice@example.com", true);
            Save(dal, inbox);
            // A new default DAL marks the items. processmarkitems then exports them anyway even
            // though they are marked.
            dal = Dal("alice@example.com", true, "processmarkitems");
            Assert.Equal(3u, Save(dal, inbox).Processed);
        }

        [Fact]
        public void SendDateBoundsAreInclusive()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            dal.cutoffTimeStart = new DateTime(2024, 1, 8, 9, 15, 0, DateTimeKind.Utc);
            // Both bounds are the same instant, so exactly one item is exported, which shows that
            // the start and end comparisons include equality.
            dal.cutoffTimeEnd = dal.cutoffTimeStart;
            Status status = Save(dal, inbox);
            Assert.Equal(1u, status.Processed);
            Assert.Contains("Subject: Welcome", Written().Single());
        }

        // Re-implements the interface EwsDAL calls through, so casts to ExchangeServiceBinding still work.
        private class FlakyBinding : ExchangeServiceBinding, Interfaces.IExchangeServiceBinding
        {
            /// <summary>
            /// Failures is how many further GetItem calls should throw. Largest is the biggest
            /// MaxChangesReturned seen in any sync request.
            /// </summary>
            public int Failures, Largest;

            /// <summary>
            /// The new methods hide the base ones. Because the class re-implements the interface,
            /// calls made through that interface reach these overrides.
            /// </summary>
            public new SyncFolderItemsResponseType SyncFolderItems(SyncFolderItemsType request)
            {
                Largest = Math.Max(Largest, request.MaxChangesReturned);
                return base.SyncFolderItems(request);
            }

            public new GetItemResponseType GetItem(GetItemType request)
            {
                // Post-decrement: with Failures = 2 the first two calls throw (2 > 0, 1 > 0), and
                // the third sees 0 and goes through.
                if (Failures-- > 0) throw new WebException("dropped");
                return base.GetItem(request);
            }
        }

        private static FlakyBinding Flaky(EEWizDAL dal)
        {
            // Replaces the DAL's private exBinding. Url, credentials, proxy, impersonation and
            // server version are copied so requests keep the same target and identity.
            FieldInfo field = typeof(EwsDAL).GetField("exBinding", BindingFlags.NonPublic | BindingFlags.Instance);
            var real = (ExchangeServiceBinding)field.GetValue(dal);
            var flaky = new FlakyBinding { Url = real.Url, Credentials = real.Credentials, Proxy = real.Proxy, ExchangeImpersonation = real.ExchangeImpersonation, RequestServerVersionValue = real.RequestServerVersionValue };
            field.SetValue(dal, flaky);
            return flaky;
        }

        [Fact]
        public void FailedBatchIsFetchedAgainItemByItemAndALoneFailureIsCounted()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            Flaky(dal).Failures = 2;
            Status status = Save(dal, inbox);
            // The skipped appointment is counted in the failed batch and again after the rewind.
            Assert.Equal(new uint[] { 2, 1, 2, 5 }, new[] { status.Processed, status.Failed, status.Skipped, status.Total });
            Assert.Equal(2, Written().Length);
        }

        [Fact]
        public void NumItemsSettingSetsTheSyncBatchSize()
        {
            // Set before Dal creates the DAL. Dispose removes it again.
            ConfigurationManager.AppSettings["EWSNumItems"] = "1";
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            FlakyBinding binding = Flaky(dal);
            Assert.Equal(3u, Save(dal, inbox).Processed);
            // A Largest of 1 shows that no sync request asked for more than one change at a time.
            Assert.Equal(1, binding.Largest);
        }

        [Fact]
        public void MarkerGoesIntoTheFirstEmptySlotAndIsFoundThere()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            ExchangeServiceBinding binding = EWSUtil.GetExchangeServerBinding(url, "alice", "pw", "example.com");
            // Runs a new sync on each call and returns the current copy of the item with the
            // subject Welcome, so later reads show its latest extended properties.
            Func<ItemType> welcome = () =>
            {
                System.Collections.Generic.List<ItemType> created, updated;
                System.Collections.Generic.List<ItemIdType> deleted;
                string state = "";
                EWSUtil.SyncFolderItemsWithChange(binding, new FolderIdType { Id = inbox.ID }, ref state, ((EwsDAL)dal).GetItemResponseShapeType(true), out created, out updated, out deleted, 10);
                return created.Single(i => i.Subject == "Welcome");
            };
            const string mapi = "00062004-0000-0000-C000-000000000046";
            // Fills the first property of the set with text that must survive the export.
            EWSUtil.UpdateItem(binding, welcome().ItemId, mapi, 32847, "kept");
            // The second property holds only a space. The assertion below shows that the export
            // treats this whitespace value as an empty slot and writes its marker there.
            EWSUtil.UpdateItem(binding, welcome().ItemId, mapi, 32848, " ");
            Assert.Equal(3u, Save(dal, inbox).Processed);
            // The first value is unchanged, and the marker value has replaced the space in the
            // second.
            Assert.Equal(new[] { "kept", "255DAA0D-B0AF-4640-AEBB-4039B07E5F3B" }, welcome().ExtendedProperty.Select(p => (string)p.Item).Take(2));
            // The marker is found in that slot, so all four items are skipped.
            Assert.Equal(4u, Save(dal, inbox).Skipped);
        }

        [Fact]
        public void UnreadableSubjectFallsBackToNoSubjectMode()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            // Both items in Deleted Items are still exported, each as its own file.
            Status status = Save(dal, Find(dal.GetFolders(), "Deleted Items"));
            Assert.Equal(2u, status.Processed);
            Assert.Equal(2, Written().Length);
        }

        [Fact]
        public void StopEndsTheWalk()
        {
            EEWizDAL dal = Dal("alice@example.com", true);
            Tree inbox = Find(dal.GetFolders(), "Inbox");
            // A stop flag set on the DAL before the walk exports nothing, and so does Stop on the
            // WaitPauseStop passed in.
            dal.stop = true;
            Assert.Equal(0u, Save(dal, inbox).Processed);
            dal.stop = false;
            Assert.Equal(0u, Save(dal, inbox, new WaitPauseStop { Stop = true }).Processed);
            Assert.Empty(Written());
        }

        [Fact]
        public void AutodiscoveryFindsTheServerAndPublicFoldersAreExported()
        {
            // No serverUrl is given, so the server is found through the autodiscovery setting
            // pointed at the StandInServer.
            EEWizDAL dal = Dal("alice@example.com", false, "publicfolders");
            Tree tree = dal.GetFolders();
            Assert.Equal(new[] { "Announcements", "Projects" }, tree.nodes.Select(n => n.Name));
            Tree design = Find(tree, "Projects|Design");
            Assert.Equal(1u, Save(dal, design).Processed);
            // The single file starts with X-Folder, so no X-Owner line comes before it here.
            Assert.StartsWith("X-Folder: Projects|Design", Written().Single());
        }

        [Fact]
        public void UnknownAddressFailsAutodiscoveryAndImpersonation()
        {
            // Without a URL the failure comes from Init inside Dal. With a URL, Init succeeds and
            // GetFolders throws instead.
            Assert.Equal("Failed to Authenticate", Assert.Throws<Exception>(() => Dal("nobody@example.com", false)).Message);
            EEWizDAL dal = Dal("nobody@example.com", true);
            Assert.Equal("EWS Impersonation Failed", Assert.Throws<Exception>(() => dal.GetFolders()).Message);
        }

        [Fact]
        public void EwsUtilFindsFoldersByPathReadsMimeAndDeletesItems()
        {
            ExchangeServiceBinding binding = EWSUtil.GetExchangeServerBinding("127.0.0.1", "alice", "pw", "example.com", false, port);
            BaseFolderType projects = EWSUtil.GetFolderByPath(binding, "Inbox/Projects");
            Assert.Equal("Projects", projects.DisplayName);
            // Paths are resolved from the top of the tree, so Projects is only found as
            // Inbox/Projects.
            Assert.Null(EWSUtil.GetFolderByPath(binding, "Projects"));
            var created = new System.Collections.Generic.List<ItemType>();
            System.Collections.Generic.List<ItemType> updated;
            System.Collections.Generic.List<ItemIdType> deleted;
            string state = "";
            EWSUtil.SyncFolderItemsWithChange(binding, projects.FolderId, ref state, new ItemResponseShapeType { BaseShape = DefaultShapeNamesType.IdOnly }, out created, out updated, out deleted, 10);
            Assert.Equal(2, created.Count);
            Assert.Equal(2, EWSUtil.GetItem(binding, created).Count);
            ItemIdType[] ids = created.Select(i => i.ItemId).ToArray();
            Assert.Contains("Subject: Project kickoff", EWSUtil.GetMimeText(binding, ids)[0]);
            EWSUtil.DeleteItems(binding, ids);
            // After the delete, a minimal fetch of the same ids returns nothing.
            Assert.Empty(EWSUtil.GetItemMinimal(binding, ids.ToList()));
        }

        [Fact]
        public void SplitUserDomainSplitsOnBackslashOrTakesTheMachineDomain()
        {
            string domain, user;
            EWSUtil.SplitUserDomain("corp\\bob", out domain, out user);
            Assert.Equal(new[] { "corp", "bob" }, new[] { domain, user });
            EWSUtil.SplitUserDomain("bob", out domain, out user);
            // Without a backslash the whole text is the user, and the domain comes from
            // Environment.UserDomainName.
            Assert.Equal(new[] { Environment.UserDomainName, "bob" }, new[] { domain, user });
        }

        [Fact]
        public void CheckExceptionDropsTheProxyOnUnauthorizedButNotOnNotFound()
        {
            UseProxy.DisableProxy(true);
            WebProxy before = UseProxy.Proxy;
            ConfigurationManager.AppSettings["EWSBypassProxy"] = "false";
            // With EWSBypassProxy set to false, a new binding uses the current proxy object
            // itself.
            Assert.Same(before, EWSUtil.GetExchangeServerBinding(url, "alice", "pw", "example.com").Proxy);
            // Credentials are sent but the path does not exist, so this failure must leave the
            // proxy in place.
            UseProxy.CheckException(Fail("http://127.0.0.1:" + port + "/missing", true));
            Assert.Same(before, UseProxy.Proxy);
            // No credentials are sent to the EWS endpoint, and after this failure the proxy is
            // replaced.
            UseProxy.CheckException(Fail(url, false));
            Assert.NotSame(before, UseProxy.Proxy);
        }

        /// <summary>
        /// Returns the WebException that GetResponse throws. Assert.Throws fails the test if no
        /// exception, or one of another type, is raised.
        /// </summary>
        private static WebException Fail(string address, bool credentials)
        {
            var request = (HttpWebRequest)WebRequest.Create(address);
            if (credentials) request.Credentials = new NetworkCredential("alice", "pw", "example.com");
            return Assert.Throws<WebException>(() => request.GetResponse().Close());
        }

        [Fact]
        public void RateLimiterSleepsOnlyWhenABurstOutlastsItsWindow()
        {
            // Two calls 150 ms apart must take at least 540 ms in total, which is only possible if
            // the limiter slept.
            var limiter = new RateLimiter(100, 400, 1000);
            var clock = Stopwatch.StartNew();
            limiter.Call(() => 0);
            Thread.Sleep(150);
            limiter.Call(() => 0);
            Assert.True(clock.ElapsedMilliseconds >= 540);
            // After Reset with a smaller last argument and a 150 ms pause, a single call must
            // return within 300 ms, so no long sleep happens.
            limiter.Reset(100, 400, 50);
            Thread.Sleep(150);
            clock.Restart();
            limiter.Call(() => 0);
            Assert.True(clock.ElapsedMilliseconds < 300);
        }
    }
}
