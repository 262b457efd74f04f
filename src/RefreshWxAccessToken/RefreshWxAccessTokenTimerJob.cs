/*
 * Scheduled job that renews WeixinMP access tokens for stored accounts whose recorded expiry has
 * passed. Each account gets a fresh token from the remote token request. The token and a new
 * expiry are saved through the unit of work, and the token is then cached in Redis through
 * WeixinAccessTokenHelper for readers that take it from the cache by app id.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Sysato.BackgroundTimer;
using Microsoft.Extensions.Logging;
using Moonlit.Cache;
using Moonlit.Data;
using Moonlit.DependencyInjection;
using Moonlit.WeixinMP;
using Moonlit.WeixinMP.Protocol.Common;

namespace Sysato.Module.WeixinMP.Daemon.RefreshWxAccessToken
{
    public class RefreshWxAccessTokenTimerJob:ITimerJob,IScopedDependency
    {
        private readonly IWeixinMPRepository _accountRepo;
        private readonly WeixinAccessTokenHelper _weixinAccessTokenHelper;
        private readonly ILogger<RefreshWxAccessTokenTimerJob> _logger;
        private readonly IUnitOfWork _unitOfWork;
        private readonly WeixinMPClientExecuter _weixinMpClientExecuter;

        public RefreshWxAccessTokenTimerJob(IWeixinMPRepository accountRepo, WeixinAccessTokenHelper weixinAccessTokenHelper, ILogger<RefreshWxAccessTokenTimerJob> logger, IUnitOfWork unitOfWork, WeixinMPClientExecuter weixinMpClientExecuter)
        {
            this._accountRepo = accountRepo;
            this._weixinAccessTokenHelper = weixinAccessTokenHelper;
            this._logger = logger;
            this._unitOfWork = unitOfWork;
            this._weixinMpClientExecuter = weixinMpClientExecuter;
        }
        public async Task<TimerJobExecuteResult> Execute(TimerJobExecuteContext context, CancellationToken cancellationToken)
        {
            // Local clock time is used both for this cutoff and for the stored expiries, so the
            // comparison stays in one time basis.
            var expiredAt = DateTime.Now;

            var accounts = this._accountRepo.Query<Domain.WxmpAccount>().Where(x=>x.AccessTokenExpireAt<expiredAt).ToList();

            foreach (var account in accounts)
            {
                this._logger.LogInformation($"refresh wxaccesstoken for {account.Name}");

                // The one-hour extension is committed before the remote call. A run that starts
                // while the request is in flight no longer selects this account. If the request
                // throws, the account is skipped for about an hour.
                account.AccessTokenExpireAt=DateTime.Now.AddHours(1);
                await _unitOfWork.CommitAsync();

                var r = await this._weixinMpClientExecuter.Execute(new CommonTokenRequest()
                    {
                    AppId = account.AppId,
                    Secret = account.Secret
                }, true);

                account.AccessToken = r.AccessToken;
                // Example: a refresh at 12:00 stores expiry 13:00 while the cache entry lives
                // until 13:30, so the job renews the token before the cached copy disappears.
                account.AccessTokenExpireAt = DateTime.Now.AddHours(1);
                // Commits per account, so accounts refreshed earlier in the loop stay saved
                // if a later one throws.
                await _unitOfWork.CommitAsync();
                await this._weixinAccessTokenHelper.SetToken(account.AppId, account.AccessToken);
                this._logger.LogInformation($"更新 {account.AppId}");

            }


            // After a successful pass, the next run is requested 10 seconds later.
            return TimerJobExecuteResult.Next(TimeSpan.FromSeconds(10));
        }

        public TimeSpan GetFailSleep()
        {
            return TimeSpan.FromSeconds(30);
        }
    }
}
