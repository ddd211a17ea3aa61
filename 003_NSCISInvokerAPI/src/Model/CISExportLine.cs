/*
 * A node in a data stream's line tree. It holds the table mapping columns plus in-memory links to
 * the stream, the parent line, sub-lines, fields and filters. SQLHelper walks these links
 * recursively, one SQLQuery per node.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NS_CIS_Invoker_API.Model
{
    public class CISExportLine
    {
        /// <summary>
        /// All links are set by callers. The constructor creates empty lists, and parentLine stays
        /// null until a parent is attached.
        /// </summary>
        [NotMapped]
        public CISDataStream DataStream;
        [NotMapped]
        public CISExportLine parentLine;
        [NotMapped]
        public List<CISExportLine> subLines;
        [NotMapped]
        public List<CISExportField> fields;
        [NotMapped]
        public List<CISExportLineFilter> filters;

        /// <summary>
        /// DataStreamCode and LineNo together identify a line.
        /// </summary>
        [Key]
        [Required]
        [Column("Data Stream")]
        public string DataStreamCode { get; set; }

        [Key]
        [Required]
        [Column("Line No_")]
        public int LineNo { get; set; }

        [Required]
        [Column("Table No_")]
        public int TableNo { get; set; }

        [Column("Indentation")]
        public int Indentation { get; set; }

        /// <summary>
        /// A value of 0 marks a top-level line in SQLHelper. Any other value makes the builder read
        /// from a copy of the parent's table.
        /// </summary>
        [Column("Relates To Line No_")]
        public int? RelatesToLineNo { get; set; }

        [Column("XML Table Name")]
        public string XMLTableName { get; set; }

        [Column("XML Root Name")]
        public string XMLRootName { get; set; }

        [Column("SQL Table Name")]
        public string? SQLTableName { get; set; }

        public CISExportLine()
        {
            fields = new List<CISExportField>();
            subLines = new List<CISExportLine>();
            filters = new List<CISExportLineFilter>();
            parentLine = null;
        }

        public void AddField(CISExportField field)
        {
            fields.Add(field);
        }

        public void AddSubLine(CISExportLine line)
        {
            subLines.Add(line);
        }

        public void AddFilter(CISExportLineFilter filter)
        {
            filters.Add(filter);
        }

        public string Key { get { return DataStreamCode + "-" + LineNo; } }

        /// <summary>
        /// A null RelatesToLineNo concatenates as empty, giving "SALES-".
        /// </summary>
        public string KeyRelatesTo { get { return DataStreamCode + "-" + RelatesToLineNo; } }

        /// <summary>
        /// SQLHelper uses the XML table name as the SQL alias. A child line uses its parent's alias
        /// with its own LineNo appended.
        /// </summary>
        public string Alias { get { return XMLTableName; } }
    }
}
