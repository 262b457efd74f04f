// Stand-in for the daemon host's libraries (Sysato.*), which can't be had: only what the module calls,
// and a timer runner that does the host's part.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Moonlit.DependencyInjection;
using Sysato.BackgroundTimer;

namespace Sysato.Domain
{
    public abstract class Entity
    {
        public int Id { get; set; }
    }
}

namespace Sysato.Daemon
{
    public interface ISysatoDaemonBuilder
    {
        IServiceCollection Services { get; }
    }

    public class SysatoDaemonBuilder : ISysatoDaemonBuilder
    {
        public SysatoDaemonBuilder(IServiceCollection services)
        {
            this.Services = services;
        }

        public IServiceCollection Services { get; }
    }

    public static class SysatoDaemonBuilderExtensions
    {
        private static Type[] ClassesOf<T>(Assembly assembly)
        {
            return assembly.GetTypes().Where(x => x.IsClass && !x.IsAbstract && typeof(T).IsAssignableFrom(x)).ToArray();
        }

        public static ISysatoDaemonBuilder AddHostedServices(this ISysatoDaemonBuilder builder, Assembly assembly)
        {
            foreach (var type in ClassesOf<IHostedService>(assembly))
            {
                builder.Services.AddSingleton(typeof(IHostedService), type);
            }
            return builder;
        }

        public static ISysatoDaemonBuilder AddTimerJobs(this ISysatoDaemonBuilder builder, Assembly assembly)
        {
            foreach (var type in ClassesOf<IScopedDependency>(assembly))
            {
                builder.Services.AddScoped(type);
                foreach (var service in type.GetInterfaces())
                {
                    builder.Services.AddScoped(service, x => x.GetRequiredService(type));
                }
                if (typeof(ITimerJob).IsAssignableFrom(type))
                {
                    builder.Services.AddSingleton<IHostedService>(x => ActivatorUtilities.CreateInstance<TimerJobRunner>(x, type));
                }
            }
            return builder;
        }
    }
}

namespace Sysato.BackgroundTimer
{
    public interface ITimerJob
    {
        Task<TimerJobExecuteResult> Execute(TimerJobExecuteContext context, CancellationToken cancellationToken);
        TimeSpan GetFailSleep();
    }

    public class TimerJobExecuteContext
    {
    }

    public class TimerJobExecuteResult
    {
        public TimeSpan Sleep { get; private set; }

        public static TimerJobExecuteResult Next(TimeSpan sleep)
        {
            return new TimerJobExecuteResult { Sleep = sleep };
        }
    }

    public class TimerJobRunner : BackgroundService
    {
        private readonly Type _jobType;
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly ILogger<TimerJobRunner> _logger;

        public TimerJobRunner(Type jobType, IServiceScopeFactory scopeFactory, ILogger<TimerJobRunner> logger)
        {
            this._jobType = jobType;
            this._scopeFactory = scopeFactory;
            this._logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                TimeSpan sleep;
                using (var scope = this._scopeFactory.CreateScope())
                {
                    var job = (ITimerJob)scope.ServiceProvider.GetRequiredService(this._jobType);
                    try
                    {
                        sleep = (await job.Execute(new TimerJobExecuteContext(), stoppingToken)).Sleep;
                    }
                    catch (Exception e)
                    {
                        this._logger.LogError(e, "{Job} failed", this._jobType.Name);
                        sleep = job.GetFailSleep();
                    }
                }
                await Task.Delay(sleep, stoppingToken);
            }
        }
    }
}
