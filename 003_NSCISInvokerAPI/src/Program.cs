/*
 * Hosts a single GET endpoint, /ExecuteRequest, with a file logger configured from the FileLogging
 * section. Each call builds a SQL Server context for the given server, database and company
 * (regnskab) with Windows integrated security. It passes that context to ExecuteRequest.Invoke,
 * filling absent optional values with empty strings or 0, and returns the message as text with 200
 * for OK or 500 for Error.
 */
using Microsoft.EntityFrameworkCore;
using NS_CIS_Invoker_API;
using NS_CIS_Invoker_API.Model;
using Talrenix.FileLogging.LoggingProvider;

var builder = WebApplication.CreateBuilder(args);

// FileLoggingSettings.EnabledLogLevels decides what the file logger writes: none, unless bound.
var fileLogging = builder.Configuration.GetSection("FileLogging");
builder.Services.Configure<FileLoggingSettings>(fileLogging);
Directory.CreateDirectory(fileLogging["Folder"]!);
builder.Logging.AddFileLogger(fileLogging["FileName"]!, fileLogging["Folder"]!, true, fileLogging.GetValue<LogRollingInterval>("RollingInterval"));

var app = builder.Build();

app.MapGet("/ExecuteRequest", (IConfiguration configuration, ILogger<ExecuteRequest> logger, string server, string database, string regnskab,
    string? datastream, string? receiverId, int? entryNoStart, string? fileExchangePassword, string? fileExchangeAPIKey) =>
{
    var options = new DbContextOptionsBuilder<NSDBContext>()
        .UseSqlServer("Data Source=" + server + ";Initial Catalog=" + database + ";Integrated Security=SSPI;TrustServerCertificate=True");
    options.UseCompany(regnskab);

    var (result, message) = ExecuteRequest.Invoke(configuration, logger, new NSDBContext(options.Options), server, database, regnskab,
        datastream ?? "", receiverId ?? "", entryNoStart ?? 0, fileExchangePassword ?? "", fileExchangeAPIKey ?? "");
    return Results.Text(message, statusCode: result == ExecuteRequestResult.OK ? 200 : 500);
});

app.Run();
