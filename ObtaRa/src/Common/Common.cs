using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Sign.Common
{
    public static class Common
    {
        /// <summary>
        /// 获取程序集的GUID(GuidAttribute)
        /// </summary>
        public static string GetAssemblyGuid()
        {
            // Reads the GuidAttribute of the assembly that contains Common. The result is "" when
            // the attribute is absent.
            var attribute = (GuidAttribute)Attribute.GetCustomAttribute(typeof(Common).Assembly, typeof(GuidAttribute));
            return attribute?.Value ?? "";
        }
    }
}
