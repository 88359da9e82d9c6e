// Stand-in for ServiceStack.OrmLite, which no registry here serves: a table per class and a
// column per public property over Microsoft.Data.Sqlite; Id is the autoincrement key. Values go
// as parameters; Guid as text, dictionaries and other complex values as JSON (ServiceStack.Text).
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;
using ServiceStack.Text;

namespace ServiceStack.OrmLite
{
    public interface IOrmLiteDialectProvider
    {
    }

    public class SqliteDialect : IOrmLiteDialectProvider
    {
        public static readonly IOrmLiteDialectProvider Provider = new SqliteDialect();
    }

    public class OrmLiteConnectionFactory
    {
        readonly string connectionString;

        /// <summary>
        /// This stub ignores the dialect provider and always writes SQL for SQLite, whereas OrmLite
        /// builds its SQL through the provider it is given.
        /// </summary>
        public OrmLiteConnectionFactory(string connectionString, IOrmLiteDialectProvider dialectProvider)
        {
            this.connectionString = connectionString;
        }

        public IDbConnection OpenDbConnection()
        {
            var connection = new SqliteConnection(connectionString);
            connection.Open();
            return connection;
        }

        // No named connections are registered here: every name opens the one database.
        public IDbConnection OpenDbConnection(string namedConnection) => OpenDbConnection();
    }

    public class SqlExpression<T>
    {
        internal readonly List<object> Params = new List<object>();
        internal string WhereSql = "";
        string orderBySql = "", limitSql = "";

        public SqlExpression<T> Where(Expression<Func<T, bool>> predicate)
        {
            WhereSql = " WHERE " + Visit(predicate.Body);
            return this;
        }

        public SqlExpression<T> OrderBy<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            orderBySql = " ORDER BY " + Visit(keySelector.Body);
            return this;
        }

        public SqlExpression<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> keySelector)
        {
            orderBySql = " ORDER BY " + Visit(keySelector.Body) + " DESC";
            return this;
        }

        public SqlExpression<T> Limit(int skip, int rows)
        {
            limitSql = " LIMIT " + Param(rows) + " OFFSET " + Param(skip);
            return this;
        }

        internal string SelectSql => "SELECT * FROM " + OrmLiteExtensions.Quote(typeof(T).Name) + WhereSql + orderBySql + limitSql;

        string Param(object value)
        {
            Params.Add(value);
            return "@p" + (Params.Count - 1);
        }

        // A member of the row is its column; any other sub-expression is evaluated and sent as a
        // parameter.
        string Visit(Expression e)
        {
            // Here only &&, ||, == and string Contains become SQL. A comparison such as > on a
            // column falls to the default case, where compiling throws because the row parameter
            // is unbound; OrmLite translates these operators. A comparison with null is sent as =
            // with a DBNull parameter, which matches no row, where OrmLite writes IS NULL.
            switch (e)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso:
                    return "(" + Visit(b.Left) + " AND " + Visit(b.Right) + ")";
                case BinaryExpression b when b.NodeType == ExpressionType.OrElse:
                    return "(" + Visit(b.Left) + " OR " + Visit(b.Right) + ")";
                case BinaryExpression b when b.NodeType == ExpressionType.Equal:
                    return "(" + Visit(b.Left) + " = " + Visit(b.Right) + ")";
                case MemberExpression m when m.Expression is ParameterExpression:
                    return OrmLiteExtensions.Quote(m.Member.Name);
                case MethodCallExpression c when c.Method.DeclaringType == typeof(string) && c.Method.Name == "Contains":
                    return "(" + Visit(c.Object) + " LIKE '%' || " + Visit(c.Arguments[0]) + " || '%')";
                default:
                    return Param(Expression.Lambda(e).Compile().DynamicInvoke());
            }
        }
    }

    public static class OrmLiteExtensions
    {
        internal static string Quote(string name) => "\"" + name + "\"";

        static string Table<T>() => Quote(typeof(T).Name);

        static PropertyInfo[] Columns<T>() =>
            typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanWrite).ToArray();

        static object ToDb(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Guid) return value.ToString();
            if (value.GetType().IsPrimitive || value is string || value is DateTime || value is decimal) return value;
            return JsonSerializer.SerializeToString(value, value.GetType());
        }

        static object FromDb(object value, Type type)
        {
            if (value is DBNull) return null;
            var t = Nullable.GetUnderlyingType(type) ?? type;
            if (t == typeof(Guid)) return Guid.Parse((string)value);
            if (t == typeof(DateTime)) return DateTime.Parse((string)value, CultureInfo.InvariantCulture);
            if (t.IsPrimitive || t == typeof(string) || t == typeof(decimal)) return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
            return JsonSerializer.DeserializeFromString((string)value, type);
        }

        static IDbCommand Command(IDbConnection db, string sql, IList<object> args)
        {
            var command = db.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Count; i++)
            {
                var parameter = command.CreateParameter();
                parameter.ParameterName = "@p" + i;
                parameter.Value = ToDb(args[i]);
                command.Parameters.Add(parameter);
            }
            return command;
        }

        static int Execute(IDbConnection db, string sql, params object[] args)
        {
            using (var command = Command(db, sql, args))
                return command.ExecuteNonQuery();
        }

        static long Scalar(IDbConnection db, string sql, IList<object> args)
        {
            using (var command = Command(db, sql, args))
                return (long)command.ExecuteScalar();
        }

        static List<T> Query<T>(IDbConnection db, string sql, IList<object> args) where T : new()
        {
            var rows = new List<T>();
            using (var command = Command(db, sql, args))
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    var row = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        var property = typeof(T).GetProperty(reader.GetName(i));
                        property?.SetValue(row, FromDb(reader.GetValue(i), property.PropertyType));
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        public static void CreateTable<T>(this IDbConnection db, bool overwrite = false)
        {
            if (overwrite)
                Execute(db, "DROP TABLE IF EXISTS " + Table<T>());
            // Here every column except Id is untyped, and Id is always an autoincrement key.
            // OrmLite types each column from its property and makes a key autoincrement only when
            // it is marked so.
            var columns = Columns<T>().Select(p => p.Name == "Id" ? "\"Id\" INTEGER PRIMARY KEY AUTOINCREMENT" : Quote(p.Name));
            Execute(db, "CREATE TABLE IF NOT EXISTS " + Table<T>() + " (" + string.Join(", ", columns) + ")");
        }

        public static List<T> Select<T>(this IDbConnection db) where T : new() => db.Select<T>(q => q);

        public static List<T> Select<T>(this IDbConnection db, Func<SqlExpression<T>, SqlExpression<T>> expression) where T : new()
        {
            var q = expression(new SqlExpression<T>());
            return Query<T>(db, q.SelectSql, q.Params);
        }

        public static T Single<T>(this IDbConnection db, Expression<Func<T, bool>> predicate) where T : new() =>
            db.Select<T>(q => q.Where(predicate).Limit(0, 1)).FirstOrDefault();

        /// <summary>The row whose columns equal every property of the anonymous filter.</summary>
        public static T Single<T>(this IDbConnection db, object anonType) where T : new()
        {
            var filter = anonType.GetType().GetProperties();
            var where = string.Join(" AND ", filter.Select((p, i) => Quote(p.Name) + " = @p" + i));
            return Query<T>(db, "SELECT * FROM " + Table<T>() + " WHERE " + where + " LIMIT 1",
                filter.Select(p => p.GetValue(anonType)).ToList()).FirstOrDefault();
        }

        public static T SingleById<T>(this IDbConnection db, object idValue) where T : new() => db.Single<T>(new { Id = idValue });

        public static long Count<T>(this IDbConnection db) => Scalar(db, "SELECT COUNT(*) FROM " + Table<T>(), new object[0]);

        public static long Count<T>(this IDbConnection db, Expression<Func<T, bool>> predicate)
        {
            var q = new SqlExpression<T>().Where(predicate);
            return Scalar(db, "SELECT COUNT(*) FROM " + Table<T>() + q.WhereSql, q.Params);
        }

        /// <summary>Inserts every column but Id and returns the new Id.</summary>
        public static long Insert<T>(this IDbConnection db, T obj)
        {
            // This stub always returns the new Id and has no selectIdentity argument. OrmLite
            // returns the Id only when selectIdentity is true.
            var columns = Columns<T>().Where(p => p.Name != "Id").ToList();
            var sql = "INSERT INTO " + Table<T>() + " (" + string.Join(", ", columns.Select(p => Quote(p.Name))) + ") VALUES ("
                + string.Join(", ", columns.Select((p, i) => "@p" + i)) + "); SELECT last_insert_rowid();";
            return Scalar(db, sql, columns.Select(p => p.GetValue(obj)).ToList());
        }

        /// <summary>Writes every column of the row with the object's Id; returns the rows changed.</summary>
        public static int Update<T>(this IDbConnection db, T obj)
        {
            var columns = Columns<T>().Where(p => p.Name != "Id").ToList();
            var sql = "UPDATE " + Table<T>() + " SET " + string.Join(", ", columns.Select((p, i) => Quote(p.Name) + " = @p" + i))
                + " WHERE \"Id\" = @p" + columns.Count;
            return Execute(db, sql, columns.Select(p => p.GetValue(obj)).Append(typeof(T).GetProperty("Id").GetValue(obj)).ToArray());
        }

        public static int DeleteById<T>(this IDbConnection db, object idValue) =>
            Execute(db, "DELETE FROM " + Table<T>() + " WHERE \"Id\" = @p0", idValue);

        /// <summary>Inserts an object whose Id is 0 and sets its Id, else updates its row.</summary>
        public static bool Save<T>(this IDbConnection db, T obj)
        {
            var id = typeof(T).GetProperty("Id");
            // Here an update that changes a row also returns true. OrmLite's Save returns true
            // only when it inserted a new row.
            if (Convert.ToInt64(id.GetValue(obj)) != 0)
                return db.Update(obj) > 0;
            id.SetValue(obj, Convert.ChangeType(db.Insert(obj), id.PropertyType));
            return true;
        }
    }
}
