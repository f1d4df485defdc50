/*
 * Exercises the service layer against a throwaway state folder: the data service's init and
 * installed-product query, the system repair run with its backup prompt and cancellation,
 * installer download and launch through a fake process, ranged downloads from an in-memory
 * handler, repair-reason parsing and log gathering. Every test opens its own TempHome, so files it
 * writes or deletes stay out of the next test. The repair tests collect step events through Watch
 * and then assert which steps ran. One test starts a local support server on a free port to serve
 * the installer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using DrabeRia.Libs;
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
        [Fact]
        public async Task DataService_QueriesInstalledProductsOnlyAfterASuccessfulInit()
        {
            using (var home = new TempHome())
            {
                // This service runs with the clean.json that TempHome copied in, so its init
                // succeeds. Ui.Until polls the completion flag every 20 ms for up to 20 s.
                var good = new DataService();
                await good.InitClean();
                await Ui.Until(good.GetInstalledProductsCompleted);

                // Deleting clean.json before the second service's init makes that init unusable.
                // The 200 ms delay gives any stray background query time to report before the test
                // asserts that none completed.
                File.Delete(home.PathOf("clean.json"));
                var missing = new DataService();
                await missing.InitClean();
                await Task.Delay(200);
                Assert.False(missing.GetInstalledProductsCompleted());

                // The failed init leaves no query to wait for: the list comes back empty.
                var empty = new TaskCompletionSource<List<InstalledSoftware>>();
                // The callback is the source's SetResult, so the awaited task completes only if
                // the service calls back. Racing it against a 5 s delay turns a hang into a failed
                // assertion instead of a stuck test.
                missing.GetInstalledProducts(empty.SetResult);
                Assert.Same(empty.Task, await Task.WhenAny(empty.Task, Task.Delay(5000)));
                Assert.Empty(await empty.Task);
                // The query runs on the thread pool so that a call blocking on a query that never
                // started is caught by the same 5 s bound.
                var query = Task.Run(() => missing.QueryInstalledProducts());
                Assert.Same(query, await Task.WhenAny(query, Task.Delay(5000)));
            }
        }

        [Fact]
        public async Task SystemRepair_RefusedBackupStopsIt()
        {
            using (var home = new TempHome())
            {
                // Only the WMI fix is selected. A run that got past the backup stage would
                // therefore raise WMI events, which the final asserts rule out.
                var service = new SystemRepairService { FixWMI = true };
                var events = Watch(service);
                int asked = 0;

                // No registry backup here (no ERUNT): the user is asked and says No.
                Assert.False(await service.Start(CancellationToken.None, () => { asked++; return false; }));
                // Exactly one prompt shows that answering No ends the start without asking again.
                Assert.Equal(1, asked);

                // The user goes on, but the backup privileges are refused.
                File.WriteAllText(home.PathOf("backup_refused"), "");
                Assert.False(await service.Start(CancellationToken.None, () => true));

                // Neither start may complete the pre-operations or begin the WMI fix.
                Assert.DoesNotContain("PreOperations:Completed", events);
                Assert.DoesNotContain("WMI:Running", events);
            }
        }

        [Fact]
        public async Task SystemRepair_CancelStopsBeforeTheNextFix()
        {
            using (new TempHome())
            {
                // Two fixes are selected so that another fix follows WMI and the cancellation has
                // a step to prevent.
                var service = new SystemRepairService { FixWMI = true, FixBFE = true };
                var events = Watch(service);
                var cts = new CancellationTokenSource();
                // The token is cancelled as WMI reports Completed, so it is already set before the
                // service would move on to BFE.
                service.StepStateChanged += (s, e) => { if (e.Step == SystemRepairStep.WMI && e.State == StepState.Completed) cts.Cancel(); };

                var task = service.Start(cts.Token, () => true);

                // The task must end canceled rather than faulted. The log must show WMI finished
                // while BFE and the post-operations never started.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => task);
                Assert.True(task.IsCanceled);
                Assert.Contains("WMI:Completed", events);
                Assert.DoesNotContain("BFE:Running", events);
                Assert.DoesNotContain("PostOperations:Running", events);
            }
        }

        [Fact]
        public async Task InstallPrivacy_DownloadsRunsAndDeletesTheServedInstaller_FailedDownloadReportsItsExitCode()
        {
            using (var home = new TempHome())
            using (var server = new SupportServer.Server(SupportServer.Server.FreePort()))
            {
                server.Start();
                var process = new FakeProcess();
                // The downloader writes into the state folder and, with a null file name, picks
                // the name itself. The fake process means nothing is executed.
                var install = new InstallPrivacy(new PartialDownloader(new HttpClient(), home.Folder, null), process);

                var result = await install.Install(server.BaseUrl + "downloads/DraberiaSetup.exe", null, null, CancellationToken.None);

                Assert.Equal(ExitCode.Success, result.ExitCode);
                // The installer is started and then waited for, in that order and only once each.
                Assert.Equal(new[] { "Start", "WaitForExit" }, process.Calls);
                Assert.StartsWith(home.Folder, process.FileName);
                // FakeProcess read the file at Start, so matching the copy shipped beside the test
                // assembly shows the whole download was on disk before launch. The next assert
                // checks the file was removed afterwards.
                Assert.Equal(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "downloads", "DraberiaSetup.exe")), process.Content);
                Assert.False(File.Exists(process.FileName));

                var failing = new FakeProcess();
                install = new InstallPrivacy(new PartialDownloader(new HttpClient(), home.Folder, null), failing);

                // The server has no Missing.exe, so the download itself fails.
                result = await install.Install(server.BaseUrl + "downloads/Missing.exe", null, null, CancellationToken.None);

                // The HTTP failure is reported as BadData carrying the HttpRequestException, and
                // the fake process is never touched.
                Assert.Equal(ExitCode.BadData, result.ExitCode);
                Assert.IsType<HttpRequestException>(result.Exception);
                Assert.Empty(failing.Calls);
            }
        }

        [Fact]
        public async Task PartialDownloader_DownloadsInChunksWithoutETagOrFileName_WriterKeepsItsText()
        {
            using (var home = new TempHome())
            {
                // The 10000 bytes cycle through 0 to 255 (index 256 holds 0 again), so any chunk
                // written at the wrong offset changes the comparison.
                var content = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
                // The file name is given here because the handler's HEAD reply carries none.
                var downloader = new PartialDownloader(new HttpClient(new RangeHandler(content)), home.Folder, "setup.bin");

                var data = await downloader.Download("http://127.0.0.1/setup.bin", false, null, CancellationToken.None);

                Assert.True(data.IsDownloadComplete);
                Assert.Equal(content, File.ReadAllBytes(home.PathOf("setup.bin")));

                // The factory's result is used as a TextWriter. Disposing it flushes the text
                // before the file is read back.
                using (var writer = (TextWriter)new StreamWriterFactory().CreateInstance(home.PathOf("note.txt")))
                    writer.Write("written");
                Assert.Equal("written", File.ReadAllText(home.PathOf("note.txt")));
            }
        }

        [Fact]
        public void RepairReasonParser_SkipsTextBeforeTheJson_NothingWithoutTheFile()
        {
            using (var home = new TempHome())
            {
                // Anything before the first '{' is skipped.
                File.WriteAllText(home.PathOf("clean.json"), "\uFEFF# reasons\n{\"repairReasonList\":[{\"ReasonString1\":\"A\",\"ReasonString2\":\"b\"}]}");
                // The byte-order mark and the "# reasons" line are both skipped. Each entry is
                // joined as ReasonString1|ReasonString2.
                Assert.Equal(new[] { "A|b" }, Reasons());

                File.Delete(home.PathOf("clean.json"));
                // Without clean.json the parser yields an empty list rather than throwing.
                Assert.Empty(Reasons());
            }
        }

        [Fact]
        public void LogCollection_SavesToTheDesktopStepByStep()
        {
            // Mono gives no common desktop folder (""), so there the copy fails and the step says so.
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // Whether the common desktop folder exists decides the expected status of the Upload
            // step.
            bool hasDesktop = Directory.Exists(desktop);
            using (new TempHome())
            {
                var steps = new List<string>();
                string zip = null;
                ((ILogCollectionService)new LogCollectionService()).GatherLogs(false, (step, status, file) =>
                {
                    // Each callback is recorded as step:status, and zip keeps the file argument of
                    // the last call.
                    steps.Add(step + ":" + status);
                    zip = file;
                });

                // The eight statuses are expected in this exact order. Upload is the copy to the
                // desktop.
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
                // The token is cancelled on the very first callback, so Collection reports
                // Canceled and no later step starts.
                new LogCollectionService().GatherLogs(false, (step, status, file) =>
                {
                    steps.Add(step + ":" + status);
                    cts.Cancel();
                }, cts);

                Assert.Equal(new[] { "Collection:Started", "Collection:Canceled" }, steps);
            }
        }

        /// <summary>
        /// The lock guards the list because step events may be raised on other threads than the
        /// test's. Each entry reads Step:State, for example WMI:Completed.
        /// </summary>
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
            // ToList takes the reasons while the parser is still in hand, so the caller gets a
            // fixed list.
            return parser.RepairReasonStrings.Select(r => r.ReasonString1 + "|" + r.ReasonString2).ToList();
        }

        /// <summary>Answers HEAD with the length alone (no ETag, no file name) and GET with the range asked for.</summary>
        private sealed class RangeHandler : HttpMessageHandler
        {
            private readonly byte[] _content;

            public RangeHandler(byte[] content) { _content = content; }

            /// <summary>
            /// Worked ranges for 10000 bytes: "bytes=4096-8191" serves 4096 bytes. An open range
            /// "8192-" has a null To, so the end becomes min(10000, 9999) = 9999 and 9999 - 8192 +
            /// 1 = 1808 bytes are sent. No Range header serves the whole content. Single throws if
            /// more than one range is asked for.
            /// </summary>
            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                var range = request.Headers.Range?.Ranges.Single();
                int from = (int)(range?.From ?? 0), to = (int)Math.Min(range?.To ?? _content.Length, _content.Length - 1);
                bool head = request.Method == HttpMethod.Head;
                // HEAD gets 200 with an empty body and only the length header. Every GET gets 206,
                // even without a Range header.
                var response = new HttpResponseMessage(head ? HttpStatusCode.OK : HttpStatusCode.PartialContent)
                {
                    Content = new ByteArrayContent(head ? new byte[0] : _content.Skip(from).Take(to - from + 1).ToArray())
                };
                if (head)
                    response.Content.Headers.ContentLength = _content.Length;
                return Task.FromResult(response);
            }
        }

        /// <summary>Records what InstallPrivacy asks of the process, and the file it was given to start.</summary>
        private sealed class FakeProcess : IProcess
        {
            /// <summary>
            /// Calls keeps the order of Start and WaitForExit so the test can compare the exact
            /// sequence.
            /// </summary>
            public readonly List<string> Calls = new List<string>();
            public string FileName, Content;

            public IProcessStartInfo StartInfo { get; set; }

            public bool Start()
            {
                Calls.Add("Start");
                // The name and content are captured at Start because the installer deletes the
                // file after the wait.
                FileName = StartInfo.FileName;
                Content = File.ReadAllText(FileName);
                return true;
            }

            public void WaitForExit() => Calls.Add("WaitForExit");
            /// <summary>
            /// The timed wait records the same call as the untimed one and always reports that the
            /// process exited.
            /// </summary>
            public bool WaitForExit(int milliseconds) { WaitForExit(); return true; }
            /// <summary>
            /// A fixed exit code of 0 lets the install report success.
            /// </summary>
            public int ExitCode => 0;
            public Process ProcessInstance => null;
            public string ProcessName => "installer";
            public int Id => 0;
            /// <summary>
            /// HasExited turns true once any wait has been recorded.
            /// </summary>
            public bool HasExited => Calls.Contains("WaitForExit");
            public bool EnableRaisingEvents { get; set; }
            public void Close() { }
            public void Dispose() { }
            public void Initialize() { }
        }
    }
}
