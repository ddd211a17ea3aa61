/*
 * An Entity Framework Core context over the CIS setup, export and log tables of one company. The
 * constructor takes the company name from the options extension that UseCompany adds, and
 * OnModelCreating prefixes every table name with it. OnConfiguring installs
 * CompanyModelCacheKeyFactory for building the model per company. The three export tables get
 * explicit composite keys.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace NS_CIS_Invoker_API.Model;
public class NSDBContext : DbContext
{
    /// <summary>
    ///     The company whose tables this context reads, taken from the options that UseCompany set.
    /// </summary>
    public string CompanyName { get; }

    public DbSet<CISDataStream> CISDataStreams { get; set; } = null!;
    public DbSet<CISExportLine> CISExportLines { get; set; } = null!;
    public DbSet<CISExportField> CISExportFields { get; set; } = null!;
    public DbSet<CISExportLineFilter> CISExportLineFilters { get; set; } = null!;
    public DbSet<CISTransactionLog> CISTransactionLogs { get; set; } = null!;
    public DbSet<CISSetup> CISSetup { get; set; } = null!;

    public NSDBContext(DbContextOptions<NSDBContext> options) : base(options)
    {
        CompanyName = options.FindExtension<CompanyOptionsExtension>()?.CompanyName ?? string.Empty;
    }

    // Each company has its own table names, so each company gets its own model.
    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.ReplaceService<IModelCacheKeyFactory, CompanyModelCacheKeyFactory>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Table names are the company name, $ and the table caption, e.g. CRONUS$CIS Data Stream.
        modelBuilder.Entity<CISDataStream>().ToTable(CompanyName + "$CIS Data Stream");
        // Key columns follow the order of the anonymous type, which the tests check.
        modelBuilder.Entity<CISExportLine>().ToTable(CompanyName + "$CIS Export Line")
            .HasKey(x => new { x.DataStreamCode, x.LineNo });
        modelBuilder.Entity<CISExportField>().ToTable(CompanyName + "$CIS Export Field")
            .HasKey(x => new { x.DataStream, x.LineNo, x.Order });
        modelBuilder.Entity<CISExportLineFilter>().ToTable(CompanyName + "$CIS Export Line Filter")
            .HasKey(x => new { x.DataStream, x.LineNo, x.TableNo, x.RelationToLineNo, x.FieldNo });
        modelBuilder.Entity<CISTransactionLog>().ToTable(CompanyName + "$CIS Transaction Log");
        modelBuilder.Entity<CISSetup>().ToTable(CompanyName + "$CIS Setup");
    }
}
