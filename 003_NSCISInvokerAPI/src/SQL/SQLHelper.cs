/*
 * Runs SQL against a server and builds the text of nested export queries from a line tree.
 * SqlSelect opens a Windows-authenticated connection, binds parameters and fills a DataTable.
 * BuildQueryDatastream creates a main SQLQuery and passes it to BuildQueryLine. That method adds
 * FROM, SELECT, ORDER BY, WHERE and JOIN text for one line, then recurses into each sub-line with
 * a new SQLQuery attached to the parent query. The caller must link parentLine, DataStream,
 * fields, filters and subLines beforehand, because the builder only reads them.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using NS_CIS_Invoker_API.Model;
using Microsoft.Extensions.Logging;
using Talrenix.NSCISInvokerAPI.Helpers;
using Talrenix.NSCISInvokerAPI.SQL;

namespace NS_CIS_Invoker_API.SQL
{
    public class SQLHelper
    {
        /// <summary>
        /// Names and values are paired by index, so sqlParmValues must hold at least as many
        /// entries as sqlParmNames. The connection uses Integrated Security and stops trying to
        /// connect after 10 seconds.
        /// </summary>
        public static DataTable SqlSelect(string sqlServer, string sqlDatabase, string sqlStatement, CommandType cType, string[] sqlParmNames, string[] sqlParmValues, bool autoTrustServer)
        {
            bool returnProviderSpecificTypes = false;
            DataTable dataTable = new DataTable();

            //  CREATE A CONNECTION OBJECT
            string connString = "Data Source=" + sqlServer + ";Initial Catalog=" + sqlDatabase + ";Integrated Security=SSPI;Persist Security Info=False;Connect Timeout=10";
            // TrustServerCertificate=True accepts the server's certificate without validating its
            // chain.
            if (autoTrustServer) { connString += ";TrustServerCertificate=True;"; }
            var SQLDBConnection = new SqlConnection(connString);

            //  OPEN THE DATABASE CONNECTION
            SQLDBConnection.Open();

            //  CREATE A COMMAND OBJECT WITH SQLSTATEMENT AS CommandText
            var SQLDBCommand = new SqlCommand(sqlStatement, SQLDBConnection);
            SQLDBCommand.CommandType = cType;

            //  CREATE QUERY PARAMETER
            for (int i = 0; i < sqlParmNames.Length; i++)
            {
                SQLDBCommand.Parameters.AddWithValue(sqlParmNames[i], sqlParmValues[i]);
            }

            //  CREATE A DATA ADAPTER
            var dataAdapter = new SqlDataAdapter(SQLDBCommand);

            //  Don't return any special types
            dataAdapter.ReturnProviderSpecificTypes = returnProviderSpecificTypes;

            //  FILL DATA TABLE
            try
            {
                // The finally block closes the connection even if Fill throws, and the exception
                // still reaches the caller. A failure in Open occurs before the try block. When
                // there are no rows, the table still receives the result's columns.
                dataAdapter.Fill(dataTable);
            }
            finally
            {
                //  CLOSE THE CONNECTION, ALSO WHEN THE FILL FAILS
                SQLDBConnection.Close();
            }

            //  CLEAN UP
            dataAdapter = null;
            SQLDBCommand = null;
            SQLDBConnection = null;

            //  RETURN
            return dataTable;
        }

        /// <summary>
        /// A p_EntryNoFrom of 0 means a normal run after the stream's LastToEntryNo. A positive
        /// value re-exports a range (see the sorting-key branch).
        /// </summary>
        public static SQLQuery BuildQueryDatastream(CISDataStream d,CISExportLine line,int p_EntryNoFrom, ILogger logger)
        {
            SQLQuery query = new SQLQuery(logger);
            query._IsMainQuery = true;

            // Populate the structure recursively        
            BuildQueryLine(line,query,p_EntryNoFrom,logger);

            return query;
        }
        /// <summary>
        /// Each call writes only into the query it receives. Sub-lines are built into their own
        /// child queries.
        /// </summary>
        static private void BuildQueryLine(CISExportLine currentLine, SQLQuery query, int p_EntryNoFrom,ILogger logger) {
            
            logger.LogDebug($"Build query line, line no {currentLine.LineNo} for datastream {currentLine.DataStream}, table {currentLine.DataStream.regnskab}${currentLine.SQLTableName} with currentline.alias = {currentLine.Alias} and start entry no. from {p_EntryNoFrom}");

            query._XmlElement = currentLine.XMLTableName;
            query._XmlRoot = currentLine.XMLRootName;

            // Tilføj fra tabellen (eller det nødvendige til join)
            if (currentLine.RelatesToLineNo==0) query.AddFromTable("[" + currentLine.DataStream.regnskab + "$" + currentLine.SQLTableName + "] AS " + currentLine.Alias);
            else query.AddFromTable("[" + currentLine.parentLine.DataStream.regnskab + "$" + currentLine.parentLine.SQLTableName + "] AS " + currentLine.parentLine.Alias + currentLine.LineNo);
            
            // Alle kolonner med skal med i  XML'en.
            // Place the comma in front to allow for the first field, no trailing comma and make it easer to remove fields
            foreach (CISExportField currentField in currentLine.fields.Where(x => x.ExportToXml == 1))
            {
                // Turns a stored 0-based number into a label. "Open,Released" gives "case when
                // A.[Status] = '0' then 'Open' when A.[Status] = '1' then 'Released' end". Numbers
                // beyond the list yield NULL, and quotes inside labels are doubled.
                if (!currentField.XmlOptionValues.Equals("")) {
                    string[] options = currentField.XmlOptionValues.Split(',');
                    string optValue = "case";
                    int optInt = 0;
                    foreach(string optStr in options) {
                        optValue += " when " + currentLine.Alias + ".[" + currentField.SqlFieldName + "] = '" + optInt++ + "' then '" + optStr.Replace("'", "''") + "'";
                    }
                    // Spaces and parentheses are removed from the output name, so "Posting Date
                    // (Local)" becomes PostingDateLocal. ORDER BY and SetEntryNoField use the same
                    // stripped name.
                    optValue += " end AS " + currentField.XmlFieldName.Replace(" ", string.Empty).Replace("(",string.Empty).Replace(")",string.Empty);
                    query.AddSelectField(optValue);
                } else {
                    query.AddSelectField(currentLine.Alias + ".[" + currentField.SqlFieldName + "] AS " + currentField.XmlFieldName.Replace(" ", string.Empty).Replace("(",string.Empty).Replace(")",string.Empty));
                }

                // Definer orderby for enkelt relaterede hovedlinjer
                if (currentField.SortingKey == 1)
                {
                    // Sorting keys order only the top-level query. On sub-lines this branch adds
                    // nothing.
                    if (currentLine.RelatesToLineNo == 0) { 
                        
                        query.AddOrderBy(currentField.XmlFieldName.Replace(" ", string.Empty).Replace("(",string.Empty).Replace(")",string.Empty));
                        // Er sorteringsfeltet til entry o.
                        if ((currentLine.DataStream.Type == 1) && (query.SetEntryNoField(currentField.XmlFieldName.Replace(" ", string.Empty).Replace("(", string.Empty).Replace(")", string.Empty))))
                        {
                            // Hvis det er første gang, kan vi nøjes med at queriefeltet er større end dets seneste export
                            if (p_EntryNoFrom == 0) {
                                // With p_EntryNoFrom 0 and LastToEntryNo 500, the clause is ">
                                // 500". With a start of 100, it becomes "<= 500 AND >= 100". This
                                // runs only for stream Type 1 when SetEntryNoField returns true.
                                query.AddWhereClause(currentLine.Alias + ".[" + currentField.SqlFieldName + "] > " + currentLine.DataStream.LastToEntryNo);
                            } else
                            {
                                // Eksporter fra den givne start til det forudbestemte slut.
                                query.AddWhereClause(currentLine.Alias + ".[" + currentField.SqlFieldName + "] <= " + currentLine.DataStream.LastToEntryNo + " AND " + currentLine.Alias + ".[" + currentField.SqlFieldName + "] >= " + p_EntryNoFrom);
                            }
                        }
                    }
                }
            }

            // definerer join til sublinjer
            if (currentLine.RelatesToLineNo > 0) { 
                // Each primary-key field of the parent ties the copy back to the parent alias, for
                // example Header.[No_] = Header20.[No_].
                foreach(CISExportField currentField in currentLine.parentLine.fields.Where(x => x.PrimaryKey == 1)) {
                    query.AddWhereClause(currentLine.parentLine.Alias + ".[" + currentField.SqlFieldName + "] = " + currentLine.parentLine.Alias + currentLine.LineNo + ".[" + currentField.SqlFieldName + "]");
                }
            }

            // Definer filtre for type 0 (faste = )
            foreach (CISExportLineFilter currentFilter in currentLine.filters.Where(x => x.Type == 0))
            {
                // Single quotes in the value are doubled. A null Value produces the literal ''.
                query.AddWhereClause(currentLine.Alias + ".[" + currentFilter.SqlFieldName + "] = '" + currentFilter.Value?.Replace("'", "''") + "'");
            }
            // Definer filtre for type 1 (NAV Query)
            foreach (CISExportLineFilter currentFilter in currentLine.filters.Where(x => x.Type == 1))
            {
                // NavisionFilter converts the NAV-style Value into a WHERE fragment for this
                // column.
                query.AddWhereClause(NavFilter2SqlFilter(currentLine.Alias + ".[" + currentFilter.SqlFieldName + "]", currentFilter.Value));
            }

            // Definer filtre for type 2 (inner join)
            int c = 0;
            string str = "";
            // All type-2 filters form a single LEFT JOIN of this line's table onto the parent
            // copy. The first filter opens the ON clause and later ones add AND conditions. When
            // there are none, str stays empty and no join is added.
            foreach (CISExportLineFilter currentFilter in currentLine.filters.Where(x => x.Type==2)) {
                c++;
                if (c == 1) {
                    str = "LEFT JOIN [" + currentLine.DataStream.regnskab + "$" + currentLine.SQLTableName + "] AS " + currentLine.Alias + " ON (" + currentLine.Alias + ".[" + currentFilter.SqlFieldName + "] = " + currentLine.parentLine.Alias + currentLine.LineNo + ".[" + currentFilter.SqlRelationToFieldName + "])";
                } else
                {
                    str += " AND (" + currentLine.Alias + ".[" + currentFilter.SqlFieldName + "] = " + currentLine.parentLine.Alias + currentLine.LineNo + ".[" + currentFilter.SqlRelationToFieldName + "])";
                }
            }
            if (!str.Equals("")) query.AddJoin(str);

            // Rekursivt bygge op med denne.
            foreach (CISExportLine currentSubLine in currentLine.subLines)
            {
                // The child query is attached before it is filled, and it uses the same
                // p_EntryNoFrom.
                SQLQuery subquery = new SQLQuery(logger);
                query.AddSubQuery(subquery);
                BuildQueryLine(currentSubLine,subquery,p_EntryNoFrom, logger);
            }

        }

        /// <summary>
        /// Tokenize has to run before GetSqlString. A new filter object is created for every call.
        /// </summary>
        static private string NavFilter2SqlFilter(string sqlCol, string navFilter) {
            NavisionFilter filter = new NavisionFilter(navFilter);
            filter.Tokenize();
            return filter.GetSqlString(sqlCol);
        }
    }
}
