/*
 * Carries an operation outcome: message, success flag, time and untyped payload.
 */
using System;

namespace Sign.Data
{
    public class ResultData
    {
        public string Message { get; set; }
        /// <summary>
        /// A new result reads as failed until Success is set.
        /// </summary>
        public bool Success { get; set; } = false;

        public DateTime Time { get; set; }

        public Object Data { get; set; }
    }
}
