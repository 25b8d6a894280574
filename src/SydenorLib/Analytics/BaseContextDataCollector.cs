using System;
using System.Collections.Generic;

namespace SydenorLib.Analytics
{
    /// <summary>
    /// Data that describes the situation (user, login...) and goes with every event after <see cref="Register"/>.
    /// A context registered again replaces the previous one of the same name.
    /// </summary>
    public abstract class BaseContextDataCollector
    {
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();
        private IAnalyticEventSink sink;

        protected BaseContextDataCollector(string contextName)
        {
            ContextName = contextName;
        }

        public string ContextName { get; }

        public void Register()
        {
            if (sink == null)
            {
                throw new InvalidOperationException($"Context {ContextName} was not created by an analytic event manager");
            }

            sink.RegisterContext(ContextName, new Dictionary<string, object>(data));
        }

        protected void SetValue(string name, object value)
        {
            data[name] = value;
        }

        internal void Attach(IAnalyticEventSink contextSink)
        {
            sink = contextSink;
        }
    }
}
