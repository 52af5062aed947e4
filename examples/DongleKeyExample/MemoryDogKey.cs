using System;
using System.Data;
using ZenroVia;

namespace DongleKeyExample
{
    /// <summary>
    /// The key-holding side of INuDogKey for this example: a dongle whose memory, clusters,
    /// sectors and strings live in this process. Clients reach it only through a proxy.
    /// </summary>
    public class MemoryDogKey : INuDogKey
    {
        readonly byte[] memory = new byte[1024];
        readonly byte[] clusters = new byte[16 * 64];
        readonly byte[] sectors = new byte[16 * 512];
        byte[] password = new byte[0];
        byte[] vs = new byte[0], ps = new byte[0];
        bool open;

        public MemoryDogKey(byte[] password) { this.password = password; }

        /// <summary>
        /// A null array counts as equal to an empty one, because both are replaced by an empty
        /// array before the Base64 comparison.
        /// </summary>
        static bool Same(byte[] a, byte[] b) => Convert.ToBase64String(a ?? new byte[0]) == Convert.ToBase64String(b ?? new byte[0]);

        static int Copy(byte[] from, int fromIndex, byte[] to, int toIndex, int count)
        {
            // Returns -1 instead of throwing when either range runs past the end of its array.
            // Otherwise it returns the number of bytes copied.
            if (fromIndex < 0 || toIndex < 0 || fromIndex + count > from.Length || toIndex + count > to.Length) return -1;
            Array.Copy(from, fromIndex, to, toIndex, count);
            return count;
        }

        /// <summary>
        /// The assignment both stores and returns the result, so a failed detect also closes the
        /// key.
        /// </summary>
        public override bool fx_DetectKey(byte[] strPassWord) => open = Same(strPassWord, password);

        /// <summary>
        /// The caller's buffer length sets how many bytes are read. For example, 16 bytes at
        /// address 1016 would reach 1032, past the 1024-byte memory, so the call returns -1.
        /// </summary>
        public override int fx_KeyRead(ref byte[] strRead, int address) => open ? Copy(memory, address, strRead, 0, strRead.Length) : -1;

        public override int fx_KeyWrite(byte[] strWrite, int address) => open ? Copy(strWrite, 0, memory, address, strWrite.Length) : -1;

        public override int fx_ChangeKey(byte[] strOldPassWord, byte[] strNewPassWord)
        {
            // Works whether the key is open or not; only the old password has to match.
            if (!Same(strOldPassWord, password)) return -1;
            password = strNewPassWord;
            return 0;
        }

        public override void fx_CloseKey() => open = false;

        public override int fx_ReadCluster(ref byte[] cDataRead, int iCluster)
        {
            if (!open) return -1;
            cDataRead = new byte[64];
            // Clusters are 64-byte slots at iCluster * 64, so cluster 15 starts at 960.
            // Out-of-range clusters return -1 and leave a zeroed buffer.
            return Copy(clusters, iCluster * 64, cDataRead, 0, 64);
        }

        public override int fx_WriteCluster(byte[] cDataWrite, int iCluster) => open ? Copy(cDataWrite, 0, clusters, iCluster * 64, Math.Min(64, cDataWrite.Length)) : -1;

        public override int fx_KeyType() => 1;

        public override bool fx_ReadSector(ref byte[] cDataRead, int iSector)
        {
            // The buffer is replaced even when the read fails, so the caller always gets 512
            // bytes, all zero on failure.
            cDataRead = new byte[512];
            return open && Copy(sectors, iSector * 512, cDataRead, 0, 512) == 512;
        }

        public override bool fx_WriteSector(byte[] cDataWrite, int iSector) => open && Copy(cDataWrite, 0, sectors, iSector * 512, Math.Min(512, cDataWrite.Length)) >= 0;

        public override bool fx_GetString(ref byte[] VS, ref byte[] PS)
        {
            if (!open) return false;
            // The stored arrays themselves are handed out, so a caller that modifies them changes
            // the key's strings.
            VS = vs;
            PS = ps;
            return true;
        }

        public override bool fx_SetString(byte[] VS, byte[] PS)
        {
            if (!open) return false;
            vs = VS;
            ps = PS;
            return true;
        }

        // The in-memory key holds no database.
        public override int Db_ExecNonQuery(string sql, string json) => -1;

        public override DataTable Db_QueryData(string sql, string json) => new DataTable();
    }
}
