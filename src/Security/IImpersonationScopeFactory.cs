/*
 * Creates the scope inside which tokens are requested on behalf of another identity, and tells
 * the token handler which scope is current.
 */
namespace Dalnonix.Cms.Preview1.Security
{
    public interface IImpersonationScopeFactory
    {
        ImpersonationScope CreateScope(string actAs);

        ImpersonationScope? CurrentScope { get; }
    }
}
