/*
 * The add-in assembly's anchor, which the self-checks name to find the folder the add-in is
 * installed in. The add-in has no application class: its manifest registers each command.
 */
namespace Velrivia.WallsExchange;

internal static class App { }
