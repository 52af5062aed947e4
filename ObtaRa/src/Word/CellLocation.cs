/*
 * Table, row and column indexes of a cell; the constructor sets all three to one value, -1 by
 * default.
 */
namespace ObtaRa.Word
{
    /// <summary>
    /// 坐标结构
    /// </summary>
    internal struct CellLocation
    {
        public int TableIndex;
        public int RowIndex;
        public int ColumnIndex;

        public CellLocation(int initValue = -1)
        {
            ColumnIndex = RowIndex = TableIndex = initValue;
        }
    }
}
