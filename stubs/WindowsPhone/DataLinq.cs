// Stand-in for System.Data.Linq, the phone's LINQ to SQL over its database engine, which can't be
// had here. The database is a plain XML file in isolated storage, one element a row.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Xml.Linq;

namespace System.Data.Linq.Mapping
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ColumnAttribute : Attribute
    {
        public bool IsPrimaryKey { get; set; }
        public bool IsDbGenerated { get; set; }
    }
}

namespace System.Data.Linq
{
    using System.Data.Linq.Mapping;

    public class DataContext
    {
        private readonly string path;
        private readonly List<ITable> tables = new List<ITable>();

        public DataContext(string connectionString)
        {
            path = connectionString.Substring(connectionString.IndexOf("isostore:") + "isostore:".Length).Trim().TrimStart('/');
            XElement root = null;
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A missing file leaves every table empty in this stub, whereas the phone's LINQ
                // to SQL needs CreateDatabase first and fails a query on a database that does not
                // exist.
                if (store.FileExists(path))
                {
                    using (Stream input = store.OpenFile(path, FileMode.Open, FileAccess.Read))
                    {
                        root = XElement.Load(input);
                    }
                }
            }
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(Table<>))
                {
                    ITable table = (ITable)Activator.CreateInstance(field.FieldType, true);
                    table.Load(root);
                    tables.Add(table);
                    field.SetValue(this, table);
                }
            }
        }

        /// <summary>
        /// Gives new rows their generated keys, then writes every table to the file in one go.
        /// </summary>
        public void SubmitChanges()
        {
            XElement root = new XElement("Database");
            foreach (ITable table in tables)
            {
                table.Submit(root);
            }
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                string folder = Path.GetDirectoryName(path);
                if (folder != "" && !store.DirectoryExists(folder))
                {
                    store.CreateDirectory(folder);
                }
                using (Stream output = store.CreateFile(path))
                {
                    root.Save(output);
                }
            }
        }
    }

    internal interface ITable
    {
        void Load(XElement root);
        void Submit(XElement root);
    }

    public sealed class Table<T> : IQueryable<T>, ITable where T : class
    {
        private readonly List<T> rows = new List<T>();
        private readonly List<T> inserts = new List<T>();
        private readonly List<MemberInfo> columns;
        private readonly string name;

        internal Table()
        {
            TableAttribute table = typeof(T).GetCustomAttribute<TableAttribute>();
            name = table != null && table.Name != null ? table.Name : typeof(T).Name;
            columns = typeof(T).GetMembers().Where(m => m.GetCustomAttribute<ColumnAttribute>() != null).ToList();
        }

        public void InsertOnSubmit(T entity)
        {
            inserts.Add(entity);
        }

        void ITable.Load(XElement root)
        {
            if (root == null)
            {
                return;
            }
            foreach (XElement row in root.Elements(name))
            {
                T entity = (T)Activator.CreateInstance(typeof(T));
                foreach (MemberInfo column in columns)
                {
                    XElement cell = row.Element(column.Name);
                    if (cell != null)
                    {
                        Type type = TypeOf(column);
                        SetValue(column, entity, Convert.ChangeType(cell.Value, Nullable.GetUnderlyingType(type) ?? type));
                    }
                }
                rows.Add(entity);
            }
        }

        void ITable.Submit(XElement root)
        {
            foreach (MemberInfo column in columns.Where(c => c.GetCustomAttribute<ColumnAttribute>().IsDbGenerated))
            {
                int next = rows.Select(r => (int)GetValue(column, r)).DefaultIfEmpty(0).Max();
                foreach (T entity in inserts)
                {
                    SetValue(column, entity, ++next);
                }
            }
            rows.AddRange(inserts);
            inserts.Clear();
            foreach (T entity in rows)
            {
                root.Add(new XElement(name, columns.Where(c => GetValue(c, entity) != null)
                    .Select(c => new XElement(c.Name, GetValue(c, entity)))));
            }
        }

        private static Type TypeOf(MemberInfo member)
        {
            return member is PropertyInfo ? ((PropertyInfo)member).PropertyType : ((FieldInfo)member).FieldType;
        }

        private static object GetValue(MemberInfo member, T entity)
        {
            return member is PropertyInfo ? ((PropertyInfo)member).GetValue(entity) : ((FieldInfo)member).GetValue(entity);
        }

        private static void SetValue(MemberInfo member, T entity, object value)
        {
            if (member is PropertyInfo)
            {
                ((PropertyInfo)member).SetValue(entity, value);
            }
            else
            {
                ((FieldInfo)member).SetValue(entity, value);
            }
        }

        public Type ElementType { get { return typeof(T); } }

        /// <summary>
        /// Queries run as LINQ to Objects over the loaded rows. A query that calls a method LINQ to
        /// SQL cannot translate, which the real Table rejects with an exception, works here.
        /// </summary>
        public Expression Expression { get { return rows.AsQueryable().Expression; } }

        public IQueryProvider Provider { get { return rows.AsQueryable().Provider; } }

        public IEnumerator<T> GetEnumerator()
        {
            return rows.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
