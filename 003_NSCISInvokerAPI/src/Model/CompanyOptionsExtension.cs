using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace NS_CIS_Invoker_API.Model;
public class CompanyOptionsExtension : IDbContextOptionsExtension
{
    private class ExtensionInfo : DbContextOptionsExtensionInfo
    {
        private readonly CompanyOptionsExtension _extension;

        public ExtensionInfo(CompanyOptionsExtension extension) : base(extension)
            => _extension = extension;

        public override bool IsDatabaseProvider => false;

        public override string LogFragment => "Company=" + _extension.CompanyName + " ";

        public override int GetServiceProviderHashCode()
            => (_extension.CompanyName == null ? 0 : _extension.CompanyName.GetHashCode());

        public override void PopulateDebugInfo(IDictionary<string, string> debugInfo)
            => debugInfo["Company"] = _extension.CompanyName;

        public override bool ShouldUseSameServiceProvider(DbContextOptionsExtensionInfo other)
            => other is ExtensionInfo companyInfo
                && _extension.CompanyName == companyInfo._extension.CompanyName;
    }
    public string CompanyName { get; }

    /// <summary>
    ///     Creates a new instance of this options extension.
    /// </summary>
    public CompanyOptionsExtension(string companyName)
    {
        CompanyName = companyName;
        Info = new ExtensionInfo(this);
    }

    // We don't need to validate anything since our extension probably doesn't use services
    public void Validate(IDbContextOptions options) { }

    // We don't need to register any services since this options is just used as a signal for
    // OnConfigure.
    public void ApplyServices(IServiceCollection services) { }

    public DbContextOptionsExtensionInfo Info { get; }
}

public static class CompanyOptionsBuilderExtensions
{
    public static DbContextOptionsBuilder UseCompany(
        this DbContextOptionsBuilder optionsBuilder,
        string companyName)
    {
        var extension = new CompanyOptionsExtension(companyName);
        ((IDbContextOptionsBuilderInfrastructure)optionsBuilder).AddOrUpdateExtension(extension);
        return optionsBuilder;
    }
}
