/*
 * Builds a generic host that runs the WeixinMP daemon module over SQLite and Redis, creates the
 * schema once, and then runs until shutdown. AddWeixinMP is public and static so tests can
 * register the same services on their own collection.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Moonlit.Cache;
using Moonlit.Data;
using Moonlit.RedisClient;
using Moonlit.WeixinMP;
using Sysato.Daemon;
using Sysato.Module.WeixinMP.Daemon.Extensions;
using Sysato.Module.WeixinMP.Domain;

var builder = Host.CreateApplicationBuilder(args);
// When a connection string is missing, the code falls back to a local SQLite file and to Redis on
// localhost.
Program.AddWeixinMP(builder.Services, builder.Configuration.GetConnectionString("Default") ?? "Data Source=weixinmp.db", builder.Configuration.GetConnectionString("Redis") ?? "localhost");
using var host = builder.Build();
using (var scope = host.Services.CreateScope())
{
    // AddDbContext registers the context as scoped, which is why a scope is needed here;
    // EnsureCreated builds tables from the model and applies no migrations.
    scope.ServiceProvider.GetRequiredService<DbContext>().Database.EnsureCreated();
}
host.Run();

public partial class Program
{
    public static void AddWeixinMP(IServiceCollection services, string database, string redis)
    {
        new SysatoDaemonBuilder(services).AddWeixinMPDaemonModule<DaemonDbContext>(x =>
        {
            // The context is registered under DbContext, so the repository and the unit of work
            // get the same context within a scope.
            x.Services.AddDbContext<DbContext, DaemonDbContext>(o => o.UseSqlite(database));
            x.Services.AddScoped<IUnitOfWork, UnitOfWork>();
            x.Services.AddSingleton<IRedisClient>(_ => new RedisClient(redis));
            x.Services.AddSingleton<WeixinMPClientExecuter>();
        });
    }
}

public class DaemonDbContext : DbContext
{
    public DaemonDbContext(DbContextOptions<DaemonDbContext> options) : base(options)
    {
    }

    public DbSet<WxmpAccount> WxmpAccounts { get; set; }
}
