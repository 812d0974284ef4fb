/*
 * Stand-in for Autodesk Revit's RevitAPI assembly. Revit is a host program and is not rebuilt:
 * this holds only the members that the TORNERA add-ins call, doing their plain work.
 */
namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { ReadOnly, Manual }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }
        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ArgumentException : System.ArgumentException
    {
        public ArgumentException(string message) : base(message) { }
    }
}

namespace Autodesk.Revit.DB
{
    /// <summary>The elements selected when a command runs; the host passes an empty set.</summary>
    public class ElementSet { }

    /// <summary>The API's item collections (FaceArray, CurveArray and the like): a list counted by Size and read by enumerating.</summary>
    public abstract class ItemArray<T> : IEnumerable<T>
    {
        internal readonly List<T> items = [];
        public int Size => items.Count;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
