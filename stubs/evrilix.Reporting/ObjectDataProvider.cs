// Stand-in for evrilix.Reporting.DataProviders.ObjectDataProvider: walks an object or list by
// reflection (public properties, nested lists up to the given depth) for the stand-in renderer.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace evrilix.Reporting.DataProviders
{
    public class ObjectDataProvider
    {
        public object Source { get; }
        public int MaxDepth { get; }

        public ObjectDataProvider(object source) : this(source, 3) { }

        public ObjectDataProvider(object source, int maxDepth)
        {
            Source = source;
            MaxDepth = maxDepth;
        }

        internal static IEnumerable<object> Rows(object dataSource)
        {
            int depth = 3;
            var provider = dataSource as ObjectDataProvider;
            if (provider != null)
            {
                dataSource = provider.Source;
                depth = provider.MaxDepth;
            }
            return Flatten(dataSource, depth);
        }

        private static IEnumerable<object> Flatten(object source, int depth)
        {
            if (source == null || depth <= 0)
                yield break;
            if (source is IEnumerable list && !(source is string))
            {
                foreach (object item in list)
                    foreach (object row in Flatten(item, depth))
                        yield return row;
                yield break;
            }
            yield return source;
            foreach (PropertyInfo p in Properties(source.GetType()))
            {
                if (typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string))
                    foreach (object row in Flatten(p.GetValue(source, null), depth - 1))
                        yield return row;
            }
        }

        internal static IEnumerable<KeyValuePair<string, object>> Fields(object row)
        {
            foreach (PropertyInfo p in Properties(row.GetType()))
            {
                if (typeof(IEnumerable).IsAssignableFrom(p.PropertyType) && p.PropertyType != typeof(string))
                    continue;
                yield return new KeyValuePair<string, object>(p.Name, p.GetValue(row, null));
            }
        }

        internal static IEnumerable<string> FieldNames(object dataSource)
        {
            return Rows(dataSource).Select(r => r.GetType()).Distinct()
                .SelectMany(t => Properties(t).Select(p => t.Name + "." + p.Name));
        }

        private static IEnumerable<PropertyInfo> Properties(System.Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.GetIndexParameters().Length == 0);
        }
    }
}
