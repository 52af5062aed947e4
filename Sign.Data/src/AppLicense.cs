/*
 * Serializable licence record with users, issuers, ability, version and a NotBefore to NotAfter
 * window; it holds values and enforces nothing.
 */
using System;
using System.Collections.Generic;
namespace Sign.Data
{
    [Serializable]
    public class AppLicense
    {
        public string Users { get; set; }
        public DateTime NotBefore { get; set; }
        public DateTime NotAfter { get; set; }
        /// <summary>
        /// Starts as an empty list, so Issuers is non-null on a new instance.
        /// </summary>
        public List<string> Issuers { get; set; } = new List<string>();
        public string Ability { get; set; }
        public string Version { get; set; }
    }
}
