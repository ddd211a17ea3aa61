/*
 * Restricts the rows of one line. Type 0 compares against the fixed Value, Type 1 treats Value as
 * a NAV filter expression, and Type 2 joins SqlFieldName to the parent copy's
 * SqlRelationToFieldName.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace NS_CIS_Invoker_API.Model
{
    public class CISExportLineFilter
    {
        [Column("Data Stream")]
        public string DataStream { get; set; }
        [Column("Line No_")]
        public int LineNo { get; set; }
        [Column("Table No_")]
        public int TableNo { get; set; }
        [Column("Relation To Line No_")]
        public int RelationToLineNo { get; set; }
        [Column("Field No_")]
        public int FieldNo { get; set; }
        [Column("Type")]
        public int Type { get; set; }
        [Column("Value")]
        public string Value { get; set; }
        [Column("SQL Field Name")]
        public string SqlFieldName { get; set; }
        [Column("SQL Relation To Field Name")]
        public string SqlRelationToFieldName { get; set; }

        /// <summary>
        /// For example, "SALES", 10, 36, 0 and 3 give "SALES-10-36-0-3".
        /// </summary>
        public string Key
        {
            get { return DataStream + "-" + LineNo + "-" + TableNo + "-" + RelationToLineNo + "-" + FieldNo; }
        }
    }
}
