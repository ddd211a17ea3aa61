/*
 * One log row per export run. It records the stream, the status and any error text, the row count,
 * the checksum, the date and time, the receiver and the batch job type. Its columns parallel the
 * "Last …" columns on CISDataStream.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NS_CIS_Invoker_API.Model
{
    public class CISTransactionLog
    {
        [Key]
        [Required]
        [Column("Entry No_")]
        public int EntryNo { get; set; }

        [Required]
        [Column("Data Stream")]
        public string DataStream { get; set; } = string.Empty;

        [Column("Type")]
        public int Type { get; set; }

        [Column("Export Status")]
        public int ExportStatus { get; set; }

        [Column("Export Error Description")]
        public string? ExportErrorDescription { get; set; }

        [Column("No_ of rows exported")]
        public int? NoOfRowsExported { get; set; }

        [Column("Export Date")]
        public DateTime? ExportDate { get; set; }

        [Column("Check Sum")]
        public string? CheckSum { get; set; }

        /// <summary>
        /// These two columns give the range of entry numbers that the run covered.
        /// </summary>
        [Column("From Entry No_")]
        public int? FromEntryNo { get; set; }

        [Column("To Entry No_")]
        public int? ToEntryNo { get; set; }

        [Column("Export Time")]
        public DateTime? ExportTime { get; set; }

        [Column("ReceiverId")]
        public string? ReceiverId { get; set; }

        [Column("Batch Job Type")]
        public int BatchJobType { get; set; }
    }
}
