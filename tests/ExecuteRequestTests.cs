/*
 * Tests ExecuteRequest against a SQL Server address where nothing listens. The first test goes
 * through the hosted endpoint and checks the 500 answer and the file log. The second calls Invoke
 * directly with the CIS setup in an in-memory SQLite database, and checks that a failed export is
 * recorded on the transaction log and the data stream while Invoke reports OK.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using NS_CIS_Invoker_API;
using NS_CIS_Invoker_API.Model;

namespace Tests;

public class ExecuteRequestTests
{
    // Nothing listens on port 1, so every SQL Server connection fails there.
    private const string AbsentServer = "127.0.0.1,1";

    [Fact]
    public async Task RequestAgainstAnAbsentServerAnswersTheErrorAndLogsTheRun()
    {
        string folder = Directory.CreateTempSubdirectory().FullName;
        // Only the log folder is overridden, to a fresh temporary one; the file name pattern
        // matched below comes from the app's own FileLogging configuration.
        var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(x => x.UseSetting("FileLogging:Folder", folder));

        var response = await factory.CreateClient().GetAsync("/ExecuteRequest?server=" + AbsentServer + "&database=NAV&regnskab=CRONUS");
        string body = await response.Content.ReadAsStringAsync();
        factory.Dispose();

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("SQL Server", body);
        string log = File.ReadAllText(Assert.Single(Directory.GetFiles(folder, "NSCISInvokerAPI_*.log")));
        Assert.Contains("[-Information-]:", log);
        Assert.Contains("Received DB context for " + AbsentServer + " (NAV,CRONUS)", log);
    }

    [Fact]
    public void FailedExportIsLoggedOnTheDatastream()
    {
        using var connection = new SqliteConnection("DataSource=:memory:");
        // An in-memory SQLite database lives only while its connection is open, so this one
        // connection serves the setup, the run and the check.
        connection.Open();
        var options = new DbContextOptionsBuilder<NSDBContext>().UseSqlite(connection);
        options.UseCompany("CRONUS");
        using (var setup = new NSDBContext(options.Options))
        {
            // EnsureCreated builds the tables from the model, so they carry the CRONUS$ prefixes.
            setup.Database.EnsureCreated();
            setup.CISSetup.Add(new CISSetup { Key = "", NSCISInvokerUrl = "", CIPWebserviceUrl = "http://127.0.0.1:1/", CIPUsername = "user", CIPPassword = "", CIPPartnerAgreement = "P1", CIPApiKey = "" });
            setup.CISDataStreams.Add(new CISDataStream { Code = "CUST", Type = 0, Active = 1, LastExportErrorDescription = "", AliasType = "CVR", AliasValue = "12345678" });
            // OFF has Active 0; the test expects only CUST to produce a log entry.
            setup.CISDataStreams.Add(new CISDataStream { Code = "OFF", Type = 0, Active = 0, LastExportErrorDescription = "" });
            setup.CISExportLines.Add(new CISExportLine { DataStreamCode = "CUST", LineNo = 10000, RelatesToLineNo = 0, XMLTableName = "Customer", XMLRootName = "Customers", SQLTableName = "Customer" });
            setup.CISExportFields.Add(new CISExportField { DataStream = "CUST", LineNo = 10000, Order = 1, XmlFieldName = "No", XmlOptionValues = "", SqlFieldName = "No_", ExportToXml = 1 });
            setup.CISExportLineFilters.Add(new CISExportLineFilter { DataStream = "CUST", LineNo = 10000, FieldNo = 1, Type = 1, Value = "1..9", SqlFieldName = "No_", SqlRelationToFieldName = "" });
            setup.SaveChanges();
        }

        // Setup is read from SQLite, but the export connects to AbsentServer, so it fails with the
        // network error asserted below.
        var (result, message) = ExecuteRequest.Invoke(new ConfigurationBuilder().Build(), NullLogger.Instance, new NSDBContext(options.Options),
            AbsentServer, "NAV", "CRONUS", "", "", 0, "", "");

        // A failed export still yields OK and an empty message; the failure lives only in the
        // database.
        Assert.Equal(ExecuteRequestResult.OK, result);
        Assert.Equal("", message);
        using var check = new NSDBContext(options.Options);
        var log = Assert.Single(check.CISTransactionLogs);
        Assert.Equal(("CUST", 2, 0), (log.DataStream, log.ExportStatus, log.BatchJobType));
        Assert.StartsWith("Exception: A network-related", log.ExportErrorDescription);
        // The stored description is expected to be exactly 250 characters long.
        Assert.Equal(250, log.ExportErrorDescription!.Length);
        var stream = check.CISDataStreams.Single(x => x.Code == "CUST");
        // The stream's last status and description must equal those of the log entry.
        Assert.Equal((2, log.ExportErrorDescription), (stream.LastExportStatus, stream.LastExportErrorDescription));
    }
}
