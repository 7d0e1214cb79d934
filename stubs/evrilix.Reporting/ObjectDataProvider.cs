// Stand-in for evrilix.Reporting.DataProviders.ObjectDataProvider: holds the object or list a
// report is filled from. The reporting stand-in refuses before it reads it.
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
    }
}
