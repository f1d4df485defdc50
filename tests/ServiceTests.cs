using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrabeRia.Libs;
using Newtonsoft.Json.Linq;
using seltevan.Communication;
using seltevan.Helpers;
using seltevan.Installation;
using seltevan.Model;
using seltevan.Wrappers;
using Xunit;

namespace seltevan.Tests
{
    public class ServiceTests
    {
        private const string ProductA = "{\"DisplayName\":\"Draberia\",\"Version\":\"4.1.2\",\"ComponentId\":1,\"InstallLocation\":\"C:\\\\Draberia\",\"RebootRequired\":false}";
        private const string ProductB = "{\"DisplayName\":\"Draberia Privacy\",\"Version\":\"2.0\",\"ComponentId\":4,\"InstallLocation\":\"C:\\\\Privacy\",\"RebootRequired\":false}";

        [Fact]
        public async Task DataService_InitReportsGoodMissingAndBadCleanJson()
        {
            using (var home = new TempHome())
            {
                var good = new DataService();
                Assert.Equal(INIT_RESULT.CLEAN_INIT_SUCCEEDED, await good.InitClean());
                await Ui.Until(good.GetInstalledProductsCompleted);

                File.WriteAllText(home.PathOf("clean.json"), "{ not json");
                var bad = new DataService();
                Assert.Equal(INIT_RESULT.CLEAN_INIT_BAD_DATA, await bad.InitClean());

                File.Delete(home.PathOf("clean.json"));
                var missing = new DataService();
                Assert.Equal(INIT_RESULT.CLEAN_INIT_MISSING_CONF_FILE, await missing.InitClean());

                // The installed list is only queried after a successful init.
                await Task.Delay(200);
                Assert.False(bad.GetInstalledProductsCompleted());
                Assert.False(missing.GetInstalledProductsCompleted());
            }
        }

        [Fact]
        public async Task DataService_ListsInstalledProductsFromTheEngine()
        {
            using (var home = new TempHome())
            {
                home.Installed("[" + ProductA + "," + ProductB + "]");
                var service = new DataService();
                await service.InitClean();

                var products = await Products(service);

                Assert.Equal(new[] { "Draberia 4.1.2 1 C:\\Draberia", "Draberia Privacy 2.0 4 C:\\Privacy" },
                    products.Select(p => $"{p.Name} {p.Version} {p.ProductId} {p.InstallLocation}"));
            }
        }

        [Fact]
        public async Task DataService_QueryInstalledProductsRefreshesTheList()
        {
            using (var home = new TempHome())
            {
                var service = new DataService();
                await service.InitClean();
                Assert.Empty(await Products(service));

                home.Installed("[" + ProductB + "]");
                service.QueryInstalledProducts();

                Assert.Equal(new[] { "Draberia Privacy" }, (await Products(service)).Select(p => p.Name));
            }
        }

        [Fact]
        public void DataService_GivesEveryHelpTopicOnce()
        {
            var service = new DataService();
            ObservableCollection<HelpTopic> first = null, second = null;
            Exception error = new Exception();
            service.GetHelpTopics((topics, e) => { first = topics; error = e; });
            service.GetHelpTopics((topics, e) => second = topics);

            Assert.Null(error);
            Assert.Same(first, second);
            Assert.Equal(Enum.GetValues(typeof(TopicID)).Cast<TopicID>().OrderBy(t => t), first.Select(t => t.Id).OrderBy(t => t));
            Assert.All(first, t => Assert.StartsWith("wf_issue_type_", t.Value));
        }

        [Fact]
        public async Task SystemRepair_RaisesStepEventsForTheChosenFixes()
        {
            using (new TempHome())
            {
                var service = new SystemRepairService { FixWMI = true, FixFirewall = true };
                var events = Watch(service);

                Assert.True(await service.Start(CancellationToken.None, () => true));

                Assert.Equal(new[] { "PreOperations:Running", "PreOperations:Completed", "WMI:Running", "WMI:Completed",
                    "Firewall:Running", "Firewall:Completed", "PostOperations:Running", "PostOperations:Completed" },
                    events.Where(e => !e.EndsWith(":Pending")));
            }
        }

        [Fact]
        public async Task SystemRepair_RefusedBackupStopsIt()
        {
            using (var home = new TempHome())
            {
                var service = new SystemRepairService { FixWMI = true };
                var events = Watch(service);
                int asked = 0;

                // No registry backup here (no ERUNT): the user is asked and says No.
                Assert.False(await service.Start(CancellationToken.None, () => { asked++; return false; }));
                Assert.Equal(1, asked);

                // The user goes on, but the backup privileges are refused.
                File.WriteAllText(home.PathOf("backup_refused"), "");
                Assert.False(await service.Start(CancellationToken.None, () => true));

                Assert.DoesNotContain("PreOperations:Completed", events);
                Assert.DoesNotContain("WMI:Running", events);
            }
        }

        [Fact]
        public async Task SystemRepair_CancelStopsBeforeTheNextFix()
        {
            using (new TempHome())
            {
                var service = new SystemRepairService { FixWMI = true, FixBFE = true };
                var events = Watch(service);
                var cts = new CancellationTokenSource();
                service.StepStateChanged += (s, e) => { if (e.Step == SystemRepairStep.WMI && e.State == StepState.Completed) cts.Cancel(); };

                var task = service.Start(cts.Token, () => true);

                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
                Assert.True(task.IsCanceled);
                Assert.Contains("WMI:Completed", events);
                Assert.DoesNotContain("BFE:Running", events);
                Assert.DoesNotContain("PostOperations:Running", events);
            }
        }

        [Fact]
        public async Task InstallPrivacy_DownloadsRunsAndDeletesTheServedInstaller()
        {
            using (var home = new TempHome())
            using (var server = new SupportServer.Server(SupportServer.Server.FreePort()))
            {
                server.Start();
                var process = new FakeProcess();
                var install = new InstallPrivacy(new PartialDownloader(new HttpClient(), home.Folder, null), process);

                var result = await install.Install(server.BaseUrl + "downloads/DraberiaSetup.exe", null, null, CancellationToken.None);

                Assert.Equal(ExitCode.Success, result.ExitCode);
                Assert.Equal(new[] { "Start", "WaitForExit" }, process.Calls);
                Assert.StartsWith(home.Folder, process.FileName);
                Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "downloads", "DraberiaSetup.exe")), process.Content);
                Assert.False(File.Exists(process.FileName));
            }
        }

        [Fact]
        public async Task InstallPrivacy_FailedDownloadReportsItsExitCode()
        {
            using (var home = new TempHome())
            using (var server = new SupportServer.Server(SupportServer.Server.FreePort()))
            {
                server.Start();
                var process = new FakeProcess();
                var install = new InstallPrivacy(new PartialDownloader(new HttpClient(), home.Folder, null), process);

                var result = await install.Install(server.BaseUrl + "downloads/Missing.exe", null, null, CancellationToken.None);

                Assert.Equal(ExitCode.BadData, result.ExitCode);
                Assert.IsType<HttpRequestException>(result.Exception);
                Assert.Empty(process.Calls);
            }
        }

        [Fact]
        public void RepairReasonParser_ReadsCleanJson()
        {
            using (var home = new TempHome())
            {
                var shipped = JObject.Parse(File.ReadAllText(home.PathOf("clean.json")))["repairReasonList"];
                Assert.NotEmpty(shipped);
                Assert.Equal(shipped.Select(r => r["ReasonString1"] + "|" + r["ReasonString2"]), Reasons());

                // Anything before the first '{' is skipped.
                File.WriteAllText(home.PathOf("clean.json"), "\uFEFF# reasons\n{\"repairReasonList\":[{\"ReasonString1\":\"A\",\"ReasonString2\":\"b\"}]}");
                Assert.Equal(new[] { "A|b" }, Reasons());

                File.Delete(home.PathOf("clean.json"));
                Assert.Empty(Reasons());
            }
        }

        [Fact]
        public void LogCollection_SavesToTheDesktopStepByStep()
        {
            // Mono gives no common desktop folder (""), so there the copy fails and the step says so.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            bool hasDesktop = Directory.Exists(desktop);
            using (new TempHome())
            {
                var steps = new List<string>();
                string zip = null;
                new LogCollectionService().GatherLogs(false, (step, status, file) =>
                {
                    steps.Add(step + ":" + status);
                    zip = file;
                }, new CancellationTokenSource());

                Assert.Equal(new[] { "Collection:Started", "Collection:Success", "Tool:Started", "Tool:Success",
                    "Compression:Started", "Compression:Success", "Upload:Started", "Upload:" + (hasDesktop ? "Success" : "Failure") }, steps);
                Assert.Equal("seltania-grab-results.zip", Path.GetFileName(zip));
                Assert.True(File.Exists(zip));
                Assert.Equal(hasDesktop, File.Exists(Path.Combine(desktop, "seltania-grab-results.zip")));
            }
        }

        [Fact]
        public void LogCollection_CancelReportsCanceled()
        {
            using (new TempHome())
            {
                var steps = new List<string>();
                var cts = new CancellationTokenSource();
                new LogCollectionService().GatherLogs(false, (step, status, file) =>
                {
                    steps.Add(step + ":" + status);
                    cts.Cancel();
                }, cts);

                Assert.Equal(new[] { "Collection:Started", "Collection:Canceled" }, steps);
            }
        }

        private static async Task<List<InstalledSoftware>> Products(IDataService service)
        {
            var got = new TaskCompletionSource<List<InstalledSoftware>>();
            service.GetInstalledProducts(list => got.TrySetResult(list.ToList()));
            await Task.WhenAny(got.Task, Task.Delay(20000));
            Assert.True(got.Task.IsCompleted, "GetInstalledProducts never called back.");
            return got.Task.Result;
        }

        private static List<string> Watch(ISystemRepairService service)
        {
            var events = new List<string>();
            service.StepStateChanged += (s, e) => { lock (events) events.Add(e.Step + ":" + e.State); };
            return events;
        }

        private static IEnumerable<string> Reasons()
        {
            var parser = new RepairReasonParser();
            parser.ParseRepairReasons();
            return parser.RepairReasonStrings.Select(r => r.ReasonString1 + "|" + r.ReasonString2).ToList();
        }

        /// <summary>Records what InstallPrivacy asks of the process, and the file it was given to start.</summary>
        private sealed class FakeProcess : IProcess
        {
            public readonly List<string> Calls = new List<string>();
            public string FileName, Content;

            public IProcessStartInfo StartInfo { get; set; }

            public bool Start()
            {
                Calls.Add("Start");
                FileName = StartInfo.Instance.FileName;
                Content = File.ReadAllText(FileName);
                return true;
            }

            public void WaitForExit() => Calls.Add("WaitForExit");
            public bool WaitForExit(int milliseconds) { WaitForExit(); return true; }
            public int ExitCode => 0;
            public Process ProcessInstance => null;
            public string ProcessName => "installer";
            public int Id => 0;
            public bool HasExited => Calls.Contains("WaitForExit");
            public bool EnableRaisingEvents { get; set; }
            public void Close() { }
            public void Dispose() { }
            public void Initialize() { }
        }
    }
}
