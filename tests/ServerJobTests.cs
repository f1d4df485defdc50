/*
 * Runs the program's support jobs (ticket submit and search, log upload, telemetry, version
 * lookup, installer download) against a SupportServer Server started in this process. Serve makes
 * a fresh TempHome, fills an optional server root, and starts a Server on a free port with query
 * and upload limits. Run points the program at a server through the SELTEVAN_SERVER_URL
 * environment variable and clears it afterwards. Down points it at a free port with nothing
 * listening. Services come from the CommonServiceLocator after a ViewModelLocator is created.
 * Asynchronous results are awaited with TaskCompletionSource or polled with WaitFor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommonServiceLocator;
using DrabeRia.JSON;
using DrabeRia.Libs;
using GalaSoft.MvvmLight.Messaging;
using seltevan.Helpers;
using seltevan.Model;
using seltevan.ViewModel;
using seltevan.ViewModel.Dialogs;
using SupportServer;
using Xunit;

namespace seltevan.Tests
{
    /// <summary>The jobs that talk to the support services, against the stand-in server started in-process.</summary>
    public class ServerJobTests
    {
        /// <summary>
        /// Used for both submitting and searching, so searches match the tickets these tests
        /// submit.
        /// </summary>
        private const string Email = "ann@example.com";

        [Fact]
        public void SubmitRequestTicket_StoresTicketOnServer()
        {
            Serve(server =>
            {
                Assert.True(Submit(TopicID.ActivateProduct));

                var ticket = server.Tickets.Single();
                Assert.Equal(Email, (string)ticket["email"]);
                Assert.Equal("wf_issue_type_activating", (string)ticket["fieldItem"]["issue_type"]);
                // The OS part is either a windows name with 32 or 64 bit, or "na" when it isn't
                // known.
                Assert.Matches(@"^os_version_(windows_[a-z0-9_]+_(32|64)_bit|na)$", (string)ticket["fieldItem"]["OSVersion"]);
            });
        }

        [Fact]
        public void SearchTicket_FindsById_FailureWhenUnknownListlessOrDown_LimitExceeded()
        {
            Serve(server =>
            {
                // Submits first so a real ticket id exists to search for.
                string id = SubmitId();

                var found = Search(Email, id);
                Assert.Equal(TicketSearchStatus.Success, found.Item2);
                Assert.Equal(id, found.Item1.Single().ticket_id);
                Assert.Equal(TicketSearchStatus.Failure, Search(Email, "999999").Item2);
                // With queryLimit 2, the two searches before this one use up the allowance,
                // including the one for the unknown id.
                Assert.Equal(TicketSearchStatus.LimitExceeded, Search(Email, id).Item2);
                // An OK reply that carries no ticket list (a file served in its place) is a failure too.
                Run(server.BaseUrl + "downloads/", () => Assert.Equal(TicketSearchStatus.Failure, Search(Email, id).Item2));
            }, root => File.WriteAllText(Directory.CreateDirectory(Path.Combine(root, "downloads")).FullName + "/tickets", "{\"status\":\"OK\",\"tickets\":null}"), queryLimit: 2);
            // NetworkDown is only reported when the machine has no network at all.
            Down(() => Assert.Equal(NetworkMonitor.IsAvailable ? TicketSearchStatus.Failure : TicketSearchStatus.NetworkDown, Search(Email, "1000").Item2));
        }

        [Fact]
        public void GatherLogs_UploadsZipToSelectedTicket_UploadExceededPastLimit()
        {
            Serve(server =>
            {
                string selected = SubmitId();
                SubmitId();
                // SubmitId overwrites ConfigData.TicketId on each submit, so the first id is put
                // back to choose the target of the upload.
                ConfigData.TicketId = selected;

                Assert.Equal(LogCollectionStatus.Success, GatherAndUpload());
                var upload = server.Uploads.Single();
                Assert.Equal(selected, upload.TicketId);
                Assert.Equal("seltania-grab-results.zip", upload.FileName);
                Assert.True(upload.Size > 0);

                // uploadLimit 1: the second upload is refused and the server still holds one.
                Assert.Equal(LogCollectionStatus.UploadExceeded, GatherAndUpload());
                Assert.Single(server.Uploads);
            }, uploadLimit: 1);
        }

        [Fact]
        public void GatherLogs_FailureWhenServerDown()
        {
            // Under Mono here CommonDesktopDirectory is "", so the desktop copy of the zip can't be checked.
            Down(() =>
            {
                // A ticket must be selected so the gather reaches the upload step.
                ConfigData.TicketId = "1000";
                Assert.Equal(LogCollectionStatus.Failure, GatherAndUpload());
            });
        }

        [Fact]
        public void Telemetry_PostsStreamsOnlyWhenSendTelemetryIsOn()
        {
            Serve(server =>
            {
                var telemetry = Get<ITelemetryService>();
                ConfigData.SendTelemetry = false;
                telemetry.SendUserActionStream("Off", "Test", OBJECT_TYPE.BUTTON);
                // The returned task still completes with SendTelemetry off.
                Assert.True(telemetry.SendClientStream(TRIGGER_TYPE.CLOSESUPPORT, "Test").Wait(2000));

                ConfigData.SendTelemetry = true;
                telemetry.SendUserActionStream("On", "Test", OBJECT_TYPE.BUTTON);
                Assert.True(telemetry.SendClientStream(TRIGGER_TYPE.CLOSESUPPORT, "Test").Wait(20000));
                // Exactly one client stream, so the call made while off posted nothing.
                Assert.Equal(1, server.TelemetryCount("client"));
                WaitFor(() => server.TelemetryCount("useraction") > 0);
                // Gives a stray second post time to arrive before counting exactly one.
                Thread.Sleep(200);
                Assert.Equal(1, server.TelemetryCount("useraction"));
            });
        }

        [Fact]
        public void GetLatestMB3Versions_StoresListedVersionsInConfig()
        {
            Serve(server =>
            {
                // Set beforehand to check that an unparsable value leaves it as it was.
                ConfigData.LatestMB3Controller = new Version(1, 2);

                Get<IDataService>().GetLatestMB3Versions();

                // Polled because GetLatestMB3Versions returns before the versions are stored.
                WaitFor(() => ConfigData.LatestMB3Database != null);
                Assert.Equal(new Version(9, 8, 7, 6), ConfigData.LatestMB3Installer);
                Assert.Equal(new Version(1, 0, 12345), ConfigData.LatestMB3Database);
                Assert.Equal(new Version(1, 2), ConfigData.LatestMB3Controller); // not a version: kept
            }, root => File.WriteAllText(Path.Combine(root, "versions.json"), "{\"installer\":\"9.8.7.6\",\"controller\":\"beta\",\"database\":\"1.0.12345\"}"));
        }

        [Fact]
        public void InstallerDownload_ReportsProgressAndSuccess_FailureWhenFileMissing()
        {
            Serve(server =>
            {
                var closed = Download(out bool ok, out string status, out double progress);
                Assert.True(ok);
                Assert.Equal("SUCCESS", status);
                Assert.True(progress > 0);
                Assert.StartsWith("Downloading", (string)ProgressDialog("DownloadMessage"));
                Assert.Equal(1, closed);
            });
            Serve(server =>
            {
                var closed = Download(out bool ok, out string status, out double progress);
                Assert.False(ok);
                Assert.Equal("DOWNLOAD_FAILURE", status);
                // An empty downloads folder in the server root leaves the installer file missing,
                // so no progress is made and the dialog still closes once.
                Assert.Equal(0.0, progress);
                Assert.Equal(1, closed);
            }, root => Directory.CreateDirectory(Path.Combine(root, "downloads")));
        }

        /// <summary>The program's cleanup subscriber, exposing its engine and last error.</summary>
        private class Cleanup : AdvancedCleanup
        {
            public Cleanup() : base(Get<IDataService>(), Get<IDialogService>(), Get<IProgressService>(), Get<ITelemetryService>()) { }
            /// <summary>
            /// _mbclean is reachable only from a subclass; false is passed to
            /// DoDownloadInstallation.
            /// </summary>
            public bool Download() { return _mbclean.DoDownloadInstallation(false); }
            public string Error { get { return Status.ToString(); } }
        }

        /// <summary>Downloads on the UI thread (the progress service's CheckBeginInvokeOnUI then runs inline); returns the dialog closes seen.</summary>
        private static int Download(out bool ok, out string status, out double progress)
        {
            Get<DialogWindowViewModel>(); // the receiver of the progress-bar message
            // Read before the download so the progress returned is the change made by this
            // download alone.
            double before = (double)ProgressDialog("CurrentProgress");
            int closed = 0;
            var token = new object();
            // Counts close messages during the download; keepTargetAlive keeps the counting
            // closure alive until the finally unregisters it.
            Messenger.Default.Register<CloseDialogMessage>(token, m => closed++, true);
            bool result = false;
            string error = null;
            try
            {
                using (var cleanup = new Cleanup())
                    Ui.Run(() => { result = cleanup.Download(); error = cleanup.Error; return Task.CompletedTask; });
            }
            finally
            {
                Messenger.Default.Unregister(token);
            }
            ok = result;
            status = error;
            progress = (double)ProgressDialog("CurrentProgress") - before;
            return closed;
        }

        /// <summary>A property of the program's (internal) progress dialog view model.</summary>
        private static object ProgressDialog(string property)
        {
            new ViewModelLocator();
            // The view model type is internal, so it is looked up by name; GetType with
            // throwOnError true throws if the name is wrong.
            object vm = ServiceLocator.Current.GetInstance(typeof(ViewModelLocator).Assembly.GetType("seltevan.ViewModel.Dialogs.ProgressDialogViewModel", true));
            return vm.GetType().GetProperty(property).GetValue(vm);
        }

        private static LogCollectionStatus GatherAndUpload()
        {
            var upload = new List<LogCollectionStatus>();
            // Keeps only the upload step's statuses, in order.
            Get<ILogCollectionService>().GatherLogs(true, (step, s, file) => { if (step == LogCollectionStep.Upload) upload.Add(s); }, new CancellationTokenSource());
            // The list is read right after GatherLogs returns. An empty list makes First throw,
            // and the last entry is the upload's outcome.
            Assert.Equal(LogCollectionStatus.Started, upload.First());
            return upload.Last();
        }

        private static Tuple<List<TicketInfo>, TicketSearchStatus> Search(string email, string id)
        {
            var answer = new TaskCompletionSource<Tuple<List<TicketInfo>, TicketSearchStatus>>();
            var search = Get<ISearchTicket>();
            // Called on the UI thread as the search page does, where the search continues.
            Ui.Run(() => { search.GetTicketList(email, id, (list, status) => answer.TrySetResult(Tuple.Create(list, status))); return Task.CompletedTask; });
            // Waits up to 20 seconds for the callback, then returns the list and status it gave.
            Assert.True(answer.Task.Wait(20000));
            return answer.Task.Result;
        }

        private static bool Submit(TopicID topic)
        {
            var data = Get<IDataService>();
            HelpTopic issue = null;
            // Single throws if the topic is missing or listed twice. If the callback has not run
            // yet, issue stays null.
            data.GetHelpTopics((topics, e) => issue = topics.Single(t => t.Id == topic));
            var product = new InstalledSoftware { Name = "Draberia", Version = "4.5.1", ProductId = (uint)ProductCode.DRABERIA_ANTIMALWARE_SETUP };
            return data.SubmitRequestTicket("Ann", Email, "Help", product, issue, "It fails.");
        }

        /// <summary>Submits a ticket; the new id is the one ConfigData now holds.</summary>
        private static string SubmitId()
        {
            Assert.True(Submit(TopicID.ActivateProduct));
            return ConfigData.TicketId;
        }

        private static T Get<T>()
        {
            // Creating a locator first makes sure the service locator is set before any lookup;
            // the instance is thrown away.
            new ViewModelLocator();
            return ServiceLocator.Current.GetInstance<T>();
        }

        /// <summary>Runs the body in a fresh state folder against a started server; prepareRoot fills the server's own root folder.</summary>
        private static void Serve(Action<Server> body, Action<string> prepareRoot = null, int queryLimit = 20, int uploadLimit = 3)
        {
            using (var home = new TempHome())
            {
                // Stays null when no prepareRoot is given, so the Server gets no root folder.
                string root = null;
                if (prepareRoot != null)
                    prepareRoot(root = Directory.CreateDirectory(home.PathOf("server")).FullName);
                using (var server = new Server(Server.FreePort(), root, queryLimit, uploadLimit))
                    Run(server.BaseUrl, () => { server.Start(); body(server); });
            }
        }

        /// <summary>The server URL points at a free port with nothing listening.</summary>
        private static void Down(Action body)
        {
            using (new TempHome())
                Run("http://127.0.0.1:" + Server.FreePort() + "/", body);
        }

        private static void Run(string url, Action body)
        {
            Environment.SetEnvironmentVariable("SELTEVAN_SERVER_URL", url);
            // The variable is cleared even when the body throws, so a later test is not pointed at
            // a server that is gone.
            try { body(); }
            finally { Environment.SetEnvironmentVariable("SELTEVAN_SERVER_URL", null); }
        }

        private static void WaitFor(Func<bool> condition)
        {
            var start = DateTime.UtcNow;
            // Polls every 20 ms and fails the test once 20 seconds have passed without the
            // condition.
            while (!condition())
            {
                Assert.True((DateTime.UtcNow - start).TotalSeconds < 20, "Condition not reached.");
                Thread.Sleep(20);
            }
        }
    }
}
