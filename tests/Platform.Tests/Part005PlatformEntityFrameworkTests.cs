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
using Microsoft.Extensions.Options;
using Platform.EntityFramework.Abstract;
using Platform.EntityFramework.Implementation;
using Xunit;

namespace Platform.Tests
{
    public class ShopOrder
    {
        public int Id { get; set; }
        public string Name { get; set; }
        [ConcurrencyCheck] public int Version { get; set; }
        public List<ShopLine> Lines { get; set; }
    }

    public class ShopLine
    {
        public int Id { get; set; }
        public int ShopOrderId { get; set; }
    }

    public class Shop : DbContext
    {
        public Shop(DbContextOptions<Shop> options) : base(options) { }
        public DbSet<ShopOrder> Orders { get; set; }
        public DbSet<ShopLine> Lines { get; set; }
    }

    public class ShopSettings : DatabaseContextSettings { public string Label { get; set; } }

    public class ShopSqlServerConfigure : IDatabaseContextConfigure<Shop>
    {
        public const string Cs = "Data Source=127.0.0.1,1;Initial Catalog=Shop;Encrypt=False";
        public void Configure(DbContextOptionsBuilder<Shop> builder) => builder.UseSqlServer(Cs);
        public void Configure(DbContextOptionsBuilder builder) => builder.UseSqlServer(Cs);
    }

    public class Part005PlatformEntityFrameworkTests : IDisposable
    {
        private readonly string File = Path.Combine(Path.GetTempPath(), "p005_" + Guid.NewGuid().ToString("N") + ".db");

        public void Dispose()
        {
            SqliteConnection.ClearAllPools();
            try { System.IO.File.Delete(File); } catch (IOException) { }
        }

        private Shop Sqlite()
        {
            var ctx = new Shop(new DbContextOptionsBuilder<Shop>().UseSqlite("Data Source=" + File).Options);
            ctx.Database.EnsureCreated();
            return ctx;
        }

        private static Shop SqlServer() => new Shop(new DbContextOptionsBuilder<Shop>().UseSqlServer(ShopSqlServerConfigure.Cs).Options);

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
            Assert.Equal("x", scope.ServiceProvider.GetRequiredService<IOptions<ShopSettings>>().Value.Label);
        }

        [Fact]
        public async Task GetSqlSingleResponseAsync_ReadsScalarAndLeavesContextConnectionAsFound()
        {
            using var ctx = Sqlite();
            Assert.Equal(42L, await ctx.GetSqlSingleResponseAsync("SELECT 42", CancellationToken.None));
            Assert.Null(await ctx.GetSqlSingleResponseAsync("SELECT 1 WHERE 0 = 1", CancellationToken.None));
            // Mend: the context's own connection is not disposed, so the context stays usable
            Assert.Equal(System.Data.ConnectionState.Closed, ctx.Database.GetDbConnection().State);
            Assert.Equal(0, await ctx.Orders.CountAsync());
            // A connection the caller opened stays open
            await ctx.Database.OpenConnectionAsync();
            await ctx.GetSqlSingleResponseAsync("SELECT 1", CancellationToken.None);
            Assert.Equal(System.Data.ConnectionState.Open, ctx.Database.GetDbConnection().State);
        }

        [Fact]
        public async Task SaveChangesWithAutoRecoveryAsync_DropsConflictingEntryAndKeepsOtherWriter()
        {
            using (var seed = Sqlite()) { seed.Orders.Add(new ShopOrder { Id = 1, Name = "a", Version = 1 }); await seed.SaveChangesAsync(); }
            using var mine = Sqlite();
            var order = await mine.Orders.SingleAsync();
            using (var other = Sqlite()) { var o = await other.Orders.SingleAsync(); o.Name = "other"; o.Version = 2; await other.SaveChangesAsync(); }

            order.Name = "mine"; order.Version = 2;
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
            ctx.Orders.Add(new ShopOrder { Id = 1, Name = "duplicate key" });
            await Assert.ThrowsAsync<DbUpdateException>(() => ctx.SaveChangesWithAutoRecoveryAsync(CancellationToken.None));
            Assert.Equal(21, attempts);
        }

        [Fact]
        public void GetSql_UsesToQueryStringWithTwoPartNamesAndFindsContext()
        {
            using var ctx = SqlServer();
            var query = ctx.Orders.Where(o => o.Id > 5);
            var sql = query.GetSql();
            Assert.Contains("FROM [dbo].[Orders] AS [o]", sql);
            Assert.Contains("WHERE [o].[Id] > 5", sql);
            Assert.Equal(sql, new QuerySqlExtractorEFCore2().ToSql(query));
            Assert.Same(ctx, query.GetDbContext());
            Assert.StartsWith(ShopSqlServerConfigure.Cs, query.GetConnectionString());

            int x = 7;
            var join = ctx.Orders.Include(o => o.Lines).Where(o => o.Id == x).GetSql();
            Assert.Contains("@x", join);
            Assert.Contains("JOIN [dbo].[Lines] AS [l]", join);

            Assert.Throws<ArgumentException>(() => new List<ShopOrder>().AsQueryable().GetSql());
        }

        [Fact]
        public async Task ToHashSetAsync_CollapsesEqualRows()
        {
            using var ctx = Sqlite();
            ctx.Orders.AddRange(new ShopOrder { Id = 1, Name = "n" }, new ShopOrder { Id = 2, Name = "n" }, new ShopOrder { Id = 3, Name = "m" });
            await ctx.SaveChangesAsync();
            var set = await Platform.Extensions.IQueryableExtensions.ToHashSetAsync(ctx.Orders.Select(o => o.Name));
            Assert.Equal(new HashSet<string> { "n", "m" }, set);
        }
    }
}
