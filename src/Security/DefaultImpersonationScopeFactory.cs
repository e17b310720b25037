/*
 * Keeps the current impersonation in a static AsyncLocal, so a scope created in one async flow is
 * seen by code awaited from it and by every factory instance, but not by unrelated flows.
 */
using System;
using System.Threading;

namespace Dalnonix.Cms.Preview1.Security
{
    internal sealed class DefaultImpersonationScopeFactory : IImpersonationScopeFactory
    {
        internal static readonly AsyncLocal<ImpersonationScope?> Scope = new AsyncLocal<ImpersonationScope?>();

        public ImpersonationScope CreateScope(string actAs)
        {
            Scope.Value = new ImpersonationScope(actAs) { Outer = Scope.Value };
            return Scope.Value;
        }

        public ImpersonationScope? CurrentScope => Scope.Value;
    }

    public sealed class ImpersonationScope : IDisposable
    {
        public ImpersonationScope(string actAs)
        {
            ActAs = actAs;
        }

        public string? ActAs { get; private set; }

        internal ImpersonationScope? Outer { get; init; }

        public void Dispose()
        {
            // Clears ActAs and makes the scope this one was created in current again, so the
            // token handler acts as that scope's identity, or as none after the outermost.
            ActAs = null;
            if (DefaultImpersonationScopeFactory.Scope.Value == this)
            {
                DefaultImpersonationScopeFactory.Scope.Value = Outer;
            }
            GC.SuppressFinalize(this);
        }
    }
}
