/*
 * Abstract contract with no state or code of its own: subclasses supply every operation, covering
 * password checks, addressed reads and writes by address, cluster and sector, a paired string get
 * and set, a close call, and two SQL calls that also take a json string.
 */
using System;
using System.Data;

namespace ZenroVia
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets callers in another application domain use an instance
    /// through a proxy instead of a copy.
    /// </summary>
    public abstract class INuDogKey : MarshalByRefObject
    {
        public abstract bool fx_DetectKey(byte[] strPassWord);

        /// <summary>
        /// Because the buffer is passed by ref, an implementation may hand the caller back a
        /// different array.
        /// </summary>
        public abstract int fx_KeyRead(ref byte[] strRead, int address);

        public abstract int fx_KeyWrite(byte[] strWrite, int address);

        public abstract int fx_ChangeKey(byte[] strOldPassWord, byte[] strNewPassWord);

        public abstract void fx_CloseKey();

        public abstract int fx_ReadCluster(ref byte[] cDataRead, int iCluster);

        public abstract int fx_WriteCluster(byte[] cDataWrite, int iCluster);

        public abstract int fx_KeyType();

        public abstract bool fx_ReadSector(ref byte[] cDataRead, int iSector);

        public abstract bool fx_WriteSector(byte[] cDataWrite, int iSector);

        public abstract bool fx_GetString(ref byte[] VS, ref byte[] PS);

        public abstract bool fx_SetString(byte[] VS, byte[] PS);

        public abstract int Db_ExecNonQuery(string sql, string json);

        public abstract DataTable Db_QueryData(string sql, string json);
    }

}
