/*
 * Checks the order in which ActionManager runs and rolls back the handlers listed in Actions.xml,
 * using handlers that record each call in a shared static list. The constructor writes IDs 3, 1, 5
 * and 7 in that order, so the log shows whether the run follows the IDs or the file order. Each
 * test sets the private install status through reflection before calling ExecuteActions.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Melsatia.Installer;
using Xunit;

namespace Melsatia.Tests
{
    public class RecordingAction : IAction
    {
        /// <summary>
        /// Static, so handlers that ActionManager builds from their type names write to a list the
        /// test can read. It is cleared before each test.
        /// </summary>
        public static readonly List<string> Calls = new List<string>();
        protected virtual bool Result { get { return true; } }
        public bool DoProcessAction() { Calls.Add("do " + GetType().Name); return Result; }
        public bool UpgradeProcessAction() { Calls.Add("upgrade " + GetType().Name); return Result; }
        public bool UndoProcessAction() { Calls.Add("undo " + GetType().Name); return Result; }
    }

    public class FirstAction : RecordingAction { }
    public class SecondAction : RecordingAction { }
    public class LastAction : RecordingAction { }
    /// <summary>
    /// Result is read after the call is logged, so a failing or throwing handler still shows as "do
    /// X" before the rollback.
    /// </summary>
    public class FailingAction : RecordingAction { protected override bool Result { get { return false; } } }
    public class ThrowingAction : RecordingAction { protected override bool Result { get { throw new IOException("disk full"); } } }

    /// <summary>
    /// The rules of ActionManager that install and removal rest on.
    /// </summary>
    public class ActionManagerTests
    {
        private readonly string dir = Path.Combine(TestEnvironment.Root, "actions");

        public ActionManagerTests()
        {
            TestEnvironment.Init();
            Directory.CreateDirectory(dir);
            WriteActions("FailingAction");
            RecordingAction.Calls.Clear();
        }

        private void WriteActions(string fifth)
        {
            string actions = "<Actions>";
            foreach (KeyValuePair<int, string> action in new Dictionary<int, string> { { 3, "SecondAction" }, { 1, "FirstAction" }, { 5, fifth }, { 7, "LastAction" } })
                actions += "<Action><ID>" + action.Key + "</ID><Name>" + action.Value + "</Name><Handler>Melsatia.Tests." + action.Value +
                           ", Melsatia.Tests</Handler><ValidInLocalInstallation>true</ValidInLocalInstallation></Action>";
            File.WriteAllText(Path.Combine(dir, "Actions.xml"), actions + "</Actions>");
        }

        private static void SetStatus(InstallStatus status)
        {
            typeof(Status).GetField("_install", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Status.Instance, status);
        }

        [Fact]
        public void FailingInstallActionRollsBackTheEarlierOnesAndStops()
        {
            SetStatus(InstallStatus.INSTALL);
            Assert.False(new ActionManager(dir).ExecuteActions());
            // FailingAction has ID 5, so the run stops after IDs 1, 3 and 5 and undoes only the
            // two that succeeded, newest first. LastAction (ID 7) never runs, and a thrown
            // IOException is handled the same way as false.
            Assert.Equal(new[] { "do FirstAction", "do SecondAction", "do FailingAction", "undo SecondAction", "undo FirstAction" }, RecordingAction.Calls);

            RecordingAction.Calls.Clear();
            WriteActions("ThrowingAction");
            Assert.False(new ActionManager(dir).ExecuteActions());
            Assert.Equal(new[] { "do FirstAction", "do SecondAction", "do ThrowingAction", "undo SecondAction", "undo FirstAction" }, RecordingAction.Calls);
        }

        [Fact]
        public void RemovalUndoesInDescendingOrderPastAFailure()
        {
            // Removal undoes every action from ID 7 down to 1, and FailingAction's false does not
            // stop it or turn the result false. The status is set back afterwards because
            // Status.Instance is shared by all tests.
            SetStatus(InstallStatus.REMOVE);
            Assert.True(new ActionManager(dir).ExecuteActions());
            Assert.Equal(new[] { "undo LastAction", "undo FailingAction", "undo SecondAction", "undo FirstAction" }, RecordingAction.Calls);
            SetStatus(InstallStatus.INSTALL);
        }
    }
}
