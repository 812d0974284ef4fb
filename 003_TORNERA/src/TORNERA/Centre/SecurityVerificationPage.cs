/*
 * The Centre's "Security & Verification" tab: shows, on the tab's dark background, the result of
 * the installed package check (BinaryIntegrity) and how updates are verified before they run.
 */
using TORNERA.Shared;
namespace TORNERA.Centre;
sealed class SecurityVerificationPage : UserControl
{
    internal SecurityVerificationPage()
    {
        Dock=DockStyle.Fill; BackColor=Color.FromArgb(22,24,25);
        BinaryIntegrity.Verify(out var package);
        Controls.Add(new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,BorderStyle=BorderStyle.None,
            BackColor=BackColor,ForeColor=Color.Gainsboro,
            Text="Installed package\r\n"+package+"\r\n\r\nUpdates\r\n"+
                "The update catalogue is signed with the TORNERA suite key and checked before it is used.\r\n"+
                "Each download is checked against the SHA-256 and release evidence in the signed catalogue before it is queued."});
    }
}
