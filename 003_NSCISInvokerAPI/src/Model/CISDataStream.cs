/*
 * Entity classes that describe a data export: a stream row, its tree of lines, each line's fields
 * and filters, a setup row and a per-run log row. Each property maps to a named column through
 * attributes, and the [NotMapped] members are links that callers fill in memory. SQLHelper reads
 * the assembled tree to build SQL.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NS_CIS_Invoker_API.Model
{
    public class CISDataStream
    {
        /// <summary>
        /// The line list and regnskab are not database columns. regnskab defaults to empty, and
        /// SQLHelper puts it in front of each table name followed by a $.
        /// </summary>
        [NotMapped]
        public List<CISExportLine> lines;
        [NotMapped]
        public string regnskab;

        [Key]
        [Required]
        [Column("Code")]
        public string Code { get; set; } = string.Empty;

        [Column("Description")]
        public string? Description { get; set; }

        /// <summary>
        /// SQLHelper applies entry-number range filtering only when Type is 1.
        /// </summary>
        [Required]
        [Column("Type")]
        public int Type { get; set; }

        [Column("Active")]
        public byte Active { get; set; }

        [Column("Last Export Status")]
        public int LastExportStatus { get; set; }

        [Column("Last Export Error Description")]
        public string LastExportErrorDescription { get; set; }

        [Column("Last No_ of Rows Exported")]
        public int? LastNoOfRowsExported { get; set; }

        [Column("Last Export Date")]
        public DateTime? LastExportDate { get; set; }

        [Column("Last Check Sum")]
        public string? LastCheckSum { get; set; }

        [Column("Alias Type")]
        public string? AliasType { get; set; }

        [Column("Alias Value")]
        public string? AliasValue { get; set; }

        /// <summary>
        /// SQLHelper compares the sorting-key column against this value: rows above it on a normal
        /// run, and rows up to it when a start entry number is given.
        /// </summary>
        [Column("Last To Entry No_")]
        public int? LastToEntryNo { get; set; }

        [Column("Last Export Time")]
        public DateTime? LastExportTime { get; set; }

        [Column("Last XML Schema Date Time")]
        public DateTime? LastXMLSchemaDateTime { get; set; }

        [Column("Changed since last XML Schema")]
        public byte ChangedSinceLastXMLSchema { get; set; }

        public CISDataStream()
        {
            lines = new List<CISExportLine>();
            regnskab = "";
        }

        public void AddLine(CISExportLine line)
        {
            lines.Add(line);
        }
    }
}
