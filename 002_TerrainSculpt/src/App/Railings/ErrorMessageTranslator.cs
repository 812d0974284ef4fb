/*
 * Turns an exception into a user-facing message: licence exceptions pass through unchanged, and
 * other messages are matched case-insensitively.
 */
using System;
using TerrainSculpt;
using Localization;
namespace App.Railings;
static class ErrorMessageTranslator
{
internal static string TranslateMessage(Exception c, string m)
{
string n = c.Message;
if (c is LicenceGuard.LicenceException) return n;
if (n.Contains(Messages.JB(), StringComparison.OrdinalIgnoreCase)) return Messages.Jb();
if (m == Messages.BU() && n.Contains(Messages.JC(), StringComparison.OrdinalIgnoreCase)) return Messages.Jc();
// Adds an explanation after the original text instead of replacing it.
if (n.Contains(Messages.JD(), StringComparison.OrdinalIgnoreCase) && n.Contains(Messages.Jd(), StringComparison.OrdinalIgnoreCase) && !n.Contains(Messages.JE(), StringComparison.OrdinalIgnoreCase)) return n + Messages.Je();
return n;
}
}
