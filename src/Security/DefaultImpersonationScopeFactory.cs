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
        private static readonly AsyncLocal<ImpersonationScope?> Scope = new AsyncLocal<ImpersonationScope?>();

        public ImpersonationScope CreateScope(string actAs)
        {
            Scope.Value = new ImpersonationScope(actAs);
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

        public void Dispose()
        {
            // Clearing ActAs rather than the AsyncLocal leaves the scope current with a null
            // identity, which the token handler treats as no impersonation.
            ActAs = null;
            GC.SuppressFinalize(this);
        }
    }
}
