/*
 * Boolean entitlement; IsEntitled enables HEOS only when its value is true.
 */
using ValsaNia.Contracts.Features.Entitlement;

namespace ValsaNia.HeosPlugin.Features.HeosSupport
{
    internal class HeosEntitlement : Entitlement<bool>
    {
        public HeosEntitlement(bool value) : base(value)
        {
        }
    }
}
