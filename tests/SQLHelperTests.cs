/*
 * Builds export definitions in memory and checks the exact SQL Server statement text that
 * SQLHelper.BuildQueryDatastream produces for them. A header line with a related sub-line becomes
 * a FOR XML query with a nested, correlated subquery. A single line shows how the entry-number
 * range depends on the start value. Each line and its filters are set up before
 * BuildQueryDatastream runs, and sub-lines point back to their parent through parentLine.
 */
using Microsoft.Extensions.Logging.Abstractions;
using NS_CIS_Invoker_API.Model;
using NS_CIS_Invoker_API.SQL;

namespace Tests;

public class SQLHelperTests
{
    [Fact]
    public void TransactionDatastreamGivesNestedForXmlStatement()
    {
        // Type 1 with LastToEntryNo 100 and a start value of 0 at the call below gives the
        // open-ended condition "Header.[Entry No_] > 100" in the expected WHERE clause.
        var stream = new CISDataStream { Code = "SALES", Type = 1, LastToEntryNo = 100, regnskab = "CRONUS" };
        var header = new CISExportLine { DataStreamCode = "SALES", LineNo = 10000, RelatesToLineNo = 0, XMLTableName = "Header", XMLRootName = "Headers", SQLTableName = "Sales Header", DataStream = stream };
        // As the only sorting key, this field leads the ORDER BY, carries the entry-number range
        // and is reported back as EntryNoField. As primary key, it also correlates the sub-line
        // subquery with the outer row.
        header.AddField(new CISExportField { XmlFieldName = "Entry No", SqlFieldName = "Entry No_", SortingKey = 1, PrimaryKey = 1, ExportToXml = 1, XmlOptionValues = "" });
        // Option values become a CASE on each value's position: "Open" is '0' and "Customer's" is
        // '1', with the apostrophe doubled. The alias drops spaces and brackets, so "Status (Doc)"
        // becomes StatusDoc.
        header.AddField(new CISExportField { XmlFieldName = "Status (Doc)", SqlFieldName = "Status", ExportToXml = 1, XmlOptionValues = "Open,Customer's" });
        // ExportToXml 0 keeps this field out of the expected SELECT list.
        header.AddField(new CISExportField { XmlFieldName = "Hidden", SqlFieldName = "Hidden", ExportToXml = 0, XmlOptionValues = "" });
        header.AddFilter(new CISExportLineFilter { Type = 0, SqlFieldName = "Document Type", Value = "Order" });
        // Type 1 parses a range expression: "100..200" becomes a >= and <= pair, and "|" joins the
        // alternatives with OR.
        header.AddFilter(new CISExportLineFilter { Type = 1, SqlFieldName = "Amount", Value = "100..200|>1000" });
        var line = new CISExportLine { DataStreamCode = "SALES", LineNo = 20000, RelatesToLineNo = 10000, XMLTableName = "Line", XMLRootName = "Lines", SQLTableName = "Sales Line", DataStream = stream, parentLine = header };
        line.AddField(new CISExportField { XmlFieldName = "Item No", SqlFieldName = "No_", ExportToXml = 1, XmlOptionValues = "" });
        // Type 2 relation filters become the LEFT JOIN conditions against a second copy of the
        // parent table, aliased as XMLTableName plus LineNo (Header20000).
        line.AddFilter(new CISExportLineFilter { Type = 2, SqlFieldName = "Document No_", SqlRelationToFieldName = "No_" });
        line.AddFilter(new CISExportLineFilter { Type = 2, SqlFieldName = "Document Type", SqlRelationToFieldName = "Document Type" });
        header.AddSubLine(line);

        var query = SQLHelper.BuildQueryDatastream(stream, header, 0, NullLogger.Instance);

        Assert.Equal(
            "SELECT Header.[Entry No_] AS EntryNo, case when Header.[Status] = '0' then 'Open' when Header.[Status] = '1' then 'Customer''s' end AS StatusDoc, "
            + "(SELECT Line.[No_] AS ItemNo FROM [CRONUS$Sales Header] AS Header20000 "
            + "LEFT JOIN [CRONUS$Sales Line] AS Line ON (Line.[Document No_] = Header20000.[No_]) AND (Line.[Document Type] = Header20000.[Document Type]) "
            + "WHERE Header.[Entry No_] = Header20000.[Entry No_] FOR XML PATH('Line'), ROOT('Lines'), TYPE) "
            + "FROM [CRONUS$Sales Header] AS Header "
            + "WHERE Header.[Entry No_] > 100 AND Header.[Document Type] = 'Order' AND ((Header.[Amount] >= '100' AND Header.[Amount] <= '200') OR Header.[Amount] > '1000') "
            + "ORDER BY EntryNo FOR XML PATH('Header'), ROOT('Headers')",
            query.GetStatement());
        // EntryNoField holds the alias of the first sorting-key field, not its SQL column name.
        Assert.Equal("EntryNo", query.EntryNoField);
    }

    [Fact]
    public void EntryNoStartBoundsTheRangeByTheLastExportAndOnlyTheFirstSortingKeyCarriesIt()
    {
        var stream = new CISDataStream { Code = "GL", Type = 1, LastToEntryNo = 500, regnskab = "CRONUS" };
        var line = new CISExportLine { DataStreamCode = "GL", LineNo = 10000, RelatesToLineNo = 0, XMLTableName = "Entry", XMLRootName = "Entries", SQLTableName = "G_L Entry", DataStream = stream };
        line.AddField(new CISExportField { XmlFieldName = "Entry No", SqlFieldName = "Entry No_", SortingKey = 1, ExportToXml = 1, XmlOptionValues = "" });
        // A second sorting key is added only to ORDER BY; the range condition stays on Entry No_.
        line.AddField(new CISExportField { XmlFieldName = "Posting Date", SqlFieldName = "Posting Date", SortingKey = 1, ExportToXml = 1, XmlOptionValues = "" });

        // With a start of 300, the range is closed: <= LastToEntryNo (500) and >= 300, in place of
        // the "> LastToEntryNo" form.
        var query = SQLHelper.BuildQueryDatastream(stream, line, 300, NullLogger.Instance);

        Assert.Equal(
            "SELECT Entry.[Entry No_] AS EntryNo, Entry.[Posting Date] AS PostingDate FROM [CRONUS$G_L Entry] AS Entry "
            + "WHERE Entry.[Entry No_] <= 500 AND Entry.[Entry No_] >= 300 ORDER BY EntryNo, PostingDate FOR XML PATH('Entry'), ROOT('Entries')",
            query.GetStatement());
    }
}
