// Stand-in for the utility library that the module imports (Moonlit), which can't be had: only what the module calls.
// The WeChat platform can't be reached from here, so WeixinMPClientExecuter issues each token itself and calls nothing.
using System;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Moonlit.WeixinMP.Protocol.Common;
using StackExchange.Redis;

namespace Moonlit.DependencyInjection
{
    public interface IScopedDependency
    {
    }
}

namespace Moonlit.Data
{
    public interface IUnitOfWork
    {
        Task CommitAsync();
    }

    public class UnitOfWork : IUnitOfWork
    {
        private readonly DbContext _dbContext;

        public UnitOfWork(DbContext dbContext)
        {
            this._dbContext = dbContext;
        }

        public Task CommitAsync()
        {
            return this._dbContext.SaveChangesAsync();
        }
    }
}

namespace Moonlit.RedisClient
{
    public interface IRedisClient
    {
        Task<string> GetAsync(string key);
        Task SetAsync(string key, string value, TimeSpan expiry);
    }
}

namespace Moonlit.Cache
{
    public class RedisClient : Moonlit.RedisClient.IRedisClient
    {
        private readonly IDatabase _database;

        public RedisClient(string configuration)
        {
            this._database = ConnectionMultiplexer.Connect(configuration).GetDatabase();
        }

        public async Task<string> GetAsync(string key)
        {
            return await this._database.StringGetAsync(key);
        }

        public Task SetAsync(string key, string value, TimeSpan expiry)
        {
            return this._database.StringSetAsync(key, value, expiry);
        }
    }
}

namespace Moonlit.WeixinMP.Protocol.Common
{
    public class CommonTokenRequest
    {
        public string AppId { get; set; }
        public string Secret { get; set; }
    }

    public class CommonTokenResponse
    {
        public string AccessToken { get; set; }
    }
}

namespace Moonlit.WeixinMP
{
    public class WeixinMPClientExecuter
    {
        public Task<CommonTokenResponse> Execute(CommonTokenRequest request, bool throwOnError)
        {
            if (string.IsNullOrEmpty(request.Secret)) throw new InvalidOperationException("appsecret missing");
            return Task.FromResult(new CommonTokenResponse { AccessToken = Guid.NewGuid().ToString("N") });
        }
    }
}
