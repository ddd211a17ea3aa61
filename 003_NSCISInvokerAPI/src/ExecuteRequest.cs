/*
 * Runs one export pass and returns an OK or Error result with a message. It loads the export setup
 * from the database context and links each selected datastream to its export lines, sub-lines,
 * fields and filters. For each datastream, it runs the SQL built for every level-0 line and parses
 * the concatenated column values as XML. While doing so it feeds the same bytes into an MD5 hash.
 * It then decides whether to send full data or a header-only "nulfil", wraps the result in a
 * namespaced header document, uploads the bytes to the file-exchange web service and queues a
 * transaction-log row per datastream. All queued changes are saved once at the end, and the passed
 * context is always disposed.
 */
using Talrenix.FileExchangeClient.FileExchange;
using Talrenix.FileExchangeClient.FileExchange.Model;
using NS_CIS_Invoker_API.Model;
using NS_CIS_Invoker_API.SQL;
using Talrenix.NSCISInvokerAPI.SQL;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Diagnostics;
using System.Runtime;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Talrenix.FileLogging.LoggingProvider;

namespace NS_CIS_Invoker_API
{
    /// <summary>
    /// Stateless apart from one static field; all work happens inside the static Invoke call, which
    /// uses the private upload and serialization helpers.
    /// </summary>
    public class ExecuteRequest
    {
        /// <summary>
        /// A static field: one value shared by every caller and thread in the process.
        /// </summary>
        public static string UsingCompany = string.Empty;

        /// <summary>
        /// Returns (OK, "") unless an exception escapes the per-datastream handling, for example a
        /// missing CISSetup, a broken line hierarchy or a failing SaveChanges. A datastream that
        /// fails on its own is recorded in the transaction log, and the overall result stays OK. An
        /// empty datastream code selects all active streams. An empty receiverId makes each stream
        /// use its own alias. The method takes ownership of dbContext and disposes it before
        /// returning, so the caller must not use it afterwards.
        /// </summary>
        public static (ExecuteRequestResult, string) Invoke(
            IConfiguration configuration,
            ILogger logger,
            NSDBContext dbContext,
            string server,
            string database,
            string regnskab,
            string datastream,
            string receiverId,
            int entryNoStart,
            string fileExchangePassword,
            string fileExchangeAPIKey)
        {
            // Stays OK unless the outer catch runs; errors that belong to a single datastream
            // never change it.
            ExecuteRequestResult result = ExecuteRequestResult.OK;
            string resultJson = "";
            // Kept as copies because receiverId is reassigned for every datastream further down,
            // while the original value still decides which branch is taken.
            string localDataStreamType = datastream;
            string localReceiverId = receiverId;
            string localCurrentUser = "Undetermined";

            // get value from appsettings.json
            bool useStreamBasedXMLParsing = configuration.GetValue<bool>("StreamBasedXMLParsing");
            logger.LogInformation("StreamBasedXMLParsing = " + useStreamBasedXMLParsing);

            // 0 means a scheduled run over all active datastreams, and 1 means a run for one named
            // datastream. Value 1 forces full sends and leaves the datastream's Last* status
            // fields untouched.
            int batchJobType = 0;
            if (!localDataStreamType.Equals(""))
            {
                batchJobType = 1;
            }
            try
            {
                // Only Windows can supply an identity; on other platforms, or when no name is
                // returned, the text "undetermined" is used.
                localCurrentUser = OperatingSystem.IsWindows() ? WindowsIdentity.GetCurrent()?.Name ?? "undetermined" : "undetermined";

                // Keyed by each entity's Key. Dictionary.Add throws on a duplicate key, so keys
                // must be unique across every selected datastream, not just within one.
                var cisDataStreams = new Dictionary<string, CISDataStream>();
                var cisExportLines = new Dictionary<string, CISExportLine>();
                var cisExportFields = new Dictionary<string, CISExportField>();
                var cisExportFilters = new Dictionary<string, CISExportLineFilter>();

                logger.LogInformation("Received DB context for {0} ({1},{2})", server, database, dbContext.CompanyName);
                // Whole tables are loaded into memory once; all the matching below is
                // LINQ-to-objects over these lists.
                List<CISDataStream> dbCISDataStreams = dbContext.CISDataStreams.ToList();
                List<CISExportLine> dbCISExportLines = dbContext.CISExportLines.ToList();
                List<CISExportField> dbCISExportFields = dbContext.CISExportFields.ToList();
                List<CISExportLineFilter> dbCISExportLineFilters = dbContext.CISExportLineFilters.ToList();
                List<CISTransactionLog> cisTransactionLogs = dbContext.CISTransactionLogs.ToList();

                // Only the first setup row is used. Without one, the whole call aborts through the
                // outer catch with an Error result and nothing is saved.
                var cisSetup = dbContext.CISSetup.FirstOrDefault();
                if (null == cisSetup)
                {
                    throw new Exception("CISSetup not found in database.");
                }
                // With batchJobType 1, only an active datastream whose Code equals the requested
                // code is kept; an inactive or unknown code yields no work at all.
                var cisDatastreams = (batchJobType == 1)
                    ? dbCISDataStreams.Where(x => x.Active == 1 && x.Code == localDataStreamType)
                    : dbCISDataStreams.Where(x => x.Active == 1);


                logger.LogInformation("Active datastreams = " + cisDatastreams.ToArray().Length);
                /***********************************************************************
                    Retrieve complete exportlines datastruture from database 
                ************************************************************************/
                // for each datastream 
                // 1. including the 0 level exportline object with respective output object fields (parent level)  
                // 2. including any output tables (child level)
                // both at XML output
                foreach (var cisDatastream in cisDatastreams)
                {
                    // The regnskab value is stamped onto each in-memory datastream object before
                    // its lines are linked to it.
                    cisDatastream.regnskab = regnskab;
                    cisDataStreams.Add(cisDatastream.Code, cisDatastream);
                    var exportLines = dbCISExportLines.Where(x => x.DataStreamCode.Equals(cisDatastream.Code));

                    // all exportlines for the active datastreams  
                    foreach (var line in exportLines)
                    {
                        line.DataStream = cisDatastream;
                        // Registering the line before looking up children lets later lines find it
                        // as a parent.
                        cisExportLines.Add(line.Key, line);
                        if (line.RelatesToLineNo == 0)
                        {
                            // 0 level line
                            // add to collection for specific datastream
                            cisDatastream.AddLine(line);
                        }
                        // add table child lines to parent (0 level) line collection
                        if (line.RelatesToLineNo != 0)
                        {
                            // The parent must already be in the dictionary. A child line that
                            // comes before its parent in the loaded order throws
                            // KeyNotFoundException and aborts the whole call.
                            var parentLine = cisExportLines[line.KeyRelatesTo];
                            line.parentLine = parentLine;
                            parentLine.AddSubLine(line);
                        }
                        // Fields and filters are matched by line number plus datastream code,
                        // because line numbers repeat across datastreams.
                        var exportFields = dbCISExportFields.Where(x => x.LineNo == line.LineNo && x.DataStream.Equals(line.DataStreamCode));

                        if (exportFields != null)
                        {
                            foreach (var field in exportFields)
                            {
                                cisExportFields.Add(field.Key, field);
                                line.AddField(field);
                            }
                        }
                        var exportLineFilters = dbCISExportLineFilters.Where(x => x.LineNo == line.LineNo && x.DataStream.Equals(line.DataStreamCode));

                        if (exportLineFilters != null)
                        {
                            foreach (var filter in exportLineFilters)
                            {
                                cisExportFilters.Add(filter.Key, filter);
                                line.AddFilter(filter);
                            }
                        }
                    }
                }
                // Each datastream has its own try/catch/finally. A failure is turned into an error
                // description and a log row, and the loop then goes on with the next stream.
                foreach (var cisDatastream in cisDataStreams.Values)
                {
                    logger.LogInformation("Looping, datastream: " + cisDatastream.Code + " (" + cisDatastream.AliasValue + ")");
                    int numberOfLines = 0;
                    // For transaction streams these hold the first and last entry numbers seen in
                    // the exported data; they stay 0 for masterdata.
                    int fromEntryNo = 0, toEntryNo = 0;
                    string checkSum = string.Empty;       // hold the digest of the hashed bytes - from stream or full XmlDocument
                    string oioXmlCheckSum = string.Empty; // last stored checksum
                    string filetype = string.Empty;
                    string exportErrorDescription = string.Empty;

                    // True when only the header is sent: unchanged masterdata, or a transaction
                    // stream with no rows.
                    bool nulfil = false;

                    
                    try
                    {
                        /***********************************************************************
                        Determine if it is a master dataset or a transaction dataset 
                        ************************************************************************/
                        if (cisDatastream.Type == 1)
                        {
                            // transaction datastream
                            if (cisDatastream.lines.Where(x => x.Indentation == 0).Count() != 1)
                            {
                                // A transaction datastream must have exactly one level-0 line, so
                                // its entry range comes from a single result. The thrown message
                                // ends up in the error log row.
                                throw new Exception("Der skal være netop en CIS Export Linje på niveau 0.");
                            }
                        }

                        // Gathers one parsed element per level-0 line that returned data; they
                        // become children of DataElement later.
                        List<XElement> dataElementList = new List<XElement>();
                        // One hash per datastream, fed across all its level-0 lines in order. The
                        // checksum therefore covers the raw query output of the whole stream, not
                        // the wrapped document with its timestamp.
                        using (var md5 = MD5.Create())
                        {
                            foreach (var exportLine in cisDatastream.lines.Where(x => x.Indentation == 0))
                            {
                                logger.LogDebug($"Looping CISExportLines, line: {exportLine.LineNo} ({exportLine.Key})");
                                // entryNoStart is handed to the query builder; sqlquery also
                                // supplies EntryNoField, which is used later to read the entry
                                // range.
                                SQLQuery sqlquery = SQLHelper.BuildQueryDatastream(cisDatastream, exportLine, entryNoStart, logger);
                                string cmdQuery = sqlquery.GetStatement();

                                logger.LogDebug("CISExportLine result query = " + cmdQuery);

                                string[] paramNames = new string[] { };
                                string[] paramValues = new string[] { };

                                // Runs the statement as plain text with empty parameter arrays;
                                // all values must already be inside the built statement.
                                DataTable dt = SQLHelper.SqlSelect(server, database, cmdQuery, CommandType.Text, paramNames, paramValues, true);

                                logger.LogInformation($"[MemStat] DataTable '{cisDatastream.Code}' rows = {dt.Rows.Count:N0}, cols = {dt.Columns.Count:N0}");

                                // Reusable byte buffer for UTF-8 conversion
                                byte[] utf8Buffer = new byte[32 * 1024]; // 32KB buffer (adjust as needed)

                                // Holds the concatenated query output so it can be re-read and
                                // parsed as XML.
                                using (var memStream = new MemoryStream())
                                {
                                    // leaveOpen keeps memStream usable after the writer is
                                    // disposed, because parsing and the error preview both read it
                                    // afterwards.
                                    using (var writer = new StreamWriter(memStream, Encoding.UTF8, leaveOpen: true))
                                    {
                                        foreach (DataRow row in dt.Rows)
                                        {
                                            foreach (var item in row.ItemArray)
                                            {
                                                // Every column value of every row is appended with
                                                // no separator. The combined text must therefore
                                                // form exactly one well-formed XML element for the
                                                // parse below to succeed. A DBNull value contributes
                                                // an empty string.
                                                string s = item.ToString();
                                                writer.Write(s);

                                                // Convert to UTF-8 bytes in chunks
                                                int requiredBytes = Encoding.UTF8.GetByteCount(s);
                                                // The buffer only grows: a 40,000-byte value
                                                // replaces the 32 KB buffer with a 40,000-byte one,
                                                // and that larger buffer is kept for the rest of
                                                // this line.
                                                if (requiredBytes > utf8Buffer.Length)
                                                {
                                                    utf8Buffer = new byte[requiredBytes];
                                                }
                                                int bytesCount = Encoding.UTF8.GetBytes(s.AsSpan(), utf8Buffer);
                                                // The hash receives exactly the UTF-8 bytes written
                                                // to memStream, so identical query output always
                                                // yields the same checksum.
                                                md5.TransformBlock(utf8Buffer, 0, bytesCount, null, 0);
                                            }
                                        }

                                        // Flushing before the writer is disposed makes
                                        // memStream.Length reflect all written text for the check
                                        // below.
                                        writer.Flush();
                                    }
                                    // Capture what we need, then release the huge DataTable immediately
                                    int rowsCount = dt.Rows.Count;
                                    // Row count is captured first because the DataTable is
                                    // released here to free memory before the XML tree is built.
                                    dt.Dispose();
                                    dt = null;

                                    var proc = Process.GetCurrentProcess();
                                    logger.LogInformation($"[MemStat] WorkingSet64 = {proc.WorkingSet64 / 1024 / 1024.0:F1} MB, " +
                                    $"PrivateMemorySize64 = {proc.PrivateMemorySize64 / 1024 / 1024.0:F1} MB");

                                    logger.LogInformation(
                                        $"DEBUG: dt.Rows.Count = {rowsCount}, memStream.Length = {memStream.Length}, memStream.Position = {memStream.Position}"
                                    );

                                    // An empty result adds nothing to dataElementList and leaves
                                    // numberOfLines unchanged for this line, though the hash has
                                    // still been fed whatever bytes existed.
                                    if (memStream.Length > 0 && rowsCount != 0)
                                    {
                                        XElement dummyElement;
                                        // Passing true forces a full garbage collection, so the
                                        // before/after difference approximates the size of the
                                        // parsed tree; it also costs time on every line.
                                        long before = GC.GetTotalMemory(forceFullCollection: true);
                                        logger.LogInformation($"[MemStat] Total memory before parse of curr CIS export line = {before / 1024.0 / 1024.0:F2} MB");
                                        try
                                        {
                                            logger.LogInformation($"[MemStat] memStream.Length = {memStream.Length:N0} bytes (~{memStream.Length / 1024 / 1024.0:F1} MB)");
                                            memStream.Position = 0;

                                            if (useStreamBasedXMLParsing == false)
                                            {
                                                // String path: the whole XML is read into one string
                                                // first, so the text and the tree are both in memory
                                                // at once.
                                                using (var sr = new StreamReader(memStream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true))
                                                {
                                                    string xml = sr.ReadToEnd();
                                                    dummyElement = XElement.Parse(xml, LoadOptions.PreserveWhitespace);
                                                }
                                            }
                                            else
                                            {
                                                // Stream path: the tree is built straight from
                                                // memStream. CloseInput false keeps the stream open
                                                // for the preview in the catch block.
                                                using (var reader = XmlReader.Create(memStream, new XmlReaderSettings
                                                {
                                                    IgnoreWhitespace = false,
                                                    DtdProcessing = DtdProcessing.Ignore,
                                                    CloseInput = false
                                                }))
                                                {
                                                    dummyElement = XElement.Load(reader, LoadOptions.PreserveWhitespace);
                                                }
                                            }
                                            long after = GC.GetTotalMemory(forceFullCollection: true);
                                            long deltaBytes = after - before;
                                            logger.LogInformation($"[MemStat] Total memory after parse of curr CIS export line = {after / 1024.0 / 1024.0:F2} MB");
                                            logger.LogInformation($"[MemStat] XElement approx size = {deltaBytes / 1024.0 / 1024.0:F2} MB");
                                        }
                                        catch (Exception exmemStream)
                                        {
                                            // The memory figures are logged even on failure so a
                                            // parse that ran out of memory can be told apart from
                                            // malformed data.
                                            long after = GC.GetTotalMemory(forceFullCollection: true);
                                            long deltaBytes = after - before;
                                            logger.LogInformation($"[MemStat] ON EX -> Total memory after parse of curr CIS export line = {after / 1024.0 / 1024.0:F2} MB");
                                            logger.LogInformation($"[MemStat] ON EX -> XElement approx size = {deltaBytes / 1024.0 / 1024.0:F2} MB");

                                            // Log the actual XML string so you can see what fails
                                            memStream.Position = 0;
                                            using (var sr = new StreamReader(memStream, Encoding.UTF8))
                                            {
                                                string xml = sr.ReadToEnd();
                                                int previewLength = Math.Min(1000, xml.Length);
                                                logger.LogError($"Failed XML preview (first {previewLength} chars): {xml.Substring(0, previewLength)}");
                                                // This context text is later wrapped into the final
                                                // error description by the per-datastream catch.
                                                exportErrorDescription += $"Problem parsing XML from query result (Line: {exportLine.LineNo}, Key: {exportLine.Key}): {exmemStream.Message}";
                                            }
                                            // Rethrowing sends control to the per-datastream
                                            // catch, which turns this failure into an error log
                                            // row for the stream.
                                            throw; // rethrow so outer catch still hits
                                        }

                                        logger.LogInformation($"[MemStat] dummyElement '{exportLine.Key}' " +
                                            $"descendants = {dummyElement.Descendants().Count():N0}, " +
                                            $"attributes = {dummyElement.DescendantsAndSelf().Attributes().Count():N0}");

                                        // Counts every descendant that has child elements, at any
                                        // depth. For example,
                                        // <r><rec><a/></rec><rec><a/></rec></r> adds 2. A record
                                        // with nested element groups adds more than one.
                                        numberOfLines += dummyElement.Descendants().Where(x => x.HasElements == true).Count();

                                        // Reset per line, so only the last line with data decides
                                        // the range; transaction streams have exactly one level-0
                                        // line anyway.
                                        fromEntryNo = 0;
                                        toEntryNo = 0;
                                        if ((cisDatastream.Type == 1) && numberOfLines > 0)
                                        {
                                            // transaction datastream
                                            // get current (min/max) entry no from export file
                                            var entryNoField = dummyElement.Elements().First().Element(sqlquery.EntryNoField);
                                            fromEntryNo = int.Parse(entryNoField.Value);

                                            entryNoField = dummyElement.Elements().Last().Element(sqlquery.EntryNoField);
                                            toEntryNo = int.Parse(entryNoField.Value);
                                        }
                                        // The local reference is cleared so the list holds the
                                        // only reference to the element.
                                        dataElementList.Add(dummyElement);
                                        dummyElement = null;
                                    }
                                }
                            }
                            var procAfterLoop = Process.GetCurrentProcess();
                            logger.LogInformation($"[MemStat] WorkingSet64 = {procAfterLoop.WorkingSet64 / 1024 / 1024.0:F1} MB, " +
                            $"PrivateMemorySize64 = {procAfterLoop.PrivateMemorySize64 / 1024 / 1024.0:F1} MB");

                            logger.LogInformation($"[MemStat] dataElementList count = {dataElementList.Count:N0}, " +
                                      $"total XML elements = {dataElementList.Sum(e => e.Descendants().Count()):N0}");

                            /***********************************************************************
                                Create checksum 
                            ************************************************************************/

                            try
                            {
                                // Finalizes the hash after all lines; Hash can only be read once
                                // this has run. With no data fed in, it is the MD5 of an empty
                                // input.
                                md5.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                                byte[] hashBytes = md5.Hash;
                                var sb = new StringBuilder(hashBytes.Length * 2);
                                foreach (var b in hashBytes)
                                    sb.Append(b.ToString("x2"));
                                checkSum = sb.ToString();

                                // A stream with no stored checksum compares against an empty
                                // string, so its first export is never treated as unchanged.
                                oioXmlCheckSum = cisDatastream.LastCheckSum ?? string.Empty;
                                logger.LogDebug("New hash = " + checkSum);
                                logger.LogDebug("Old hash = " + oioXmlCheckSum);
                            }
                            catch (Exception x)
                            {
                                logger.LogError(x, "Error computing hash from datastream: " + x.Message + "|" + x.StackTrace);
                                exportErrorDescription += $"Error computing hash from datastream";
                                throw;
                            }
                        }

                        /***********************************************************************
                        Determine status response
                            "negativFil" (also known as a "nul fil")   - only header information                                                 
                        ************************************************************************/
                        string ExportStatusDescription = "";

                        // Masterdata (Type 0) is sent in full only when its checksum differs from
                        // the last stored successful one; otherwise a nulfil is sent.
                        if (cisDatastream.Type == 0)
                        {
                            // Stamdata
                            filetype = "Stamdata";
                            nulfil = checkSum.Equals(oioXmlCheckSum);  // only export data when data changes in the system context
                            // A run for one named datastream always sends full data, whatever the
                            // checksum says.
                            if (batchJobType == 1)
                            {
                                nulfil = false;
                                logger.LogInformation("Setting nulfil = false as a specific datastream is selected (datastream = [" + datastream + "])");
                            }


                            ExportStatusDescription = nulfil ? "Masterdata: Sending 'nulfil' as data has not changed (checksum is the same)." : "Masterdata: DO SEND data as it has changed (Not a 'nul fil') (checksum is different).";
                        }
                        else if (cisDatastream.Type == 1)
                        {
                            // Transaktionsdata
                            filetype = "Transaktionsdata";
                            // Transaction data (Type 1) becomes a nulfil only when no records were
                            // found.
                            nulfil = numberOfLines == 0;
                            if (batchJobType == 1)
                            {
                                nulfil = false;
                                logger.LogInformation($"Setting nulfil = false as a specific datastream is selected (cisDatastream = [{cisDatastream}])");
                            }

                            if (nulfil)
                            {
                                // by definition: send 'nulfil' when number of elements = 0
                                ExportStatusDescription = "Transactiondata: Sending 'nulfil' as number of elements = 0";
                            }
                            else
                            {
                                ExportStatusDescription = "Transactiondata: DO SEND data as it has changed (elements > 0).";
                            }
                        }
                        // A nulfil overrides the Stamdata or Transaktionsdata file type written
                        // into the header.
                        if (nulfil)
                        {
                            filetype = "Nulfil";
                        }
                        logger.LogInformation(ExportStatusDescription);

                        /***********************************************************************
                        Create payload for File Exchange
                            create XMLDocument containing one to many dataElement's
                        ************************************************************************/

                        XNamespace dkoioapint = "http://rep.oio.dk/talrenix.dk/xml/schemas/2006/06/01";
                        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
                        // Clears cached time-zone data so the local times taken below use the
                        // current system zone settings.
                        TimeZoneInfo.ClearCachedData();

                        // This is the OID for OIO company/organization
                        if (localReceiverId.Equals(""))
                        {
                            // Without an explicit receiver, each datastream addresses itself as
                            // AliasType:AliasValue; this value also goes into the log row.
                            receiverId = cisDatastream.AliasType + ":" + cisDatastream.AliasValue;
                        }
                        else
                        {
                            receiverId = localReceiverId;
                        }


                        // Header order is fixed: account number (alias value), extraction time in
                        // UTC with a Z suffix, then the receiver; Filtype and DataElement are
                        // appended after it.
                        XDocument xDocument = new XDocument(
                            new XDeclaration(
                                "1.0",
                                "utf-8",
                                "yes"
                                ),
                            new XElement(
                                cisDatastream.Code,
                                new XAttribute(XNamespace.Xmlns + "xsi", xsi),
                                new XElement("BogfoeringskredsNr", cisDatastream.AliasValue),
                                new XElement("UdtraeksTidspunkt", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture)),
                                new XElement("ModtagerId", receiverId)
                           )
                        );

                        XElement root = xDocument.Root;
                        // Added after the header elements so Filtype follows ModtagerId in the
                        // output.
                        root.Add(new XElement("Filtype", filetype));

                        // if "nulfil" -> only add header information in creation of xml
                        if (!nulfil)
                        {
                            // A nulfil skips this block, so it carries only the header elements
                            // and Filtype.
                            root.Add(new XElement("DataElement"));
                            XElement DataElement = root.Element("DataElement");
                            foreach (XElement element in dataElementList)
                            {
                                DataElement.Add(element);
                            }
                        }
                        //-------------------------------
                        // Clean up XML by replacing name with OIO context
                        foreach (var element in root.DescendantsAndSelf())
                        {
                            // Every element, including those from the query results, is moved into
                            // the target namespace, and every attribute is removed. This also
                            // drops the xsi declaration set when the root was built.
                            element.Name = dkoioapint.GetName(element.Name.LocalName);
                            element.Attributes().Remove();
                        }

                        // The namespace declarations are added back on the root only, so the
                        // serialized elements inherit the default namespace without repeating it.
                        root.Add(new XAttribute("xmlns", "http://rep.oio.dk/talrenix.dk/xml/schemas/2006/06/01"));
                        root.Add(new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"));

                        // Build a local file name using current timestamp
                        string oedupFilename = cisDatastream.AliasValue + "_" + cisDatastream.Code + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture) + ".xml";
                        // Used only when serialization or upload fails, to keep a copy of the
                        // payload for inspection.
                        string tempFileName = Path.GetTempPath() + oedupFilename;

                        byte[] xmlPayloadBytes = null!;

                        try
                        {
                            // Serialized to bytes in memory; no file is written on success.
                            xmlPayloadBytes = GetXDocumentXmlAsBytes(xDocument);
                        }
                        catch (Exception ex)
                        {
                            try
                            {
                                // On a serialization failure the document is saved to the temp
                                // path instead, and the rethrow turns this into an error log row.
                                xDocument.Save(tempFileName);
                                exportErrorDescription += $"Could not save xml payload to byte array ({tempFileName})";
                            }
                            catch (Exception)
                            {
                                exportErrorDescription += $"Could not save xml payload to byte array! (Could not save temp file)";
                            }
                            throw;
                        }

                        // References are cleared so the parsed trees can be collected before the
                        // upload; only xmlPayloadBytes is still needed.
                        root = null;
                        xDocument = null;

                        //-------------------------------

                        dataElementList.Clear();
                        dataElementList = null;

                        // The upload receiver is always built from the alias fields, even when an
                        // explicit receiverId was passed; that value only reaches the header and
                        // the log.
                        string receiver = cisDatastream.AliasType + ":" + cisDatastream.AliasValue;
                        string partner = cisSetup.CIPPartnerAgreement;
                        string feURL = cisSetup.CIPWebserviceUrl;
                        string feUser = cisSetup.CIPUsername;
                        // The password and API key come from the call parameters; URL, user and
                        // partner agreement come from the CISSetup row.
                        string fePwd = fileExchangePassword;
                        string approvalResultID;

                        try
                        {
                            // we have a memory stream with were send straight to FileExchange
                            approvalResultID = UploadXmlBytesToFileExchange(logger, receiver, partner, feURL, feUser, fePwd, fileExchangeAPIKey, xmlPayloadBytes, oedupFilename);
                        }
                        catch (Exception e)
                        {
                            try
                            {
                                // A failed upload leaves the exact payload bytes in the temp file,
                                // and the error text names that file.
                                File.WriteAllBytes(tempFileName, xmlPayloadBytes);
                                exportErrorDescription += $"Could not deliver file {tempFileName} to FileExchange.";
                            }
                            catch (Exception x)
                            {
                                exportErrorDescription += $"Could not deliver file {oedupFilename} to FileExchange.";
                            }
                            throw;
                        }
                    } //--
                    catch (WebException webException)
                    {
                        // Any context gathered earlier is kept in parentheses after the exception
                        // message.
                        if (!string.IsNullOrEmpty(exportErrorDescription))
                        {
                            exportErrorDescription = "WebException: " + webException.Message + "(" + exportErrorDescription + ")";
                        }
                        else
                        {
                            exportErrorDescription = "WebException: " + webException.Message;
                        }
                        if (webException.StackTrace != null && webException.StackTrace.Contains(" in ") && webException.StackTrace.Contains(".cs:line"))
                        {
                            string projectNameAndLine = webException.StackTrace.Substring(webException.StackTrace.IndexOf(" in ") + 4);
                            string[] tokens;
                            tokens = projectNameAndLine.Split('\\');
                            if (0 != tokens.Length)
                            {
                                projectNameAndLine = tokens[tokens.Length - 1];
                            }
                            exportErrorDescription = exportErrorDescription + " in " + projectNameAndLine;
                        }
                    }
                    catch (Exception e)
                    {
                        // Same formatting as the WebException case, for every other exception
                        // type.
                        if (!string.IsNullOrEmpty(exportErrorDescription))
                        {
                            exportErrorDescription = "Exception: " + e.Message + "(" + exportErrorDescription + ")";
                        }
                        else
                        {
                            exportErrorDescription = "Exception: " + e.Message;
                        }
                        if (e.StackTrace != null && e.StackTrace.Contains(" in ") && e.StackTrace.Contains(".cs:line"))
                        {
                            string projectNameAndLine = e.StackTrace.Substring(e.StackTrace.IndexOf(" in ") + 4);
                            string[] tokens;
                            tokens = projectNameAndLine.Split('\\');
                            if (0 != tokens.Length)
                            {
                                projectNameAndLine = tokens[tokens.Length - 1];
                            }
                            exportErrorDescription = exportErrorDescription + " in " + projectNameAndLine;
                        }
                    }
                    finally
                    {
                        /***********************************************************************
                        Handle logging in transaction logs                         
                        ************************************************************************/
                        foreach (var ds in dbCISDataStreams.Where(x => x.Code.Equals(cisDatastream.Code)))
                        {
                            // check if any error have occorred?
                            if (!exportErrorDescription.Equals(""))
                            {
                                // a problem has occoured!
                                CISTransactionLog cisTransactionLog = new CISTransactionLog();
                                // Built when the stream recorded any error text: status 2, with no
                                // checksum, no entry range and no row count.
                                cisTransactionLog.DataStream = ds.Code;
                                cisTransactionLog.ExportDate = DateTime.Now.Date;
                                // Only the time of day is kept, placed on a fixed date; the date
                                // part is stored separately in ExportDate.
                                cisTransactionLog.ExportTime = new DateTime(1754, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);
                                cisTransactionLog.ExportStatus = 2;
                                cisTransactionLog.CheckSum = "";
                                cisTransactionLog.FromEntryNo = 0;
                                cisTransactionLog.NoOfRowsExported = 0;
                                cisTransactionLog.ToEntryNo = 0;
                                cisTransactionLog.Type = ds.Type;
                                cisTransactionLog.ReceiverId = receiverId;
                                cisTransactionLog.BatchJobType = batchJobType;

                                // Limited to the first 250 characters before storing.
                                if (exportErrorDescription.Length > 250)
                                {
                                    cisTransactionLog.ExportErrorDescription = exportErrorDescription.Substring(0, 250);
                                }
                                else
                                {
                                    cisTransactionLog.ExportErrorDescription = exportErrorDescription;
                                }
                                cisTransactionLog.Type = cisDatastream.Type;

                                dbContext.CISTransactionLogs.Add(cisTransactionLog);
                                // Only scheduled runs update the datastream's status fields.
                                // LastCheckSum is left alone on error, so the next masterdata
                                // comparison still uses the last successful checksum.
                                if (batchJobType == 0)
                                {
                                    ds.LastExportDate = cisTransactionLog.ExportDate;
                                    ds.LastExportTime = cisTransactionLog.ExportTime;
                                    ds.LastExportStatus = cisTransactionLog.ExportStatus;
                                    ds.LastExportErrorDescription = cisTransactionLog.ExportErrorDescription;
                                    dbContext.CISDataStreams.Update(ds);
                                }
                            }
                            else
                            {
                                CISTransactionLog cisTransactionLog = new CISTransactionLog();
                                // Masterdata success row: status 1 with the new checksum. The
                                // entry range is always 0 for this type.
                                if (cisDatastream.Type == 0)
                                {
                                    cisTransactionLog.DataStream = cisDatastream.Code;
                                    cisTransactionLog.ExportDate = DateTime.Now.Date;
                                    cisTransactionLog.ExportTime = new DateTime(1754, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);
                                    cisTransactionLog.ExportStatus = 1;
                                    cisTransactionLog.ExportErrorDescription = "";

                                    cisTransactionLog.CheckSum = checkSum;

                                    cisTransactionLog.NoOfRowsExported = numberOfLines;
                                    cisTransactionLog.Type = cisDatastream.Type;
                                    cisTransactionLog.ReceiverId = receiverId;
                                    cisTransactionLog.BatchJobType = batchJobType;

                                    cisTransactionLog.FromEntryNo = 0;
                                    cisTransactionLog.ToEntryNo = 0;
                                    if (nulfil)
                                    {
                                        // Type 2 in the log marks a nulfil, and the row count is
                                        // zeroed because no records were sent.
                                        cisTransactionLog.Type = 2; // -> nulfil as nothing changed!
                                        cisTransactionLog.NoOfRowsExported = 0;
                                    }
                                    dbContext.CISTransactionLogs.Add(cisTransactionLog);
                                }

                                if (cisDatastream.Type == 1)
                                {
                                    // Transaction success row: the same fields as masterdata plus
                                    // the entry range read from the exported records.
                                    cisTransactionLog.DataStream = cisDatastream.Code;
                                    cisTransactionLog.ExportDate = DateTime.Now.Date;
                                    cisTransactionLog.ExportTime = new DateTime(1754, 1, 1, DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second, DateTime.Now.Millisecond);
                                    cisTransactionLog.ExportStatus = 1;
                                    cisTransactionLog.ExportErrorDescription = "";
                                    cisTransactionLog.CheckSum = checkSum;

                                    cisTransactionLog.NoOfRowsExported = numberOfLines;
                                    cisTransactionLog.Type = cisDatastream.Type;
                                    cisTransactionLog.FromEntryNo = fromEntryNo;
                                    cisTransactionLog.ToEntryNo = toEntryNo;
                                    cisTransactionLog.ReceiverId = receiverId;
                                    cisTransactionLog.BatchJobType = batchJobType;
                                    if (nulfil)
                                    {
                                        cisTransactionLog.Type = 2; // -> nulfil as nothing changed!
                                        cisTransactionLog.NoOfRowsExported = 0;
                                    }
                                    dbContext.CISTransactionLogs.Add(cisTransactionLog);
                                }
                                // Scheduled runs copy the log values onto the datastream,
                                // including the checksum the next masterdata comparison will use.
                                if (batchJobType == 0)
                                {
                                    // update status on datastream used
                                    ds.LastExportDate = cisTransactionLog.ExportDate;
                                    ds.LastExportTime = cisTransactionLog.ExportTime;
                                    ds.LastExportStatus = cisTransactionLog.ExportStatus;
                                    ds.LastExportErrorDescription = cisTransactionLog.ExportErrorDescription;
                                    ds.LastCheckSum = cisTransactionLog.CheckSum;
                                    ds.LastNoOfRowsExported = cisTransactionLog.NoOfRowsExported;
                                    // An empty run leaves ToEntryNo at 0, so the previous
                                    // LastToEntryNo is kept rather than reset.
                                    if (cisTransactionLog.ToEntryNo > 0)
                                    {
                                        ds.LastToEntryNo = cisTransactionLog.ToEntryNo;
                                    }
                                    dbContext.CISDataStreams.Update(ds);
                                }
                            }
                        }
                    }
                } // for each cisdatastreams - foreach (CISDataStream cisDatastream in cisDataStreams.Values)

                // All log rows and datastream updates for every stream are saved together in one
                // call; if this throws, none are stored and the result is Error.
                dbContext.SaveChanges();
            }
            catch (Exception exception)
            {
                // The message is built as the exception text, then " | " and the inner message if
                // any, then the stack trace after its first " in ".
                result = ExecuteRequestResult.Error;
                resultJson = exception.Message;
                if (exception.InnerException != null)
                {
                    if (string.IsNullOrEmpty(resultJson))
                    {
                        resultJson = exception.InnerException.Message;
                    }
                    else
                    {
                        resultJson = resultJson + " | " + exception.InnerException.Message;
                    }
                }
                if (exception.StackTrace != null && exception.StackTrace.Contains(" in ") && exception.StackTrace.Contains(".cs:line"))
                {
                    resultJson = resultJson + " in " + exception.StackTrace.Substring(exception.StackTrace.IndexOf(" in ") + 4);
                }
            }
            finally
            {
                // Runs on every path, so the context given to Invoke is always disposed here.
                dbContext?.Dispose();
            }
            // On success the message part is an empty string.
            return (result, resultJson);
        }

        // Method for uploading from file path
        private static string UploadXmlFileToFileExchange(
            ILogger logger,
            string receiver,
            string partner,
            string feWebserviceUrl,
            string feUserName,
            string fePassword,
            string feAPIKey,
            string xmlPayloadFilename,
            string oedupFilename,
            string currentUser)
        {
            // Reads a payload file from disk and uploads it the same way as
            // UploadXmlBytesToFileExchange, returning the created document's Id or an empty
            // string.
            Document? document = null;

            // Read file into byte[]
            byte[] xmlPayloadBuffer = null!;
            try
            {
                // The whole file is read into memory before the upload.
                xmlPayloadBuffer = File.ReadAllBytes(xmlPayloadFilename);
            }
            catch (Exception ex)
            {
                string msg = "Could not read bytes from " + xmlPayloadFilename + " as " + currentUser;
                // Reading the attributes can itself throw, for example when the file does not
                // exist, which replaces the read error with that exception.
                FileAttributes attributes = File.GetAttributes(xmlPayloadFilename);
                msg += $"File attributes: {attributes}";
                throw new Exception(msg + ": " + ex.Message);
            }

            // And then call the same upload logic as with byte[]
            document = null;
            if (xmlPayloadBuffer != null)
            {
                // A new service client is created for every upload, using the URL, credentials and
                // API key passed in; its fourth argument is null.
                var fileExchangeService = new FileExchangeService(logger, feWebserviceUrl, feUserName, fePassword, null, feAPIKey);

                // Result blocks the calling thread until the asynchronous send finishes.
                document = fileExchangeService.SendDocumentAsync(
                    xmlPayloadBuffer, receiver, partner,
                    null, oedupFilename).Result;
            }

            // An empty string means no document came back from the service.
            return document?.Id ?? "";
        }

        // Method for uploading from byte[] (memory stream)
        private static string UploadXmlBytesToFileExchange(
        ILogger logger,
        string receiver,
        string partner,
        string feWebserviceUrl,
        string feUserName,
        string fePassword,
        string feAPIKey,
        byte[] xmlPayloadBytes,
        string oedupFilename)
        {
            // Uploads the in-memory payload under oedupFilename and returns the created document's
            // Id, or an empty string when no document is returned or the payload is null.
            Document? document = null;

            if (xmlPayloadBytes != null)
            {
                var fileExchangeService = new FileExchangeService(logger, feWebserviceUrl, feUserName, fePassword, null, feAPIKey);

                // Result blocks the calling thread until the asynchronous send finishes.
                document = fileExchangeService.SendDocumentAsync(
                    xmlPayloadBytes, receiver, partner,
                    null, oedupFilename).Result;
            }

            return document?.Id ?? "";
        }
        /// <summary>
        /// Serializes the document as UTF-8; Encoding.UTF8 writes a byte-order mark, so the
        /// returned bytes start with it before the XML declaration.
        /// </summary>
        private static byte[] GetXDocumentXmlAsBytes(XDocument xDocument)
        {
            using MemoryStream ms = new MemoryStream();
            using (StreamWriter sw = new StreamWriter(ms, Encoding.UTF8))
            {
                // Save writes the declaration set on the document, so the output begins with an
                // XML declaration naming utf-8.
                xDocument.Save(sw);
                sw.Flush();
                // The writer is flushed before copying, so ToArray sees every serialized byte even
                // though the writer is still open.
                return ms.ToArray();
            }
        }
    }
}
