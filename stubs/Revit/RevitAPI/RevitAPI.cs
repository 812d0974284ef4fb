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
    /// <summary>A model; modifiable only while a transaction is open on it.</summary>
    public class Document
    {
        public string Title { get; set; } = "Project1";
        public bool IsModifiable { get; internal set; }
    }

    public class Element { }

    public class ElementSet : IEnumerable<Element>
    {
        readonly List<Element> items = new();
        public void Insert(Element e) => items.Add(e);
        public int Size => items.Count;
        public IEnumerator<Element> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
