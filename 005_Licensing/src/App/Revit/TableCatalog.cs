/*
 * Both static arrays stay null until assigned, so readers must check before indexing them.
 */
namespace App.Revit
{
    internal sealed class TableCatalog
    {
        internal static string[] Names;
        internal static string[] Labels;
    }
}
