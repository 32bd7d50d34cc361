/*
 * Stand-in for the FreeSql ORM, which no registry here serves: an in-memory store with only the
 * members the 009 entities, their migrations and the stub servers call. Rows are kept as copies per
 * entity type; primary keys and unique [Index] attributes are enforced on insert (every [Index] must
 * name existing columns), [Column(IsIdentity)] int keys are numbered from 1, and Transaction puts
 * every table back when its action throws.
 */
using FreeSql;
using FreeSql.DataAnnotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Only a few of IFreeSql's members exist here. The library's interface also offers Update, Delete,
/// Ado and CodeFirst, among others.
/// </summary>
public interface IFreeSql
{
    ISelect<T1> Select<T1>() where T1 : class;
    IInsert<T1> Insert<T1>(T1 source) where T1 : class;
    IInsert<T1> Insert<T1>(T1[] source) where T1 : class;
    IInsert<T1> Insert<T1>(List<T1> source) where T1 : class;
    IInsertOrUpdate<T1> InsertOrUpdate<T1>() where T1 : class;
    void Transaction(Action handler);
}

namespace FreeSql
{
    public interface ISelect<T1> where T1 : class
    {
        ISelect<T1> Where(Expression<Func<T1, bool>> exp);
        List<T1> ToList();
        List<TReturn> ToList<TReturn>(Expression<Func<T1, TReturn>> select);
        T1 ToOne();
    }

    public interface IInsert<T1> where T1 : class
    {
        int ExecuteAffrows();
        List<T1> ExecuteInserted();
    }

    public interface IInsertOrUpdate<T1> where T1 : class
    {
        IInsertOrUpdate<T1> SetSource(T1 source);
        int ExecuteAffrows();
    }

    /// <summary>
    /// The in-memory database behind IFreeSql.
    /// </summary>
    public class InMemoryFreeSql : IFreeSql
    {
        private readonly object sync = new object();
        private readonly Dictionary<Type, List<object>> tables = new Dictionary<Type, List<object>>();
        private readonly Dictionary<Type, int> identities = new Dictionary<Type, int>();

        private static readonly MethodInfo cloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static T Clone<T>(T item) => (T)cloneMethod.Invoke(item, null);

        internal List<T> Rows<T>()
        {
            lock (sync)
                return tables.TryGetValue(typeof(T), out var rows) ? rows.Cast<T>().Select(Clone).ToList() : new List<T>();
        }

        public ISelect<T1> Select<T1>() where T1 : class => new Selector<T1>(this);
        public IInsert<T1> Insert<T1>(T1 source) where T1 : class => new Inserter<T1>(this, new[] { source }, false);
        public IInsert<T1> Insert<T1>(T1[] source) where T1 : class => new Inserter<T1>(this, source, false);
        public IInsert<T1> Insert<T1>(List<T1> source) where T1 : class => new Inserter<T1>(this, source.ToArray(), false);
        public IInsertOrUpdate<T1> InsertOrUpdate<T1>() where T1 : class => new Inserter<T1>(this, new T1[0], true);

        public void Transaction(Action handler)
        {
            lock (sync)
            {
                var savedTables = tables.ToDictionary(o => o.Key, o => o.Value.ToList());
                var savedIdentities = identities.ToDictionary(o => o.Key, o => o.Value);
                try
                {
                    handler();
                }
                catch
                {
                    tables.Clear();
                    foreach (var kv in savedTables) tables.Add(kv.Key, kv.Value);
                    identities.Clear();
                    foreach (var kv in savedIdentities) identities.Add(kv.Key, kv.Value);
                    throw;
                }
            }
        }

        /// <summary>
        /// The primary key (all [Column(IsPrimary)] properties) and each unique index, as lists of properties.
        /// </summary>
        private static List<PropertyInfo[]> uniqueKeys(Type type)
        {
            var props = type.GetProperties();
            var keys = new List<PropertyInfo[]>();
            var primary = props.Where(p => p.GetCustomAttribute<ColumnAttribute>()?.IsPrimary == true).ToArray();
            if (primary.Length > 0) keys.Add(primary);
            foreach (var index in type.GetCustomAttributes<IndexAttribute>())
            {
                // Like a table sync, an index on a column the entity lacks is refused.
                var fields = index.Fields.Split(',').Select(f => type.GetProperty(f.Trim().Split(' ')[0])
                    ?? throw new InvalidOperationException($"Index {index.Name} names no column {f} of {type.Name}")).ToArray();
                if (index.IsUnique) keys.Add(fields);
            }
            return keys;
        }

        private static string keyText(object row, PropertyInfo[] key) => string.Join("\u0001", key.Select(p => Convert.ToString(p.GetValue(row))));

        internal int Insert<T>(T[] items, bool replace)
        {
            lock (sync)
            {
                if (!tables.TryGetValue(typeof(T), out var rows)) tables.Add(typeof(T), rows = new List<object>());
                var keys = uniqueKeys(typeof(T));
                var identity = typeof(T).GetProperties().FirstOrDefault(p => p.GetCustomAttribute<ColumnAttribute>()?.IsIdentity == true);
                var pending = rows.ToList();
                foreach (var item in items)
                {
                    // FreeSql's InsertOrUpdate matches existing rows by primary key. This stub
                    // matches on keys[0], which is the first unique index when the entity has no
                    // primary key.
                    if (replace && keys.Count > 0)
                        pending.RemoveAll(o => keyText(o, keys[0]) == keyText(item, keys[0]));
                    foreach (var key in keys.Where(k => identity == null || !k.Contains(identity)))
                    {
                        if (pending.Any(o => keyText(o, key) == keyText(item, key)))
                            throw new InvalidOperationException($"Duplicate key ({string.Join(",", key.Select(p => p.Name))}) = ({keyText(item, key).Replace('\u0001', ',')}) in {typeof(T).Name}");
                    }
                    pending.Add(item);
                }
                foreach (var item in items)
                {
                    if (identity != null && !replace)
                    {
                        identities.TryGetValue(typeof(T), out var last);
                        identities[typeof(T)] = ++last;
                        identity.SetValue(item, last);
                    }
                }
                rows.Clear();
                rows.AddRange(pending.Select(o => items.Contains((T)o) ? Clone(o) : o));
                return items.Length;
            }
        }
    }

    internal class Selector<T1> : ISelect<T1> where T1 : class
    {
        private readonly InMemoryFreeSql db;
        private readonly List<Func<T1, bool>> wheres = new List<Func<T1, bool>>();
        internal Selector(InMemoryFreeSql db) { this.db = db; }

        public ISelect<T1> Where(Expression<Func<T1, bool>> exp)
        {
            // The expression is compiled and run over copied rows in memory, whereas FreeSql
            // translates it into SQL that the database executes.
            wheres.Add(exp.Compile());
            return this;
        }
        public List<T1> ToList() => db.Rows<T1>().Where(o => wheres.All(w => w(o))).ToList();
        public List<TReturn> ToList<TReturn>(Expression<Func<T1, TReturn>> select) => ToList().Select(select.Compile()).ToList();
        public T1 ToOne() => ToList().FirstOrDefault();
    }

    internal class Inserter<T1> : IInsert<T1>, IInsertOrUpdate<T1> where T1 : class
    {
        private readonly InMemoryFreeSql db;
        private T1[] items;
        private readonly bool replace;
        internal Inserter(InMemoryFreeSql db, T1[] items, bool replace) { this.db = db; this.items = items; this.replace = replace; }

        public IInsertOrUpdate<T1> SetSource(T1 source)
        {
            items = items.Concat(new[] { source }).ToArray();
            return this;
        }
        public int ExecuteAffrows() => db.Insert(items, replace);
        public List<T1> ExecuteInserted()
        {
            db.Insert(items, replace);
            return items.Select(InMemoryFreeSql.Clone).ToList();
        }
    }
}

namespace FreeSql.DataAnnotations
{
    /// <summary>
    /// Only four of the library's column settings exist here. Others, such as Name or DbType, are
    /// absent.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public bool IsPrimary { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsNullable { get; set; }
        public int StringLength { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IndexAttribute : Attribute
    {
        public IndexAttribute(string name, string fields, bool isUnique = false)
        {
            Name = name;
            Fields = fields;
            IsUnique = isUnique;
        }
        public string Name { get; }
        public string Fields { get; }
        public bool IsUnique { get; }
    }
}
