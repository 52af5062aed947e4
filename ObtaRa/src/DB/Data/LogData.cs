/*
 * Row shape for table Log_SealLog, one entry per signing or document action: AddSignLog fills
 * every field and links LogDocId to a Log_Doc row when it saves one, while AddDocLog leaves the
 * seal fields empty.
 */
using System;

namespace ObtaRa.DB.Data
{
    /// <summary>
    /// 签名日志表
    /// </summary>
    [Serializable]
    [Table("Log_SealLog")]
    class LogData
    {
        [Column("", true)]
        public string LogId { get; set; }
        [Column]
        public string LogDocTitle { get; set; }
        [Column]
        public string LogDocMemo { get; set; }
        [Column]
        public DateTime LogTime { get; set; }
        [Column]
        public string LogDocId { get; set; }
        [Column]
        public string LogSealId { get; set; }
        [Column]
        public string LogSealConent { get; set; }
        [Column]
        public string LogCertNo { get; set; }
        [Column]
        public string LogCertSubject { get; set; }
        [Column]
        public string LogOperator { get; set; }
        [Column]
        public string LogSealUser { get; set; }
        /// <summary>
        /// Holds the Chinese action label chosen by the switch in AddSignLog or AddDocLog;
        /// GetLogInfo matches it exactly.
        /// </summary>
        [Column]
        public string LogSignType { get; set; }

        [Column]
        public DateTime CreateTime { get; set; }
    }
}
