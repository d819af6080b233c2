/*
 * Tests AddDatabaseConfiguration, a configuration source that loads Name/Value rows from
 * ConfigurationSettings when Configuration:IsEnabled parses as true. It then registers a change
 * notification on the given broker service and queue and reloads when that notification fires. The
 * test sets ServiceLocator.Provider to the notification services before building and clears it in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Platform.Services;
using Platform.Stubs.SqlServer;
using Xunit;

namespace Platform.Tests
{
    public class Part006PlatformTests : IDisposable
    {
        private const string Query = "^SELECT Name, Value FROM ConfigurationSettings$";
        private readonly SqlServerStub Stub = new SqlServerStub();
        private readonly string LogPath = Path.Combine(Path.GetTempPath(), "p006_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            Stub.Dispose();
            if (Directory.Exists(LogPath)) Directory.Delete(LogPath, true);
        }

        /// <summary>
        /// Logging:Path sends error logs to the temp folder that Dispose deletes; the other keys
        /// switch the source on and name its connection, service and queue.
        /// </summary>
        private IConfigurationRoot Build(string isEnabled) => new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["Configuration:IsEnabled"] = isEnabled,
                ["Configuration:ConnectionString"] = Stub.ConnectionString,
                ["Configuration:ServiceBroker"] = "CfgService",
                ["Configuration:ServiceQueue"] = "CfgQueue",
                ["Logging:Path"] = LogPath,
            })
            .AddDatabaseConfiguration()
            .Build();

        [Fact]
        public async Task DatabaseConfiguration_LoadsTableAndReloadsOnChangeNotification()
        {
            // There are two rows named A; the later one wins, so A reads 2.
            Stub.Answer(Query, new[] { "Name", "Value" }, new object[] { "A", "1" }, new object[] { "A", "2" }, new object[] { "B", "b" });
            Stub.BindService("CfgService", "CfgQueue");
            using var services = Part007PlatformSqlChangeMonitorTests.NotificationServices();
            ServiceLocator.Provider = services;
            try
            {
                var configuration = Build("true");
                Assert.Equal(("2", "b"), (configuration["A"], configuration["B"]));
                // Change needs a live subscription and a listening loop on CfgQueue, so the test
                // waits for both first.
                await Part007PlatformSqlChangeMonitorTests.Until(() => Stub.Subscriptions.Any(s => s.Options == "Service=CfgService")
                    && Stub.Statements.Any(s => s.Sql.StartsWith("WAITFOR ( RECEIVE * FROM [CfgQueue] )")));

                var reloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                using var _ = ChangeToken.OnChange(configuration.GetReloadToken, () => reloaded.TrySetResult());
                Stub.Answer(Query, new[] { "Name", "Value" }, new object[] { "A", "changed" });
                Assert.Equal(1, Stub.Change("ConfigurationSettings"));
                await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
                // B disappears because a reload replaces the whole set rather than merging into
                // it.
                Assert.Equal(("changed", null), (configuration["A"], configuration["B"]));

                // A reload that fails part way (NULL value) keeps the previous settings
                reloaded = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                Stub.Answer(Query, new[] { "Name", "Value" }, new object[] { "A", "x" }, new object[] { "C", null });
                // A fired subscription is gone until it is registered again, so the next change
                // waits for the count to return to 1.
                await Part007PlatformSqlChangeMonitorTests.Until(() => Stub.Subscriptions.Count == 1);
                Stub.Change("ConfigurationSettings");
                await reloaded.Task.WaitAsync(TimeSpan.FromSeconds(20));
                // The reload token still fires, but A keeps its last good value rather than x, and
                // the failure is written to LoggingErrors.log.
                Assert.Equal("changed", configuration["A"]);
                Assert.Contains("Load of Configuration Database Failed", File.ReadAllText(Path.Combine(LogPath, "LoggingErrors.log")));
                ((IDisposable)configuration).Dispose();
            }
            finally
            {
                ServiceLocator.Provider = null;
            }
        }

        [Fact]
        public void DatabaseConfiguration_UnparsableIsEnabledCountsAsDisabled()
        {
            // yes is not a bool, so the source stays off: no key loads and no statement is sent.
            var configuration = Build("yes");
            Assert.Null(configuration["A"]);
            Assert.Empty(Stub.Statements);
        }
    }
}
