/*
 * Stores and reads WeixinMP access tokens in Redis, one entry per app id, under a key built from a
 * fixed prefix and the app id.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Moonlit.DependencyInjection;
using Moonlit.RedisClient;

namespace Sysato.Module.WeixinMP.Daemon
{
    public class WeixinAccessTokenHelper : IScopedDependency
    {
        private readonly IRedisClient _redisClient;
        private readonly ILogger<WeixinAccessTokenHelper> _logger;

        public WeixinAccessTokenHelper(IRedisClient redisClient, ILogger<WeixinAccessTokenHelper> logger)
        {
            this._redisClient = redisClient;
            this._logger = logger;
        }

        public async Task<string> GetToken(string appId)
        {
            var rtn =await _redisClient.GetAsync(this.MakeCacheKey(appId));
            // Logs only whether a token was found and masks its value.
            this._logger.LogInformation($"get appId {appId}'s token {(string.IsNullOrEmpty(rtn) ? "(none)" : "***")}");

            return rtn;
        }

        private string MakeCacheKey(string appId)
        {
            return $"wxaccesstoken:{appId}";
        }

        public async Task SetToken(string appId, string token)
        {
           // The entry lives 1.5 hours, half an hour longer than the expiry the refresh job
           // stores, so the cached token outlasts the next scheduled renewal.
           await  this._redisClient.SetAsync(this.MakeCacheKey(appId), token, TimeSpan.FromHours(1.5));

        }
    }
}
