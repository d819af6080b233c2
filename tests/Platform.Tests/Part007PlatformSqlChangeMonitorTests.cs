/*
 * Tests SqlTools and the query change notifications against SqlServerStub, which logs each
 * statement with the database it ran in. The SqlTools cases cover GO batch splitting, transactions
 * that commit or roll back, scalar reads and procedure calls. They also cover the catalog, login,
 * migration-version and broker statements with their quoting. The notification cases start a
 * listener, trigger changes or enqueue raw messages, and follow how callbacks, re-registration and
 * stop behave. NotificationServices and Until are shared with the Part005 and Part006 tests, and
 * Sent drops WAITFOR polling so the lists hold only work statements.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Platform.Sql;
using Platform.Sql.ChangeMonitor;
using Platform.Sql.ChangeMonitor.Abstract;
using Platform.Stubs.SqlServer;
using Xunit;

namespace Platform.Tests
{
    public class Part007PlatformSqlChangeMonitorTests : IDisposable
    {
        private readonly SqlServerStub Stub = new SqlServerStub();

        public void Dispose() => Stub.Dispose();

        internal static ServiceProvider NotificationServices(Action<IServiceCollection> more = null)
        {
            var services = new ServiceCollection().AddLogging();
            // A 1 s watchdog shows up as TIMEOUT 1000 in the WAITFOR RECEIVE that the listener
            // sends.
            services.Configure<QueryChangeSettings>(o => o.WatchdogTimeout = TimeSpan.FromSeconds(1));
            services.AddQueryChangeNotifications();
            more?.Invoke(services);
            return services.BuildServiceProvider();
        }

        internal static async Task Until(Func<bool> condition)
        {
            // Checks the condition first, then waits 20 ms between tries, and fails the assertion
            // after 20 s.
            for (var end = DateTime.UtcNow.AddSeconds(20); !condition(); await Task.Delay(20))
                Assert.True(DateTime.UtcNow < end, "condition not reached in time");
        }

        private static byte[] Message(string id, string type = "change", string info = "insert")
        {
            XNamespace qn = SqlServerStub.QueryNotificationType;
            var xml = new XElement(qn + "QueryNotification", new XAttribute("type", type), new XAttribute("source", "data"), new XAttribute("info", info), new XElement(qn + "Message", id));
            // The XML goes out as UTF-16 little endian preceded by its byte order mark; the id
            // sits in the Message element, and type and info are attributes.
            return Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes(xml.ToString())).ToArray();
        }

        private string[] Sent(int skip = 0) => Stub.Statements.Skip(skip).Select(s => s.Sql).Where(s => !s.StartsWith("WAITFOR")).ToArray();

        [Fact]
        public async Task SqlTools_ExecutesGoBatchesWithAndWithoutTransaction()
        {
            var tools = new SqlTools(Stub.ConnectionString);
            // Only lines holding GO alone split batches, in any case and with surrounding spaces
            // or a trailing -- comment. GO inside cargo, gone or 'GO' does not split, and the
            // trailing GO yields no empty batch, so exactly two statements go out.
            tools.Execute("UPDATE a SET x = 1\r\nGO\r\n  go  -- next\nUPDATE cargo SET gone = 'GO'\n GO ");
            Assert.Equal(new[] { "UPDATE a SET x = 1", "UPDATE cargo SET gone = 'GO'" }, Sent());

            tools.ExecuteWithinTransaction("INSERT c\nGO\nINSERT d");
            // Sent(2) skips the two statements above; one BEGIN, both batches and one COMMIT
            // follow.
            Assert.Equal(new[] { "BEGIN TRANSACTION", "INSERT c", "INSERT d", "COMMIT TRANSACTION" }, Sent(2));

            Stub.Fail("INSERT f", 547, "constraint");
            Assert.Throws<SqlException>(() => tools.ExecuteWithinTransaction("INSERT e\nGO\nINSERT f\nGO\nINSERT g"));
            // Error 547 on the second batch rolls back and rethrows, so INSERT g is never sent.
            Assert.Equal(new[] { "BEGIN TRANSACTION", "INSERT e", "INSERT f", "ROLLBACK TRANSACTION" }, Sent(6));

            await tools.ExecuteWithinTransactionAsync("INSERT h\nGO\nINSERT i");
            // Sent(10) skips the 2 + 4 + 4 earlier statements.
            Assert.Equal(new[] { "BEGIN TRANSACTION", "INSERT h", "INSERT i", "COMMIT TRANSACTION" }, Sent(10));
        }

        [Fact]
        public async Task SqlTools_GetResultAndCallProcedureCloseReaderAndProcedureCommits()
        {
            var tools = new SqlTools(Stub.ConnectionString);
            Stub.Answer("^SELECT v", new[] { "v" }, new object[] { 5 });
            Stub.Answer("^EXEC p", new[] { "r" }, new object[] { "ok" });

            Assert.Equal(5, tools.GetResult("SELECT v"));
            Assert.Null(await tools.GetResultAsync("SELECT none"));
            // GetResult wraps its query in a transaction that is rolled back, and returns the
            // first value, or null when no row comes.
            Assert.Equal(new[] { "BEGIN TRANSACTION", "SELECT v", "ROLLBACK TRANSACTION", "BEGIN TRANSACTION", "SELECT none", "ROLLBACK TRANSACTION" }, Sent());

            Assert.Equal("ok", tools.CallProcedure("EXEC p"));
            // The pattern ^EXEC p also matches EXEC p 2, while EXEC q has no answer and gives
            // null. Procedure calls commit instead of rolling back.
            Assert.Equal("ok", await tools.CallProcedureAsync("EXEC p 2"));
            Assert.Null(await tools.CallProcedureAsync("EXEC q"));
            Assert.Equal(new[] { "BEGIN TRANSACTION", "EXEC p", "COMMIT TRANSACTION", "BEGIN TRANSACTION", "EXEC p 2", "COMMIT TRANSACTION", "BEGIN TRANSACTION", "EXEC q", "COMMIT TRANSACTION" }, Sent(6));
        }

        [Fact]
        public async Task SqlTools_CatalogLoginVersionAndBrokerStatements()
        {
            var tools = new SqlTools(Stub.ConnectionString);
            // With no primed row the catalog counts as missing; the check runs against master.
            Assert.False(await tools.CheckIfCatalogExistsAsync());
            Stub.Answer(@"^SELECT 1 FROM sys\.databases WHERE name = N'StubDb'$", new[] { "x" }, new object[] { 1 });
            Assert.True(tools.CheckIfCatalogExists());
            Assert.Equal("master", Stub.Statements.Last().Database);

            tools.CreateCatalogIfNotExists();
            await tools.BackupCatalogIfExistsAsync("nm");
            tools.DropCatalogIfExists("o'd]b");
            tools.CreateWindowsLogin("a'b]c", "sysadmin");
            // Each catalog check above sent BEGIN, SELECT and ROLLBACK, so skipping six lands on
            // the create.
            var sent = Sent(6);
            Assert.Equal("IF NOT EXISTS(SELECT name FROM sys.databases WHERE name = N'StubDb') BEGIN CREATE DATABASE [StubDb] END", sent[0]);
            Assert.Matches(@"BACKUP DATABASE \[StubDb\] TO DISK = 'StubDb_\d{14}_nm_v[\d.]+_[0-9a-f]{32}\.bak'", sent[1]);
            // Quoting for o'd]b: inside the N'' literal the quote doubles to o''d]b, and inside
            // brackets the ] doubles to o'd]]b.
            Assert.Contains("Name = N'o''d]b'", sent[2]);
            Assert.Contains("DROP DATABASE [o'd]]b]", sent[2]);
            // Five statements in all (create, backup, drop, login and role grant), so the drop is
            // a single statement.
            Assert.Equal(2, sent.Length - 3);
            Assert.Contains("name = 'a''b]c'", sent[3]);
            Assert.Contains("CREATE LOGIN[a'b]]c] FROM WINDOWS", sent[3]);
            Assert.Equal("exec sp_addsrvrolemember 'a''b]c', 'sysadmin';", sent[4]);
            // Catalog and login work all run in master.
            Assert.All(Stub.Statements, s => Assert.Equal("master", s.Database));

            // Without a history row the version is an empty string, not null.
            Assert.Equal("", tools.GetEntityFrameworkMigrationVersion("__Hist"));
            // The version query checks OBJECT_ID for [dbo].[__Hist] before reading the table.
            Stub.Answer(@"OBJECT_ID\(N'\[dbo\]\.\[__Hist\]'\).*FROM \[__Hist\]", new[] { "MigrationId" }, new object[] { "202401_Init" });
            Assert.Equal("202401_Init", await tools.GetEntityFrameworkMigrationVersionAsync("__Hist"));
            Stub.Answer(@"VersionInfo", new[] { "Version" }, new object[] { 7L });
            Assert.Equal(7L, tools.GetFluentMigrationVersion());

            int mark = Stub.Statements.Count;
            tools.EnableServiceBroker();
            await tools.DisableServiceBrokerAsync();
            tools.CreateNewServiceBroker();
            tools.RecreateServiceBrokerIfNotEnabled();
            Assert.Equal(new[] { "ALTER DATABASE CURRENT SET ENABLE_BROKER WITH ROLLBACK IMMEDIATE", "ALTER DATABASE CURRENT SET DISABLE_BROKER WITH ROLLBACK IMMEDIATE", "ALTER DATABASE CURRENT SET NEW_BROKER WITH ROLLBACK IMMEDIATE" }, Sent(mark).Take(3));
            Assert.StartsWith("IF (SELECT is_broker_enabled FROM sys.databases WHERE name = 'StubDb') <> 1", Sent(mark)[3]);
            // Broker statements run in the catalog itself, StubDb, not in master.
            Assert.All(Stub.Statements.Skip(mark), s => Assert.Equal("StubDb", s.Database));
        }

        [Fact]
        public async Task Notifications_CallbackOnChangeReRegistersAndStops()
        {
            using var provider = NotificationServices();
            var notification = provider.GetRequiredService<IQueryChangeNotificationFactory>().Create();
            var received = new TaskCompletionSource<List<QueryChangeMessage>>(TaskCreationOptions.RunContinuationsAsynchronously);
            notification.Callback = m => received.TrySetResult(m);
            Stub.BindService("ChangeNotifications", "ChangeMessages");

            await notification.StartAsync(Stub.ConnectionString, "SELECT Id FROM dbo.Orders", CancellationToken.None);
            var first = Assert.Single(Stub.Subscriptions);
            // The options name the default service ChangeNotifications, and the SQL is registered
            // exactly as given.
            Assert.Equal((notification.NotificationId, "Service=ChangeNotifications", "SELECT Id FROM dbo.Orders"), (first.Id, first.Options, first.Sql));

            // The change is triggered only once the listener is polling ChangeMessages with the
            // 1000 ms timeout.
            await Until(() => Stub.Statements.Any(s => s.Sql.StartsWith("WAITFOR ( RECEIVE * FROM [ChangeMessages] ), TIMEOUT 1000")));
            Assert.Equal(1, Stub.Change("Orders", "update"));
            var message = Assert.Single(await received.Task.WaitAsync(TimeSpan.FromSeconds(20)));
            Assert.Equal((first.Id, SqlNotificationType.Change, SqlNotificationInfo.Update, SqlNotificationSource.Data), (message.Name, message.Type, message.Info, message.Source));
            var again = Assert.Single(Stub.Subscriptions);
            Assert.Equal(notification.NotificationId, again.Id);
            // After the callback the query is registered again under a new id, which
            // NotificationId now reports.
            Assert.NotEqual(first.Id, again.Id);

            await notification.StopAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
            int count = Stub.Statements.Count;
            // Waiting 1.5 s, longer than the 1 s watchdog, shows that no polling or
            // re-registration goes on after the stop.
            await Task.Delay(1500);
            Assert.Equal(count, Stub.Statements.Count);
        }

        [Fact]
        public async Task Notifications_CondenseDuplicatesSkipUnknownIdsAndDoNotReRegisterOnSubscribe()
        {
            using var provider = NotificationServices();
            var notification = provider.GetRequiredService<IQueryChangeNotificationFactory>().Create();
            // NotificationQueue replaces the default queue; BindService below routes
            // ChangeNotifications to Q.
            notification.NotificationQueue = "Q";
            var batches = new List<List<QueryChangeMessage>>();
            var third = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            string subscribeId = null;
            // Messages are queued from inside the callback, while the listening loop is busy, so each set arrives in one batch
            notification.Callback = m =>
            {
                batches.Add(m);
                if (batches.Count == 1)
                {
                    foreach (var body in new[] { Message(notification.NotificationId), Message(notification.NotificationId), Message(notification.NotificationId, info: "delete"), Message("unknown") })
                        Stub.Enqueue("Q", SqlServerStub.QueryNotificationType, body);
                }
                else if (batches.Count == 2)
                {
                    subscribeId = notification.NotificationId;
                    Stub.Enqueue("Q", SqlServerStub.QueryNotificationType, Message(subscribeId, "subscribe", "invalid"));
                }
                else third.TrySetResult();
            };
            Stub.BindService("ChangeNotifications", "Q");
            await notification.StartAsync(Stub.ConnectionString, "SELECT Id FROM dbo.Items", CancellationToken.None);
            // This change produces batches[0]; the callback then queues the later messages.
            Stub.Change("Items");
            await third.Task.WaitAsync(TimeSpan.FromSeconds(20));

            // The two identical insert messages condense to one, the delete stays, and the message
            // for an unknown id is dropped, so batches[1] holds Insert then Delete.
            Assert.Equal(new[] { SqlNotificationInfo.Insert, SqlNotificationInfo.Delete }, batches[1].Select(m => m.Info));
            Assert.All(batches[1], m => Assert.NotEqual("unknown", m.Name));
            var subscribe = Assert.Single(batches[2]);
            Assert.Equal((subscribeId, SqlNotificationType.Subscribe, SqlNotificationInfo.Invalid), (subscribe.Name, subscribe.Type, subscribe.Info));
            // A subscribe-type message is passed to the callback but does not re-register, so
            // NotificationId keeps its value.
            Assert.Equal(subscribeId, notification.NotificationId);
            await notification.StopAsync(CancellationToken.None);
            // No further batch arrives after the stop.
            Assert.Equal(3, batches.Count);
        }

        [Fact]
        public async Task Notifications_RejectedRegistrationFailsTheStart()
        {
            using var provider = NotificationServices();
            var notification = provider.GetRequiredService<IQueryChangeNotificationFactory>().Create();
            Stub.Fail("^SELECT Id FROM dbo.Locked$", 229, "The SELECT permission was denied");

            // The permission error surfaces from StartAsync with its number, 229, and StopAsync
            // still completes afterwards.
            var e = await Assert.ThrowsAsync<SqlException>(() => notification.StartAsync(Stub.ConnectionString, "SELECT Id FROM dbo.Locked", CancellationToken.None));
            Assert.Equal(229, e.Number);
            await notification.StopAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
        }

        [Fact]
        public async Task Notifications_StopRules()
        {
            using var provider = NotificationServices();
            var factory = provider.GetRequiredService<IQueryChangeNotificationFactory>();
            var never = factory.Create();
            // StopAsync on a notification that was never started throws a plain Exception with
            // this message.
            var e = await Assert.ThrowsAsync<Exception>(() => never.StopAsync(CancellationToken.None));
            Assert.Equal("Notification connection not found", e.Message);

            // Mend: a stop right after the start never meets a cleared cancellation source (the start fails its registration)
            for (int i = 0; i < 30; i++)
            {
                var n = factory.Create();
                // The unknown keyword bogus makes the connection string invalid, so StartAsync
                // throws ArgumentException. Each of the 30 rounds then stops a fresh notification
                // within 20 s.
                await Assert.ThrowsAsync<ArgumentException>(() => n.StartAsync("Data Source=127.0.0.1,1;Connect Timeout=1;Encrypt=False;bogus=1", "SELECT 1", CancellationToken.None));
                await n.StopAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(20));
            }
        }
    }
}
