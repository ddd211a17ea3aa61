/*
 * Maps one exported column of a line: its SQL source column, its XML output name and byte flags
 * that SQLHelper tests against 1.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace NS_CIS_Invoker_API.Model
{
    public class CISExportField
    {
        /// <summary>
        /// Joins stream, line and order, so "SALES", 10 and 3 give "SALES-10-3".
        /// </summary>
        public string Key { get { return DataStream + "-" + LineNo + "-" + Order; } }

        [Column("Data Stream")]
        public string DataStream { get; set; }

        [Column("Line No_")]
        public int LineNo { get; set; }

        [Column("Table No_")]
        public int TableNo { get; set; }

        [Column("Order")]
        public int Order { get; set; }

        [Column("XML Field Name")]
        public string XmlFieldName { get; set; }

        /// <summary>
        /// Comma list whose labels replace stored values 0, 1, 2… in the generated CASE expression.
        /// </summary>
        [Column("XML Option Values")]
        public string XmlOptionValues { get; set; }

        [Column("SQL Field Name")]   
        public string SqlFieldName { get; set; }

        [Column("Sorting Key")]
        public byte SortingKey { get; set; }

        [Column("Primary Key")]
        public byte PrimaryKey { get; set; }

        [Column("Export to XML")]
        public byte ExportToXml { get; set; }

        public CISExportField()
        {
        }
    }
}
