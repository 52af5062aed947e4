/*
 * Attribute for properties that carries a column name and a primary-key flag, both settable
 * through constructor arguments or the public properties.
 */
using System;
namespace ObtaRa.DB.Data
{
    /// <summary>
    /// 列属性
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    sealed class ColumnAttribute : System.Attribute
    {
        /// <summary>
        /// Chains to the main constructor, giving an empty name and a non-key column.
        /// </summary>
        public ColumnAttribute():this(string.Empty,false)
        {

        }
        /// <summary>
        /// 构造
        /// </summary>
        public ColumnAttribute(string columnName, bool isPrimaryKey = false)
        {
            // Stored as given, with no check for null or empty.
            Name = columnName;
            IsPrimaryKey = isPrimaryKey;
        }
        /// <summary>
        /// 列名
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 是否主键
        /// </summary>
        public bool IsPrimaryKey { get; set; }
    }
}
