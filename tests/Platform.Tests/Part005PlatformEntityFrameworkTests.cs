/*
 * Tests the Platform Entity Framework extensions against two back ends: a SQLite file unique to
 * each test instance, and a SqlServerStub that records every statement sent to it and replies with
 * rows primed through Answer. Shop, with ShopOrder and ShopLine, is the model.
 * ShopSqlServerConfigure feeds AddDbContext. ShopInit and ShopMigration drive DatabaseMigration,
 * whose schema changes land in the SQLite file while its server steps (catalog check, backup,
 * login, broker) reach the stub. Helpers build contexts, redirect the console for consent prompts
 * and read the statement log from a mark. DatabaseContextSettings.DefaultConnectionString and
 * ServiceLocator.Provider are process-wide, so tests that set them put null back in finally.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Enums;
using Platform.EntityFramework.Implementation;
using Platform.Services;
using Platform.Sql.ChangeMonitor;
using Platform.Stubs.SqlServer;
using Xunit;

namespace Platform.Tests
{
    public class ShopOrder
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// As a concurrency token, Version joins the WHERE clause of every update of an order, so a
        /// save made with a stale Version matches no row; the auto-recovery test depends on this.
        /// </summary>
        [ConcurrencyCheck] public int Version { get; set; }
        /// <summary>
        /// Together with ShopLine.ShopOrderId this forms a one-to-many relation by convention,
        /// which is what makes Include(o =&gt; o.Lines) render the JOIN on Lines that the GetSql
        /// tests look for.
        /// </summary>
        public List<ShopLine> Lines { get; set; }
    }

    public class ShopLine
    {
        public int Id { get; set; }
        public int ShopOrderId { get; set; }
    }

    public class Shop : DbContext
    {
        /// <summary>
        /// Taking the typed options lets each test pick the provider and connection: the SQLite
        /// file, the SqlServerStub or the fixed Cs string.
        /// </summary>
        public Shop(DbContextOptions<Shop> options) : base(options) { }
        public DbSet<ShopOrder> Orders { get; set; }
        public DbSet<ShopLine> Lines { get; set; }
    }

    /// <summary>
    /// Label lets the AddDbContext test see that the settings are bound from configuration ("x").
    /// </summary>
    public class ShopSettings : DatabaseContextSettings { public string Label { get; set; } }

    public class ShopSqlServerConfigure : IDatabaseContextConfigure<Shop>
    {
        /// <summary>
        /// The tests use Cs only to render SQL text and to compare connection strings; no test here
        /// opens a connection with it.
        /// </summary>
        public const string Cs = "Data Source=127.0.0.1,1;Initial Catalog=Shop;Encrypt=False";
        /// <summary>
        /// Both overloads apply the same string, so the factory and the scoped context registered
        /// by AddDbContext end up with one connection string.
        /// </summary>
        public void Configure(DbContextOptionsBuilder<Shop> builder) => builder.UseSqlServer(Cs);
        public void Configure(DbContextOptionsBuilder builder) => builder.UseSqlServer(Cs);
    }

    /// <summary>
    /// The DbContext and Migration attributes make EF list ShopInit for Shop; as the only
    /// migration, it is what Pending and the server's migration history are compared against.
    /// </summary>
    [DbContext(typeof(Shop))]
    [Migration("20240101000000_Init")]
    public class ShopInit : Migration
    {
        /// <summary>
        /// Up creates only Orders, although the model also maps Lines, so a database built by this
        /// migration has no Lines table, unlike one built by EnsureCreated.
        /// </summary>
        protected override void Up(MigrationBuilder b) => b.CreateTable("Orders",
            c => new { Id = c.Column<int>(), Name = c.Column<string>(nullable: true), Version = c.Column<int>() },
            constraints: t => t.PrimaryKey("PK_Orders", x => x.Id));
    }

    public class ShopMigration : DatabaseMigration<Shop, ShopSettings>
    {
        /// <summary>
        /// A null logger falls back to NullLogger; DatabaseMigrationConsoleInput takes the consent
        /// answers, which the tests supply through Console.SetIn in WithConsole.
        /// </summary>
        public ShopMigration(IDatabaseContextFactory<Shop> factory, IOptionsMonitor<ShopSettings> settings, ILogger<DatabaseMigration<Shop, ShopSettings>> logger = null)
            : base(factory, settings, logger ?? NullLogger<DatabaseMigration<Shop, ShopSettings>>.Instance, new DatabaseMigrationConsoleInput()) { }
        /// <summary>
        /// MigrationName shows up in the backup file name ("_nm_v"), and MigrationTableName shows
        /// up in the version query sent to the server.
        /// </summary>
        protected override string MigrationName => "nm";
        protected override string MigrationTableName => "__EFMigrationsHistory";
    }

    public class Part005PlatformEntityFrameworkTests : IDisposable
    {
        /// <summary>
        /// Naming the stub's catalog Shop makes the catalog checks read N'Shop' and the backups
        /// target [Shop].
        /// </summary>
        private readonly SqlServerStub Stub = new SqlServerStub("Shop");
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test gets its own empty SQLite
        /// file.
        /// </summary>
        private readonly string File = Path.Combine(Path.GetTempPath(), "p005_" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            Stub.Dispose();
            // Pooled SQLite connections keep the file open, so the pools are cleared before the
            // delete; an IOException is swallowed so cleanup cannot fail the test.
            SqliteConnection.ClearAllPools();
            try { System.IO.File.Delete(File); } catch (IOException) { }
        }

        private Shop Sqlite()
        {
            var ctx = new Shop(new DbContextOptionsBuilder<Shop>().UseSqlite("Data Source=" + File).Options);
            // EnsureCreated builds both tables straight from the model, without migrations. Each
            // call opens a new context on the same file, so separately created contexts see each
            // other's committed rows.
            ctx.Database.EnsureCreated();
            return ctx;
        }

        /// <summary>
        /// Every statement this context sends is recorded in Stub.Statements, which Sent reads
        /// back.
        /// </summary>
        private Shop StubContext() => new Shop(new DbContextOptionsBuilder<Shop>().UseSqlServer(Stub.ConnectionString).Options);

        /// <summary>
        /// Skip lets a test read only what came after a mark taken from Stub.Statements.Count: with
        /// mark = 12, Sent(mark) starts at the thirteenth statement.
        /// </summary>
        private string[] Sent(int skip = 0) => Stub.Statements.Skip(skip).Select(s => s.Sql).ToArray();

        /// <summary>
        /// Hands out the same settings object every time; OnChange returns null, so the settings
        /// never reload during a test.
        /// </summary>
        private sealed class Fixed<T> : IOptionsMonitor<T>
        {
            public T CurrentValue { get; init; }
            public T Get(string name) => CurrentValue;
            public IDisposable OnChange(Action<T, string> listener) => null;
        }

        /// <summary>
        /// IsEnabled is always true, so every formatted message at any level lands in Logged for
        /// the log assertions.
        /// </summary>
        private sealed class Lines : ILogger<DatabaseMigration<Shop, ShopSettings>>
        {
            public readonly List<string> Logged = new List<string>();
            public IDisposable BeginScope<TState>(TState state) => null;
            public bool IsEnabled(LogLevel logLevel) => true;
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Logged.Add(formatter(state, exception));
        }

        /// <summary>
        /// Schema work goes to the SQLite file through the factory, while cs in the settings drives
        /// the server steps seen in the stub. Ignoring PendingModelChangesWarning keeps EF Core
        /// from raising that warning when ShopInit is applied while the model also maps Lines.
        /// </summary>
        private (ShopMigration, DatabseContextFactory<Shop>) Migration(DatabaseMigrationMode migrate, DatabaseBackupMode backup, DatabaseAccountCreationMode account, string cs, Lines log = null)
        {
            if (Environment.GetEnvironmentVariable("TERM") == null) Environment.SetEnvironmentVariable("TERM", "xterm");
            var factory = new DatabseContextFactory<Shop>(new DbContextOptionsBuilder<Shop>().UseSqlite("Data Source=" + File)
                .ConfigureWarnings(w => w.Ignore(RelationalEventId.PendingModelChangesWarning)));
            var settings = new ShopSettings { ConnectionString = cs, DatabaseMigrationMode = migrate, DatabaseBackupMode = backup, DatabaseAccountCreationMode = account };
            return (new ShopMigration(factory, new Fixed<ShopSettings> { CurrentValue = settings }, log), factory);
        }

        private static async Task<string> WithConsole(string input, Func<Task> run)
        {
            // The old reader and writer are saved first and restored in finally, so a throwing run
            // cannot leave later tests on the redirected console; the answers are read in order,
            // one line per prompt.
            var (stdin, stdout) = (Console.In, Console.Out);
            var output = new StringWriter();
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try { await run(); }
            finally { Console.SetIn(stdin); Console.SetOut(stdout); }
            return output.ToString();
        }

        private static bool Pending(DatabseContextFactory<Shop> factory)
        {
            // A fresh context for each check reads the migration history as it currently stands in
            // the shared SQLite file.
            using var ctx = factory.CreateContext();
            return ctx.Database.GetPendingMigrations().Any();
        }

        /// <summary>
        /// Used only for SQL rendering; no statement is executed through this context.
        /// </summary>
        private static Shop SqlServer() => new Shop(new DbContextOptionsBuilder<Shop>().UseSqlServer(ShopSqlServerConfigure.Cs).Options);

        /// <summary>
        /// AddDbContext registers the factory and the scoped Shop from the same
        /// ShopSqlServerConfigure, so the factory reports Cs. CreateContext returns a new context
        /// on each call, while one scope resolves a single Shop.
        /// </summary>
        [Fact]
        public void AddDbContext_RegistersScopedContextAndFactoryFromOneOptionsBuilder()
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string> { ["Label"] = "x" }).Build();
            var services = new ServiceCollection();
            services.AddDbContext<Shop, ShopSettings, ShopSqlServerConfigure>(configuration);
            using var provider = services.BuildServiceProvider();
            using var scope = provider.CreateScope();

            var factory = scope.ServiceProvider.GetRequiredService<IDatabaseContextFactory<Shop>>();
            Assert.IsType<DatabseContextFactory<Shop>>(factory);
            Assert.Equal(ShopSqlServerConfigure.Cs, factory.ConnectionString);
            using var a = factory.CreateContext();
            using var b = factory.CreateContext();
            Assert.NotSame(a, b);
            Assert.Same(scope.ServiceProvider.GetRequiredService<Shop>(), scope.ServiceProvider.GetRequiredService<Shop>());
            // The settings bind from the configuration root, so Label = "x" needs no section name.
            Assert.Equal("x", scope.ServiceProvider.GetRequiredService<IOptions<ShopSettings>>().Value.Label);
        }

        [Fact]
        public async Task GetSqlSingleResponseAsync_ReadsScalarAndLeavesContextConnectionAsFound()
        {
            using var ctx = Sqlite();
            // SQLite returns integers as Int64, so 42 comes back as 42L; a query that yields no
            // row gives null instead of throwing.
            Assert.Equal(42L, await ctx.GetSqlSingleResponseAsync("SELECT 42", CancellationToken.None));
            Assert.Null(await ctx.GetSqlSingleResponseAsync("SELECT 1 WHERE 0 = 1", CancellationToken.None));
            // Mend: the context's own connection is not disposed, so the context stays usable
            Assert.Equal(System.Data.ConnectionState.Closed, ctx.Database.GetDbConnection().State);
            Assert.Equal(0, await ctx.Orders.CountAsync());
            // A connection the caller opened stays open
            await ctx.Database.OpenConnectionAsync();
            await ctx.GetSqlSingleResponseAsync("SELECT 1", CancellationToken.None);
            Assert.Equal(System.Data.ConnectionState.Open, ctx.Database.GetDbConnection().State);

            // The pattern is anchored, so only the exact DB_ID statement gets the row holding 5,
            // which comes back as the string "5".
            Stub.Answer(@"^SELECT DB_ID\(\)$", new[] { "id" }, new object[] { 5 });
            using var server = StubContext();
            Assert.Equal("5", await server.GetDatabaseIdAsync(CancellationToken.None));
            // A second call on the same context still works and returns the same value.
            Assert.Equal("5", await server.GetDatabaseIdAsync(CancellationToken.None));
            Assert.Equal("SELECT DB_ID()", Stub.Statements.Last().Sql);
            // Inside the context's transaction the query runs in it, and the transaction commits after
            using (var transaction = await server.Database.BeginTransactionAsync())
            {
                Assert.Equal("5", await server.GetDatabaseIdAsync(CancellationToken.None));
                await transaction.CommitAsync();
            }
            // No extra statements surround the query, so it ran on the context's open transaction,
            // and the commit came from the caller.
            Assert.Equal(new[] { "BEGIN TRANSACTION", "SELECT DB_ID()", "COMMIT TRANSACTION" }, Sent().TakeLast(3));
        }

        [Fact]
        public async Task SaveChangesWithAutoRecoveryAsync_DropsConflictingEntryAndKeepsOtherWriter()
        {
            // The seed commits Version 1. mine loads that row, then another context commits
            // Version 2, which makes mine's copy stale.
            using (var seed = Sqlite()) { seed.Orders.Add(new ShopOrder { Id = 1, Name = "a", Version = 1 }); await seed.SaveChangesAsync(); }
            using var mine = Sqlite();
            var order = await mine.Orders.SingleAsync();
            using (var other = Sqlite()) { var o = await other.Orders.SingleAsync(); o.Name = "other"; o.Version = 2; await other.SaveChangesAsync(); }

            order.Name = "mine"; order.Version = 2;
            // mine's update carries Version = 1 in its WHERE clause, matches no row and raises a
            // concurrency conflict. Recovery drops the change, saves nothing and returns 0, which
            // leaves the entry Unchanged and the row as the other writer left it.
            Assert.Equal(0, await mine.SaveChangesWithAutoRecoveryAsync(CancellationToken.None));
            Assert.Equal(EntityState.Unchanged, mine.Entry(order).State);
            using var check = Sqlite();
            Assert.Equal("other", (await check.Orders.SingleAsync()).Name);
        }

        [Fact]
        public async Task SaveChangesWithAutoRecoveryAsync_RetriesOtherErrorsThenRethrows()
        {
            using (var seed = Sqlite()) { seed.Orders.Add(new ShopOrder { Id = 1, Name = "a" }); await seed.SaveChangesAsync(); }
            using var ctx = Sqlite();
            int attempts = 0;
            ctx.SavingChanges += (s, e) => attempts++;
            // Id 1 is already taken, so each save fails on the key rather than on concurrency.
            ctx.Orders.Add(new ShopOrder { Id = 1, Name = "duplicate key" });
            await Assert.ThrowsAsync<DbUpdateException>(() => ctx.SaveChangesWithAutoRecoveryAsync(CancellationToken.None));
            // SavingChanges fires once per SaveChanges call, so 21 is the first attempt plus 20
            // retries before the DbUpdateException reaches the caller.
            Assert.Equal(21, attempts);
        }

        [Fact]
        public void GetSql_UsesToQueryStringWithTwoPartNamesAndFindsContext()
        {
            using var ctx = SqlServer();
            var query = ctx.Orders.Where(o => o.Id > 5);
            // GetSql gives SQL Server text with two-part names such as [dbo].[Orders], and the
            // constant 5 is inlined.
            var sql = query.GetSql();
            Assert.Contains("FROM [dbo].[Orders] AS [o]", sql);
            Assert.Contains("WHERE [o].[Id] > 5", sql);
            Assert.Equal(sql, new QuerySqlExtractorEFCore2().ToSql(query));
            Assert.Same(ctx, query.GetDbContext());
            // StartsWith rather than Equal: the returned string begins with Cs and may carry more
            // after it.
            Assert.StartsWith(ShopSqlServerConfigure.Cs, query.GetConnectionString());

            int x = 7;
            // The captured local x becomes the parameter @x instead of a literal.
            var join = ctx.Orders.Include(o => o.Lines).Where(o => o.Id == x).GetSql();
            Assert.Contains("@x", join);
            Assert.Contains("JOIN [dbo].[Lines] AS [l]", join);

            // A LINQ-to-objects queryable has no EF query provider, so GetSql rejects it with
            // ArgumentException.
            Assert.Throws<ArgumentException>(() => new List<ShopOrder>().AsQueryable().GetSql());
        }

        class SchemaShop : DbContext
        {
            /// <summary>
            /// Orders gets no schema and renders as dbo, while ShopLine is mapped to sales.Lines,
            /// so one query shows both cases.
            /// </summary>
            public SchemaShop() : base(new DbContextOptionsBuilder<SchemaShop>().UseSqlServer(ShopSqlServerConfigure.Cs).Options) { }
            public DbSet<ShopOrder> Orders { get; set; }
            protected override void OnModelCreating(ModelBuilder builder) => builder.Entity<ShopLine>().ToTable("Lines", "sales");
        }

        [Fact]
        public void GetSql_KeepsASchemaTheModelGives()
        {
            using var ctx = new SchemaShop();
            var query = ctx.Orders.Include(o => o.Lines).Where(o => o.Id > 0);
            var sql = query.GetSql();
            Assert.Contains("FROM [dbo].[Orders] AS [o]", sql);
            Assert.Contains("JOIN [sales].[Lines] AS [l]", sql);
            Assert.Equal(sql, new QuerySqlExtractorEFCore2().ToSql(query));
        }

        [Fact]
        public async Task ToHashSetAsync_CollapsesEqualRows()
        {
            using var ctx = Sqlite();
            // Three rows but only two distinct names: n, n and m collapse to {n, m}.
            ctx.Orders.AddRange(new ShopOrder { Id = 1, Name = "n" }, new ShopOrder { Id = 2, Name = "n" }, new ShopOrder { Id = 3, Name = "m" });
            await ctx.SaveChangesAsync();
            var set = await Platform.Extensions.IQueryableExtensions.ToHashSetAsync(ctx.Orders.Select(o => o.Name));
            Assert.Equal(new HashSet<string> { "n", "m" }, set);
        }

        /// <summary>
        /// The stub answers that the Shop catalog exists and that the server history holds an older
        /// migration. After consent, the backup on start, the migration and the login therefore all
        /// run.
        /// </summary>
        [Fact]
        public async Task MigrateAsync_WithConsentBacksUpMigratesCreatesLoginAndChecksBroker()
        {
            Stub.Answer(@"^SELECT 1 FROM sys\.databases WHERE name = N'Shop'$", new[] { "x" }, new object[] { 1 });
            Stub.Answer(@"FROM \[__EFMigrationsHistory\]", new[] { "MigrationId" }, new object[] { "20230101000000_Old" });
            var (migration, factory) = Migration(DatabaseMigrationMode.MigrateOnRequest, DatabaseBackupMode.BackupOnStart, DatabaseAccountCreationMode.CreateOnMigrationAndRequest, Stub.ConnectionString);

            // y answers the migration prompt and Yes answers the account prompt, in that order.
            var output = await WithConsole("y\nYes\n", () => migration.MigrateAsync());

            Assert.Contains("Run database migrations (Y/[N]): ", output);
            Assert.Contains("Create System account (Y/[N])  : ", output);
            var sent = Sent();
            // Ten statements in all. The catalog check wrapped in a rolled-back transaction, the
            // guarded backup, the history query, the login, the sysadmin grant and the broker
            // check are pinned by position.
            Assert.Equal(10, sent.Length);
            Assert.Equal(new[] { "BEGIN TRANSACTION", "SELECT 1 FROM sys.databases WHERE name = N'Shop'", "ROLLBACK TRANSACTION" }, sent.Take(3));
            // The backup file name carries the catalog, a 14-digit number, the MigrationName nm
            // and a version.
            Assert.Matches(@"^IF EXISTS\(SELECT name FROM sys\.databases WHERE name = N'Shop'\) BEGIN BACKUP DATABASE \[Shop\] TO DISK = 'Shop_\d{14}_nm_v", sent[3]);
            Assert.Contains("SELECT TOP 1 MigrationId FROM [__EFMigrationsHistory]", sent[5]);
            Assert.Contains(@"CREATE LOGIN[NT AUTHORITY\SYSTEM] FROM WINDOWS", sent[7]);
            Assert.Equal(@"exec sp_addsrvrolemember 'NT AUTHORITY\SYSTEM', 'sysadmin';", sent[8]);
            Assert.StartsWith("IF (SELECT is_broker_enabled FROM sys.databases WHERE name = 'Shop') <> 1", sent[9]);
            // ShopInit itself was applied to the SQLite file, so nothing is pending there.
            Assert.False(Pending(factory));
        }

        [Fact]
        public async Task MigrateAsync_ModesAndConsentDecideWhatRuns()
        {
            // Migrations pending (fresh database) but forbidden or refused: nothing is backed up or applied
            var (never, factory) = Migration(DatabaseMigrationMode.MigrateNever, DatabaseBackupMode.BackupBeforeMigration, DatabaseAccountCreationMode.CreateNever, Stub.ConnectionString);
            // Every Migration call in this test shares one SQLite file, so the factory from this
            // first call also shows what the later runs apply.
            await Assert.ThrowsAsync<ApplicationException>(() => never.MigrateAsync());
            var (refused, _) = Migration(DatabaseMigrationMode.MigrateOnRequest, DatabaseBackupMode.BackupBeforeMigration, DatabaseAccountCreationMode.CreateNever, Stub.ConnectionString);
            // Answering n throws the same ApplicationException as MigrateNever, once the prompt
            // has been shown.
            Assert.Contains("Run database migrations", await WithConsole("n\n", () => Assert.ThrowsAsync<ApplicationException>(() => refused.MigrateAsync())));
            // Without a migration, BackupBeforeMigration never triggers.
            Assert.DoesNotContain(Sent(), s => s.Contains("BACKUP"));
            Assert.True(Pending(factory));

            // Mend: SqlTools uses DefaultConnectionString when the settings hold none
            DatabaseContextSettings.DefaultConnectionString = Stub.ConnectionString;
            try
            {
                // Catalog missing: no backup on start, migrations run, CreateOnMigration creates the login
                int mark = Stub.Statements.Count;
                // No catalog answer is primed, so the catalog counts as missing and BackupOnStart
                // finds nothing to back up. MigrateOnStart runs the migrations without a prompt,
                // and CreateOnMigration creates the login because a migration ran.
                var (missing, _) = Migration(DatabaseMigrationMode.MigrateOnStart, DatabaseBackupMode.BackupOnStart, DatabaseAccountCreationMode.CreateOnMigration, null);
                await missing.MigrateAsync();
                Assert.DoesNotContain(Sent(mark), s => s.Contains("BACKUP"));
                Assert.Contains(Sent(mark), s => s.Contains("CREATE LOGIN"));
                Assert.False(Pending(factory));

                // Up to date: MigrateNever passes, BackupBeforeMigration and CreateOnMigration do nothing
                Stub.Answer(@"^SELECT 1 FROM sys\.databases", new[] { "x" }, new object[] { 1 });
                // With the history at ShopInit nothing is pending, so MigrateNever does not throw.
                Stub.Answer(@"FROM \[__EFMigrationsHistory\]", new[] { "MigrationId" }, new object[] { "20240101000000_Init" });
                mark = Stub.Statements.Count;
                var (current, _) = Migration(DatabaseMigrationMode.MigrateNever, DatabaseBackupMode.BackupBeforeMigration, DatabaseAccountCreationMode.CreateOnMigration, null);
                await current.MigrateAsync();
                Assert.DoesNotContain(Sent(mark), s => s.Contains("BACKUP") || s.Contains("LOGIN"));
                // The broker check still runs, as the last statement, even when nothing else does.
                Assert.StartsWith("IF (SELECT is_broker_enabled", Sent(mark).Last());
            }
            finally
            {
                DatabaseContextSettings.DefaultConnectionString = null;
            }
        }

        [Fact]
        public async Task MigrateAsync_LogsTheConnectionStringWithoutItsPassword()
        {
            var log = new Lines();
            // MigrateNever on the fresh file throws only after the connection has been logged,
            // which is enough for this check.
            var (migration, _) = Migration(DatabaseMigrationMode.MigrateNever, DatabaseBackupMode.NoBackup, DatabaseAccountCreationMode.CreateNever, Stub.ConnectionString, log);
            await Assert.ThrowsAsync<ApplicationException>(() => migration.MigrateAsync());
            // Exactly one "Using database" line is logged; it keeps the catalog and user but has
            // no Password key.
            var line = Assert.Single(log.Logged, l => l.StartsWith("Using database"));
            Assert.Contains("Initial Catalog=Shop", line);
            Assert.Contains("User ID=sa", line);
            Assert.DoesNotContain("Password", line);
        }

        [Fact]
        public async Task EfQueryNotifications_RegisterTheQuerySqlAndCallBack()
        {
            // The Part007 helper sets a 1 s watchdog and registers the base notifications;
            // AddQueryChangeNotificationsEF adds the IQueryable entry points.
            using var services = Part007PlatformSqlChangeMonitorTests.NotificationServices(s => s.AddQueryChangeNotificationsEF());
            // BindService routes the default ChangeNotifications service to the ChangeMessages
            // queue.
            Stub.BindService("ChangeNotifications", "ChangeMessages");
            using var ctx = StubContext();
            var query = ctx.Orders.Where(o => o.Name == "x");
            var notification = services.GetRequiredService<IQueryChangeNotificationFactoryEF>().Create();
            // RunContinuationsAsynchronously keeps the test's continuation off the thread that
            // invokes the callback.
            var received = new TaskCompletionSource<List<QueryChangeMessage>>(TaskCreationOptions.RunContinuationsAsynchronously);
            notification.Callback = m => received.TrySetResult(m);

            await notification.StartAsync(query, CancellationToken.None);
            var subscription = Assert.Single(Stub.Subscriptions);
            Assert.Contains("FROM [dbo].[Orders] AS [o]", subscription.Sql);
            // The string constant is inlined as N'x', so the subscription carries self-contained
            // SQL.
            Assert.Contains("WHERE [o].[Name] = N'x'", subscription.Sql);
            Stub.Change("Orders", "update");
            Assert.Equal(System.Data.SqlClient.SqlNotificationInfo.Update, Assert.Single(await received.Task.WaitAsync(TimeSpan.FromSeconds(20))).Info);
            await notification.StopAsync(CancellationToken.None);

            ServiceLocator.Provider = null;
            // SetNotificationAsync resolves its factory through ServiceLocator, so an unset
            // provider fails with this exact message.
            var e = await Assert.ThrowsAsync<NullReferenceException>(() => query.SetNotificationAsync(m => { }));
            Assert.Equal("ServiceLocator is not initialized", e.Message);
            ServiceLocator.Provider = services;
            try
            {
                var set = await query.SetNotificationAsync(m => { });
                // The returned notification's id matches the subscription just registered.
                Assert.Equal(set.NotificationId, Stub.Subscriptions.Last().Id);
                await set.StopAsync(CancellationToken.None);
            }
            finally
            {
                ServiceLocator.Provider = null;
            }

            // RequestNotificationAsync runs with ServiceLocator cleared again and registers under
            // the given name nm with the options Service=svc.
            await query.RequestNotificationAsync("svc", "nm", TimeSpan.FromSeconds(60));
            Assert.Equal(("nm", "Service=svc"), (Stub.Subscriptions.Last().Id, Stub.Subscriptions.Last().Options));
        }
    }
}
