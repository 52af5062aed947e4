/*
 * Row shape for table Log_Doc, one backup copy of a document: DocPath is relative to the database
 * folder so DeleteDocInfo can resolve it, and DocKey holds the Base64 AES encryption of
 * "DocId|DocTitle" under the document password.
 */
using System;

namespace ObtaRa.DB.Data
{
    /// <summary>
    /// 文档表
    /// </summary>
    [Serializable]
    [Table("Log_Doc")]
    public class DocData
    {
        [Column("", true)]
        public string DocId { get; set; }
        [Column]
        public string DocTitle { get; set; }
        [Column]
        public string DocMemo { get; set; }
        [Column]
        public string DocPath { get; set; }
        [Column]
        public long DocSize { get; set; }
        [Column]
        public string DocSuffix { get; set; }
        [Column]
        public string DocName { get; set; }
        [Column]
        public string DocOperator { get; set; }
        [Column]
        public string DocEncrypt { get; set; }
        [Column]
        public string DocKey { get; set; }

        [Column]
        public DateTime CreateTime { get; set; }

    }
}
