/*
 * Serializable record pairing a file's name and relative path with its bytes.
 */
using System;

namespace AppUpdateLib
{
    [Serializable]
    class FileBagData
    {
        public string FileName { get; set; }
        public string RelativePath { get; set; }
        public byte[] Data { get; set; }
    }
}
