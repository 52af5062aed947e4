using System;
namespace ObtaRa.DB.Data
{
    /// <summary>
    /// The table an entity is stored in.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    sealed class TableAttribute : System.Attribute
    {
        public TableAttribute(string tableName)
        {
            Name = tableName;
        }
        public string Name { get; set; }
    }
}
