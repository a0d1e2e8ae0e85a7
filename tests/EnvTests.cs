/*
 * Checks that Env.updateFor moves an initialized environment to a new node type and session id,
 * keeps its suite and test names, and deletes the report folder of the session it replaces.
 */
using System.IO;
using Microsoft.FSharp.Collections;
using NBomber.Contracts;
using NBomber.Contracts.Stats;
using NBomber.DomainServices.Runners;
using Xunit;

namespace LoadCluster.Tests
{
    public class EnvTests
    {
        [Fact]
        public void update_for_a_session_switches_node_type_and_session_id_and_removes_the_old_report_folder()
        {
            var context = new NBomberContext(FSharpList<ScenarioProps>.Empty, "suite", "test", "c1", null,
                NBomber.Constants.DefaultReportFormats, FSharpList<IReportingSink>.Empty, null, null, null);
            var init = Env.init(Env.EnvArgs.Default, context);
            Assert.True(init.IsOk);
            // using disposes the environment when the test ends.
            using var env = init.ResultValue;
            var oldSession = env.SessionArgs.TestInfo.SessionId;
            // Before any session is assigned, init gives a session id starting with temporary-.
            Assert.StartsWith("temporary-", oldSession);
            var oldFolder = NBomber.DomainServices.NBomberContext.getReportFolderOrDefault(oldSession, context);
            // The folder is created here so the test can see updateFor remove it.
            Directory.CreateDirectory(oldFolder);

            Env.updateFor(NodeType.Agent, "session-2", env);

            Assert.Equal(NodeType.Agent, env.NodeInfo.NodeType);
            Assert.Equal("session-2", env.SessionArgs.TestInfo.SessionId);
            Assert.Equal(("suite", "test"), (env.SessionArgs.TestInfo.TestSuite, env.SessionArgs.TestInfo.TestName));
            Assert.False(Directory.Exists(oldFolder));
        }
    }
}
