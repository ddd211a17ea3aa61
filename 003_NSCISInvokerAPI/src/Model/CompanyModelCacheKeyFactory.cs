/*
 * Includes the company name in Entity Framework Core's model cache key, so that each company gets
 * its own built model. Contexts other than NSDBContext fall back to the default key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace NS_CIS_Invoker_API.Model;
public class CompanyModelCacheKeyFactory : IModelCacheKeyFactory
{
    private sealed record CompanyModelCacheKey(Type ContextType, string CompanyId, bool DesignTime);

    public object Create(DbContext context, bool designTime)
        => context is NSDBContext companyContext
            ? new CompanyModelCacheKey(companyContext.GetType(), companyContext.CompanyName, designTime)
            : new ModelCacheKey(context, designTime);
}
