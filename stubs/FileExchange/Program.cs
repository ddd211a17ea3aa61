/*
 * A stand-in for the document-exchange web service, which can't be had here: only what 001's clients
 * call, with documents kept in memory and the partners' aliases read at start from aliases.json
 * (partner, then alias type, then its aliases). A request without an Authorization header answers
 * 401; any credentials are taken. A partner is a document's sender or receiver key.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.StaticFiles;
using Talrenix.FileExchangeClient.FileExchange.Model;

namespace FileExchangeStub;

/// <summary>
/// Main runs the app that Build assembles, a header check ahead of every route followed by document
/// routes that all share one in-memory dictionary keyed by the new GUID each upload is given, and
/// an alias lookup that answers an empty array when the partner or the alias type is not in the
/// file.
/// </summary>
public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var documents = new ConcurrentDictionary<string, (Document Document, byte[] Data)>();
        var contentTypes = new FileExtensionContentTypeProvider();
        var aliases = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string[]>>>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "aliases.json")))!;

        app.Use(async (context, next) =>
        {
            if (context.Request.Headers.Authorization.Count == 0)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next();
        });

        app.MapPost("/document", async (HttpRequest request, string receiver, string sender, string? dataStream, string? filename) =>
        {
            var data = new MemoryStream();
            await request.Body.CopyToAsync(data);
            if (!contentTypes.TryGetContentType(filename ?? "", out var mimeType))
            {
                mimeType = "application/octet-stream";
            }
            var document = new Document
            {
                Id = Guid.NewGuid().ToString(),
                Status = "New",
                DataStream = new DataStream { Key = dataStream, MimeType = mimeType },
                File = new DocumentFile { Name = filename!, Size = (int)data.Length },
                Sender = new Sender { Key = sender, SentOn = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                Receiver = new Receiver { Key = receiver, OriginalIdentifier = receiver }
            };
            documents[document.Id] = (document, data.ToArray());
            return document;
        });

        app.MapGet("/document", (string? partner, string? status, long? sentAfter, string? dataStream) =>
            documents.Values.Select(x => x.Document).Where(x =>
                (partner == null || IsPartner(x, partner))
                && (status == null || x.Status == status)
                && (sentAfter == null || x.Sender!.SentOn > sentAfter)
                && (dataStream == null || x.DataStream!.Key == dataStream)));

        app.MapGet("/document/{id}", (string id, string? partner) =>
            documents.TryGetValue(id, out var x) && IsPartner(x.Document, partner) ? Results.Ok(x.Document) : Results.NotFound());

        // The file name goes out as an attachment's filename parameter.
        app.MapGet("/document/{id}/file", (string id) => documents.TryGetValue(id, out var x)
            ? Results.Bytes(x.Data, x.Document.DataStream!.MimeType, x.Document.File!.Name)
            : Results.NotFound());

        app.MapMethods("/document/{id}", new[] { "PATCH" }, (string id, string status, string? partner) =>
        {
            if (!documents.TryGetValue(id, out var x) || !IsPartner(x.Document, partner))
            {
                return Results.NotFound();
            }
            x.Document.Status = status;
            return Results.NoContent();
        });

        app.MapGet("/alias", (string partner, string type) =>
            aliases.TryGetValue(partner, out var types) && types.TryGetValue(type, out var values) ? values : Array.Empty<string>());

        return app;
    }

    private static bool IsPartner(Document document, string? partner)
        => document.Sender!.Key == partner || document.Receiver!.Key == partner;
}
