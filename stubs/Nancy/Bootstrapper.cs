// Stand-in for Nancy 1.x, which no registry here serves: the bootstrapper's hooks, the request
// pipelines and a container of type registrations.
using System;
using System.Collections.Generic;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;

namespace Nancy
{
    /// <summary>NancyHost calls ApplicationStartup once, the other two on every request.</summary>
    public class DefaultNancyBootstrapper
    {
        protected internal virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        protected internal virtual void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
        }

        protected internal virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }
        AfterPipeline AfterRequest { get; }
    }

    public class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; } = new BeforePipeline();
        public AfterPipeline AfterRequest { get; } = new AfterPipeline();
    }
}

namespace Nancy.Diagnostics
{
    public static class DiagnosticsHook
    {
        // The stand-in has no diagnostics pages: nothing to disable.
        public static void Disable(IPipelines pipelines)
        {
        }
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
        readonly Dictionary<Type, Type> registrations = new Dictionary<Type, Type>();

        public void Register<TInterface, TImplementation>() where TImplementation : TInterface =>
            registrations[typeof(TInterface)] = typeof(TImplementation);

        public T Resolve<T>() => (T)Activator.CreateInstance(registrations[typeof(T)]);
    }
}
