using System.Text;
using Microsoft.Extensions.Logging;

namespace Talrenix.NSCISInvokerAPI.SQL
{
    /// <summary>
    /// The SELECT ... FOR XML PATH statement of one CIS export line. SQLHelper fills it line by
    /// line, and each sub-line becomes a sub-query in the select list whose rows nest as XML.
    /// </summary>
    public class SQLQuery
    {
        public bool _IsMainQuery;
        public string _XmlElement = string.Empty;
        public string _XmlRoot = string.Empty;

        private readonly ILogger _logger;
        private readonly List<string> _selectFields = new List<string>();
        private readonly List<string> _fromTables = new List<string>();
        private readonly List<string> _joins = new List<string>();
        private readonly List<string> _whereClauses = new List<string>();
        private readonly List<string> _orderBy = new List<string>();
        private readonly List<SQLQuery> _subQueries = new List<SQLQuery>();

        /// <summary>
        /// The XML name of the sorting key that carries the entry-number range, once set.
        /// </summary>
        public string? EntryNoField { get; private set; }

        public SQLQuery(ILogger logger)
        {
            _logger = logger;
        }

        public void AddFromTable(string table) { _fromTables.Add(table); }

        public void AddSelectField(string field) { _selectFields.Add(field); }

        public void AddWhereClause(string clause) { _whereClauses.Add(clause); }

        public void AddJoin(string join) { _joins.Add(join); }

        public void AddOrderBy(string field) { _orderBy.Add(field); }

        public void AddSubQuery(SQLQuery subQuery) { _subQueries.Add(subQuery); }

        /// <summary>
        /// Only the first sorting key given becomes the entry no. field; later calls return false.
        /// </summary>
        public bool SetEntryNoField(string field)
        {
            if (EntryNoField != null)
            {
                return false;
            }
            EntryNoField = field;
            _logger.LogDebug("Entry no. field = " + field);
            return true;
        }

        public string GetStatement()
        {
            var statement = new StringBuilder("SELECT ");
            statement.Append(string.Join(", ", _selectFields.Concat(_subQueries.Select(x => "(" + x.GetStatement() + ")"))));
            statement.Append(" FROM " + string.Join(", ", _fromTables));
            foreach (string join in _joins)
            {
                statement.Append(" " + join);
            }
            if (_whereClauses.Count > 0)
            {
                statement.Append(" WHERE " + string.Join(" AND ", _whereClauses));
            }
            if (_orderBy.Count > 0)
            {
                statement.Append(" ORDER BY " + string.Join(", ", _orderBy));
            }
            statement.Append(" FOR XML PATH('" + _XmlElement + "'), ROOT('" + _XmlRoot + "')");
            if (!_IsMainQuery)
            {
                // A sub-query returns the xml type, so its rows nest inside the outer row.
                statement.Append(", TYPE");
            }
            return statement.ToString();
        }
    }
}
