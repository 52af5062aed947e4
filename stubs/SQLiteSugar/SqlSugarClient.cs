// Stand-in for SQLiteSugar (not served by any registry): a small ORM over Mono.Data.Sqlite with only
// what SQLiteDbMgr calls. Table and column names come from the entity's TableAttribute and
// ColumnAttribute, found by name (a class without TableAttribute is its own table or view); values
// always go as parameters; where-expressions are member == value comparisons joined with &&.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Mono.Data.Sqlite;

namespace SQLiteSugar
{
    public class SqlSugarClient : IDisposable
    {
        readonly SqliteConnection connection;

        public SqlSugarClient(string connectionString)
        {
            // "DataSource=file" as SQLiteSugar takes it; Mono.Data.Sqlite wants "Data Source"
            connection = new SqliteConnection(connectionString.Replace("DataSource=", "Data Source="));
            connection.Open();
        }

        public bool IsEnableLogEvent { get; set; }
        public int CommandTimeOut { get; set; } = 30;

        internal SqliteCommand Command(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = CommandTimeOut;
            foreach (var p in parameters) cmd.Parameters.Add(new SqliteParameter("@" + p.Key, p.Value ?? DBNull.Value));
            return cmd;
        }

        internal DataTable Query(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            using (var cmd = Command(sql, parameters))
            using (var reader = cmd.ExecuteReader())
            {
                var table = new DataTable("Table");
                table.Load(reader);
                return table;
            }
        }

        internal int Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters)
        {
            using (var cmd = Command(sql, parameters)) return cmd.ExecuteNonQuery();
        }

        /// <summary>Inserts the entity's columns; returns the number of rows inserted.</summary>
        public object Insert<T>(T entity, bool isIdentity = true) where T : class
        {
            var columns = Mapping.Columns(typeof(T)).ToList();
            string sql = "INSERT INTO " + Mapping.Table(typeof(T)) + " (" + string.Join(",", columns.Select(c => c.Name)) +
                ") VALUES (" + string.Join(",", columns.Select(c => "@" + c.Name)) + ")";
            return Execute(sql, columns.Select(c => new KeyValuePair<string, object>(c.Name, c.Property.GetValue(entity, null))));
        }

        /// <summary>Sets the columns named by the anonymous object's properties on the rows the expression selects.</summary>
        public bool Update<T>(object columns, Expression<Func<T, bool>> whereExpression) where T : class
        {
            var values = columns.GetType().GetProperties().Select(p => new KeyValuePair<string, object>("set_" + p.Name, p.GetValue(columns, null))).ToList();
            var where = Mapping.Where(whereExpression);
            string sql = "UPDATE " + Mapping.Table(typeof(T)) + " SET " + string.Join(",", values.Select(v => v.Key.Substring(4) + "=@" + v.Key)) + " WHERE " + where.Key;
            return Execute(sql, values.Concat(where.Value)) > 0;
        }

        public Queryable<T> Queryable<T>() where T : class, new() => new Queryable<T>(this);

        /// <summary>Deletes the rows with these primary keys.</summary>
        public bool Delete<T, TKey>(TKey[] primaryKeys) where T : class
        {
            var keys = primaryKeys.Select((k, i) => new KeyValuePair<string, object>("k" + i, k)).ToList();
            if (keys.Count == 0) return false;
            string sql = "DELETE FROM " + Mapping.Table(typeof(T)) + " WHERE " + Mapping.PrimaryKey(typeof(T)) + " IN (" + string.Join(",", keys.Select(k => "@" + k.Key)) + ")";
            return Execute(sql, keys) > 0;
        }

        public Sqlable Sqlable() => new Sqlable(this);

        public void Dispose() => connection.Dispose();
    }

    public class Queryable<T> where T : class, new()
    {
        readonly SqlSugarClient client;
        readonly List<string> conditions = new List<string>();
        readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();

        internal Queryable(SqlSugarClient client) { this.client = client; }

        public Queryable<T> Where(Expression<Func<T, bool>> expression)
        {
            var where = Mapping.Where(expression, "q" + parameters.Count + "_");
            conditions.Add(where.Key);
            parameters.AddRange(where.Value);
            return this;
        }

        public T InSingle(object primaryKey)
        {
            conditions.Add(Mapping.PrimaryKey(typeof(T)) + "=@pk");
            parameters.Add(new KeyValuePair<string, object>("pk", primaryKey));
            return SingleOrDefault();
        }

        public T SingleOrDefault()
        {
            string sql = "SELECT * FROM " + Mapping.Table(typeof(T)) + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "");
            var table = client.Query(sql, parameters);
            if (table.Rows.Count > 1) throw new InvalidOperationException("Sequence contains more than one element");
            return table.Rows.Count == 0 ? null : Mapping.ToEntity<T>(table.Rows[0]);
        }
    }

    /// <summary>A hand-written query over one table: SELECT fields FROM table alias WHERE conditions OrderBy.</summary>
    public class Sqlable
    {
        readonly SqlSugarClient client;
        readonly List<string> conditions = new List<string>();
        string from;

        internal Sqlable(SqlSugarClient client) { this.client = client; }

        /// <summary>The ORDER BY clause, as written ("order by ...").</summary>
        public string OrderBy { get; set; } = "";

        public Sqlable From<T>(string shortName)
        {
            from = Mapping.Table(typeof(T)) + " " + shortName;
            return this;
        }

        /// <summary>Adds a condition to this query (and returns it).</summary>
        public Sqlable Where(string where)
        {
            conditions.Add("(" + where + ")");
            return this;
        }

        public DataTable SelectToDataTable(string fields, Dictionary<string, object> parameters)
        {
            string sql = "SELECT " + fields + " FROM " + from + (conditions.Count > 0 ? " WHERE " + string.Join(" AND ", conditions) : "") + " " + OrderBy;
            return client.Query(sql, parameters ?? new Dictionary<string, object>());
        }
    }

    internal static class Mapping
    {
        public class Column
        {
            public string Name;
            public bool IsPrimaryKey;
            public PropertyInfo Property;
        }

        static Attribute Named(MemberInfo member, string name) => member.GetCustomAttributes(true).OfType<Attribute>().FirstOrDefault(a => a.GetType().Name == name);

        static object Value(Attribute attribute, string property) => attribute.GetType().GetProperty(property)?.GetValue(attribute, null);

        public static string Table(Type type)
        {
            var table = Named(type, "TableAttribute");
            string name = table == null ? null : Value(table, "Name") as string;
            return string.IsNullOrEmpty(name) ? type.Name : name;
        }

        public static IEnumerable<Column> Columns(Type type) =>
            from p in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
            let c = Named(p, "ColumnAttribute")
            where c != null
            let name = Value(c, "Name") as string
            select new Column { Name = string.IsNullOrEmpty(name) ? p.Name : name, IsPrimaryKey = Value(c, "IsPrimaryKey") as bool? ?? false, Property = p };

        public static string PrimaryKey(Type type) => Columns(type).First(c => c.IsPrimaryKey).Name;

        public static T ToEntity<T>(DataRow row) where T : new()
        {
            var entity = new T();
            foreach (var p in typeof(T).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                var c = Columns(typeof(T)).FirstOrDefault(x => x.Property.Name == p.Name);
                string name = c?.Name ?? p.Name;
                if (!row.Table.Columns.Contains(name) || row[name] == DBNull.Value) continue;
                p.SetValue(entity, Convert.ChangeType(row[name], p.PropertyType), null);
            }
            return entity;
        }

        /// <summary>SQL and parameters for member == value comparisons joined with &&.</summary>
        public static KeyValuePair<string, List<KeyValuePair<string, object>>> Where<T>(Expression<Func<T, bool>> expression, string prefix = "w")
        {
            var parameters = new List<KeyValuePair<string, object>>();
            string Sql(Expression e)
            {
                var b = (BinaryExpression)e;
                if (b.NodeType == ExpressionType.AndAlso) return "(" + Sql(b.Left) + " AND " + Sql(b.Right) + ")";
                if (b.NodeType != ExpressionType.Equal) throw new NotSupportedException("Only == and && are supported: " + e);
                var member = (b.Left as MemberExpression)?.Expression is ParameterExpression ? (MemberExpression)b.Left : (MemberExpression)b.Right;
                var other = member == b.Left ? b.Right : b.Left;
                var column = Columns(typeof(T)).FirstOrDefault(c => c.Property.Name == member.Member.Name)?.Name ?? member.Member.Name;
                string name = prefix + parameters.Count;
                parameters.Add(new KeyValuePair<string, object>(name, Expression.Lambda(other).Compile().DynamicInvoke()));
                return column + "=@" + name;
            }
            return new KeyValuePair<string, List<KeyValuePair<string, object>>>(Sql(expression.Body), parameters);
        }
    }
}
