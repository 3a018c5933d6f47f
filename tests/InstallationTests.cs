/*
 * Drives InstallationViewModel through a stub engine. Start wires a bootstrapper application to a
 * recording TestEngine, a chosen display and the Install action. Each test then raises the
 * bootstrapper events by hand and checks the state, the recorded engine calls and whether the
 * dispatcher loop was ended. The three tests that check HasShutdownStarted run inside OnNewThread,
 * so a shutdown started on one thread's dispatcher leaves the other tests untouched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace Cyteza.Ets5.Setup.Tests
{
    public class InstallationTests
    {
        /// <summary>
        /// 0x80070005 is larger than int.MaxValue, so the unchecked cast keeps the bits and yields
        /// a negative int, which Succeeded treats as a failure.
        /// </summary>
        const int AccessDenied = unchecked((int)0x80070005);

        [Fact]
        public void InstallFlowDetectsPlansAndAppliesThenEndsTheLoop()
        {
            OnNewThread(() =>
            {
                var engine = new TestEngine();
                // Passive is not Full, so the end of the run is expected to shut down the
                // dispatcher.
                var ba = Start(engine, Display.Passive, out var root);
                var installation = root.InstallationViewModel;
                // Start's call to Refresh is expected to have reached the engine as one Detect.
                Assert.Equal(new[] { "Detect" }, engine.Calls);

                // The false argument reports the bundle as not installed, so the DetectBegin
                // handler picks DetectedAbsent.
                ba.OnDetectBegin(false, 1);
                Assert.Equal(InstallationState.DetectedAbsent, installation.State);
                ba.OnDetectComplete(0);
                // The plan uses the command's action, and "Plan " + action turns
                // LaunchAction.Install into "Plan Install".
                Assert.Equal("Plan Install", engine.Calls[1]);
                ba.OnPlanComplete(0);
                Assert.Equal(InstallationState.Applying, installation.State);
                Assert.Equal("Apply", engine.Calls[2]);
                // Planning and applying alone must not end the loop; only the apply result does.
                Assert.False(Dispatcher.CurrentDispatcher.HasShutdownStarted);

                // Status 0 counts as success, so both values are stored, the state becomes Applied
                // and EndRun runs.
                ba.OnApplyComplete(0, ApplyRestart.RestartRequired);
                Assert.Equal(InstallationState.Applied, installation.State);
                Assert.Equal(0, installation.ApplyCompleteStatus);
                Assert.Equal(ApplyRestart.RestartRequired, installation.ApplyRestartStatus);
                Assert.True(Dispatcher.CurrentDispatcher.HasShutdownStarted);
            });
        }

        [Fact]
        public void FullDisplayKeepsTheLoopWhenApplied()
        {
            OnNewThread(() =>
            {
                var ba = Start(new TestEngine(), Display.Full, out var root);
                // The true argument reports the bundle as installed, so the state becomes
                // DetectedPresent.
                ba.OnDetectBegin(true, 1);
                Assert.Equal(InstallationState.DetectedPresent, root.InstallationViewModel.State);
                ba.OnDetectComplete(0);
                ba.OnPlanComplete(0);
                ba.OnApplyComplete(0, ApplyRestart.None);
                Assert.Equal(InstallationState.Applied, root.InstallationViewModel.State);
                // With the Full display EndRun leaves the dispatcher running, even though the
                // apply succeeded.
                Assert.False(Dispatcher.CurrentDispatcher.HasShutdownStarted);
            });
        }

        [Fact]
        public void FailingStatusGivesFailedAndEndsTheLoop()
        {
            OnNewThread(() =>
            {
                var engine = new TestEngine();
                var ba = Start(engine, Display.None, out var root);
                ba.OnDetectBegin(false, 1);
                ba.OnDetectComplete(0);
                // The negative plan status stops the flow before Apply; Succeeded stores it as
                // ApplyCompleteStatus and ends the loop, because Display.None is not Full.
                ba.OnPlanComplete(AccessDenied);
                Assert.Equal(InstallationState.Failed, root.InstallationViewModel.State);
                Assert.Equal(AccessDenied, root.InstallationViewModel.ApplyCompleteStatus);
                Assert.DoesNotContain("Apply", engine.Calls);
                Assert.True(Dispatcher.CurrentDispatcher.HasShutdownStarted);
            });
        }

        [Fact]
        public void CommandsAreDisabledWhileApplying()
        {
            // This test never ends the dispatcher (Display.Full), so it runs on the test thread
            // itself.
            var engine = new TestEngine();
            var ba = Start(engine, Display.Full, out var root);
            var closed = 0;
            root.RequestClose += (sender, e) => closed++;

            Assert.True(root.RefreshCommand.CanExecute(null));
            root.RefreshCommand.Execute(null);
            Assert.Equal(new[] { "Detect", "Detect" }, engine.Calls);
            root.CloseCommand.Execute(null);
            Assert.Equal(1, closed);

            // No DetectBegin is raised here; the completion events alone move the state to
            // Applying.
            ba.OnDetectComplete(0);
            ba.OnPlanComplete(0);
            Assert.False(root.CloseCommand.CanExecute(null));
            Assert.False(root.RefreshCommand.CanExecute(null));
        }

        /// <summary>
        /// Runs the test body on a new thread and rethrows any failure on the calling thread.
        /// </summary>
        static void OnNewThread(Action test)
        {
            // A fresh thread each, so that every test has a dispatcher of its own to end.
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try { test(); }
                catch (Exception e) { failure = e; }
            });
            thread.Start();
            // The failure is read only after Join, once the test body has finished.
            thread.Join();
            if (failure != null)
            {
                // The original exception is kept as the inner exception, so its type and stack
                // trace stay visible.
                throw new Exception(failure.Message, failure);
            }
        }

        /// <summary>
        /// Joins the view models to a bootstrapper application as Run does, with the engine and the
        /// command that the host would set, and starts detection.
        /// </summary>
        static IBootstrapperApplication Start(TestEngine engine, Display display, out RootViewModel root)
        {
            const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
            var ba = new TestBootstrapper();
            var baType = typeof(BootstrapperApplication);
            // Builds the library's Engine wrapper through its non-public constructor around the
            // TestEngine, so the view model's Engine calls are recorded.
            baType.GetProperty("Engine").SetValue(ba, Activator.CreateInstance(typeof(Engine), flags, null, new object[] { engine }, null));
            // Held as object so that both reflective field writes change the same instance that is
            // then stored; writing fields on an unboxed struct would change only copies.
            object command = new Command();
            typeof(Command).GetField("display", flags).SetValue(command, display);
            typeof(Command).GetField("action", flags).SetValue(command, LaunchAction.Install);
            baType.GetProperty("Command").SetValue(ba, command);
            root = new RootViewModel(new Model(ba));
            // Refresh starts detection, as in a real run, so every test begins with one Detect
            // call.
            root.Refresh();
            return ba;
        }

        /// <summary>
        /// Run does nothing; the tests raise the events themselves through the
        /// IBootstrapperApplication methods that Start returns.
        /// </summary>
        class TestBootstrapper : BootstrapperApplication
        {
            protected override void Run() { }
        }

        /// <summary>
        /// Records the engine calls of the flow; the rest is not used.
        /// </summary>
        class TestEngine : IBootstrapperEngine
        {
            /// <summary>
            /// Tests check this list by index, so the order of the entries matters.
            /// </summary>
            public readonly List<string> Calls = new List<string>();

            public void Detect(IntPtr hwndParent) { Calls.Add("Detect"); }
            public void Plan(LaunchAction action) { Calls.Add("Plan " + action); }
            public void Apply(IntPtr hwndParent) { Calls.Add("Apply"); }

            /// <summary>
            /// These members throw, so an unexpected engine call from the flow fails the test.
            /// </summary>
            public void CloseSplashScreen() { throw new NotImplementedException(); }
            public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
            public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
            public void EvaluateCondition(string wzCondition, out bool pf) { throw new NotImplementedException(); }
            public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
            public void GetPackageCount(out int pcPackages) { throw new NotImplementedException(); }
            public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotImplementedException(); }
            public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue) { throw new NotImplementedException(); }
            public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotImplementedException(); }
            public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }
            public void Log(LogLevel level, string wzMessage) { throw new NotImplementedException(); }
            public void Quit(int dwExitCode) { throw new NotImplementedException(); }
            public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
            public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotImplementedException(); }
            public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
            public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
            public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
            public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotImplementedException(); }
            public void SetVariableString(string wzVariable, IntPtr wzValue) { throw new NotImplementedException(); }
            public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotImplementedException(); }
        }
    }
}
