/*
 * Reply types exchanged with the update server as JSON. CheckNewVersion deserializes a
 * LastVersonCommandResult, whose VersonData describes one published package, and the public
 * overload copies its flags into a plain CommandResult.
 */
using System;

namespace AppUpdateLib
{
    public class CommandResult
    {
        public bool Success { get; set; }
        public string Message { get; set; }

        public DateTime Time { get; set; }

        public bool HaveNewVersion { get; set; }

        public string NewVersion {get;set;}

        public bool UpdateImmediately { get; set; }

    }

    public class LastVersonCommandResult:CommandResult
    {
        public VersonData Version {get;set;}       
    }

    public class VersonData
    {
        public string ApplicationName { get; set; }
        public string VersionCode { get; set; }
        public string VersionNoteUrl { get; set; }
        /// <summary>
        /// 覆盖区域信息,多个用逗号分隔,*表示不限
        /// </summary>
        public string CoverRegions { get; set; }

        public string ClashProcess { get; set; }

        public bool UpdateImmediately { get; set; }
        public Int64 BagSize { get; set; }

        public string BagSignature { get; set; }

        public string BagUrl { get; set; }
    }
}
