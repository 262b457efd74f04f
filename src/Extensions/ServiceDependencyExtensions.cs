/*
 * Lets a caller register the WeixinMP daemon module on a daemon builder. The caller's callback
 * gets an adapter exposing the same service collection, and then hosted services and timer jobs
 * from this assembly are registered.
 */
using System;
using Sysato.BackgroundTimer;
using Sysato.Daemon;
using Sysato.Domain;
using Sysato.Module.WeixinMP.Domain;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Moonlit;
using Moonlit.Data;
using Moonlit.DependencyInjection;

namespace Sysato.Module.WeixinMP.Daemon.Extensions
{
  class   SysatoDeamonWeixinMPBuilder : ISysatoDeamonWeixinMPBuilder
    {
        private readonly ISysatoDaemonBuilder _builder;
        public SysatoDeamonWeixinMPBuilder(ISysatoDaemonBuilder builder)
        {
            this._builder = builder;
        }

        /// <summary>
        /// Forwards to the wrapped builder's collection, so services added through the adapter land
        /// in the daemon's own container.
        /// </summary>
        public IServiceCollection Services => this._builder.Services;
    }
    public static class ServiceDependencyExtensions
    {
        public static ISysatoDaemonBuilder AddWeixinMPDaemonModule<TDbcontext>(this ISysatoDaemonBuilder builder, Action<ISysatoDeamonWeixinMPBuilder> build)
        where TDbcontext : DbContext
        {
            var sysatoBuilder = new SysatoDeamonWeixinMPBuilder(builder);

            // The callback runs synchronously before the assembly scans; passing null for it
            // throws here before anything is registered.
            build(sysatoBuilder);

            builder.AddHostedServices(typeof(ServiceDependencyExtensions).Assembly);

            builder.AddTimerJobs(typeof(ServiceDependencyExtensions).Assembly);
            return builder;
        }
    }

    public interface ISysatoDeamonWeixinMPBuilder
    {
        IServiceCollection Services { get; }
    }
}
