using System;
using System.Globalization;

namespace Sign.Common
{
    public static class Time
    {
        private static readonly object idLock = new object();
        private static long lastId;

        /// <summary>
        /// 获取新的时间标识(yyyyMMddHHmmssfff)，同一毫秒内多次获取时依次加一，保证唯一
        /// </summary>
        public static string GetNewTimeId()
        {
            lock (idLock)
            {
                // yyyyMMddHHmmssfff is 17 digits, which fits in a long.
                long id = long.Parse(DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture));
                // An id in the same millisecond, or after the clock goes back, becomes the
                // previous one plus one. So ...123 requested twice gives ...123 and then ...124,
                // and ids always increase within this process.
                lastId = id > lastId ? id : lastId + 1;
                return lastId.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// 获取服务器时间，无时间服务器时返回本机时间
        /// </summary>
        /// <param name="isServerTime">是否为服务器时间</param>
        public static DateTime GetServerOrLocalTime(ref bool isServerTime)
        {
            // 未配置时间服务器
            isServerTime = false;
            // isServerTime is always false here.
            return DateTime.Now;
        }
    }
}
