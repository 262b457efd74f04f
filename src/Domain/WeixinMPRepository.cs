/*
 * Gives read access to any entity set of the scoped DbContext as an IQueryable, so callers'
 * filters and projections are translated by EF Core and run in the database.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Moonlit.DependencyInjection;

namespace Sysato.Module.WeixinMP
{
    public interface IWeixinMPRepository
    {
        IQueryable<T> Query<T>() where T : class;
    }

    public class WeixinMPRepository : IWeixinMPRepository, IScopedDependency
    {
        private readonly DbContext _dbContext;

        public WeixinMPRepository(DbContext dbContext)
        {
            this._dbContext = dbContext;
        }

        public IQueryable<T> Query<T>() where T : class
        {
            return this._dbContext.Set<T>();
        }
    }
}
