/*
 * Checks the NSDBContext model without a database. ToQueryString only renders SQL, so contexts
 * aimed at a port where nothing runs still show the per-company table names, and the built model
 * reports the composite keys.
 */
using Microsoft.EntityFrameworkCore;
using NS_CIS_Invoker_API.Model;

namespace Tests;

public class NSDBContextTests
{
    private static NSDBContext SqlServerContext(string company)
    {
        var options = new DbContextOptionsBuilder<NSDBContext>().UseSqlServer("Data Source=127.0.0.1,1;Initial Catalog=NAV");
        options.UseCompany(company);
        return new NSDBContext(options.Options);
    }

    [Fact]
    public void EachCompanyQueriesItsOwnTables()
    {
        using var cronus = SqlServerContext("CRONUS");
        // Two companies in one process must yield two models with different table names, which
        // rests on CompanyModelCacheKeyFactory.
        using var other = SqlServerContext("OTHER");

        Assert.Equal("CRONUS", cronus.CompanyName);
        Assert.Contains("FROM [CRONUS$CIS Data Stream]", cronus.CISDataStreams.ToQueryString());
        Assert.Contains("FROM [OTHER$CIS Data Stream]", other.CISDataStreams.ToQueryString());
        Assert.Contains("FROM [CRONUS$CIS Setup]", cronus.CISSetup.ToQueryString());
    }

    [Fact]
    public void CompositeKeysFollowTheKeyProperties()
    {
        using var context = SqlServerContext("CRONUS");

        Assert.Equal(new[] { "DataStreamCode", "LineNo" }, KeyOf<CISExportLine>(context));
        Assert.Equal(new[] { "DataStream", "LineNo", "Order" }, KeyOf<CISExportField>(context));
        Assert.Equal(new[] { "DataStream", "LineNo", "TableNo", "RelationToLineNo", "FieldNo" }, KeyOf<CISExportLineFilter>(context));
    }

    /// <summary>
    /// Key property names in key order, read from the built model.
    /// </summary>
    private static IEnumerable<string> KeyOf<T>(DbContext context)
        => context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties.Select(x => x.Name);
}
