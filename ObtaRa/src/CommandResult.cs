/*
 * Carries an operation's outcome: a success flag, an optional value and a message. A new instance
 * starts as failed, with a null value, an empty message and the current local time.
 */
using System;

namespace ObtaRa
{
    /// <summary>
    /// 执行结果定义
    /// </summary>
    public class CommandResult
    {
        public CommandResult()
        {
            Success = false;
            Value = null;
            Message = "";
            Time = DateTime.Now;
        }

        public bool Success { get; set; }
        public object Value { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; set; }
    }
}
