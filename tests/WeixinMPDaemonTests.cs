/*
 * Registers the module as the example host does, but on a temporary SQLite file, seeds one blank
 * account and three with credentials, and runs the timer job twice in one scope. The first run
 * must fail with the InvalidOperationException that the executer raises for a missing secret. The
 * second run must renew only the two expired accounts with hour-long tokens that
 * WeixinAccessTokenHelper returns, and must ask for a 10-second sleep.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Sysato.BackgroundTimer;
using Sysato.Module.WeixinMP.Daemon;
using Sysato.Module.WeixinMP.Domain;
using Xunit;

public class WeixinMPDaemonTests
{
    [Fact]
    public async Task RefreshesExpiredAccountsAndCachesTheirTokens()
    {
        var services = new ServiceCollection().AddLogging();
        Program.AddWeixinMP(services, $"Data Source={Path.GetTempFileName()}", "localhost");
        using var scope = services.BuildServiceProvider().CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<DbContext>();
        db.Database.EnsureCreated();
        var ids = Enumerable.Range(0, 3).Select(_ => Guid.NewGuid().ToString("N")).ToArray();
        // Every property is left at its default, so this account has no secret and its expiry is
        // DateTime.MinValue.
        db.Add(new WxmpAccount());
        // Indexes 0 and 1 expired a minute ago; index 2 stays valid for another 30 minutes.
        db.AddRange(ids.Select((id, i) => new WxmpAccount { Name = id, AppId = id, Secret = "secret", AccessToken = "old", AccessTokenExpireAt = DateTime.Now.AddMinutes(i < 2 ? -1 : 30) }));
        db.SaveChanges();

        // Both runs resolve the job from the same scope, so they share one DbContext.
        var refresh = () => scope.ServiceProvider.GetRequiredService<ITimerJob>().Execute(new TimerJobExecuteContext(), CancellationToken.None);
        await Assert.ThrowsAsync<InvalidOperationException>(refresh);
        var result = await refresh();

        var helper = scope.ServiceProvider.GetRequiredService<WeixinAccessTokenHelper>();
        // AsNoTracking returns fresh instances from the database rather than the ones tracked
        // above.
        var saved = ids.Select(id => db.Set<WxmpAccount>().AsNoTracking().Single(x => x.AppId == id)).ToArray();
        Assert.NotEqual(saved[0].AccessToken, saved[1].AccessToken);
        foreach (var account in saved.Take(2))
        {
            Assert.NotEqual("old", account.AccessToken);
            Assert.InRange(account.AccessTokenExpireAt, DateTime.Now.AddMinutes(59), DateTime.Now.AddMinutes(61));
            Assert.Equal(account.AccessToken, await helper.GetToken(account.AppId));
        }
        Assert.Equal("old", saved[2].AccessToken);
        Assert.Null(await helper.GetToken(ids[2]));
        Assert.Equal(TimeSpan.FromSeconds(10), result.Sleep);
    }
}
