/*
 * Wraps a raw window handle so Windows Forms can use it as a dialog owner.
 */
using System;

namespace Licensing;

internal sealed class OwnerWindow : System.Windows.Forms.IWin32Window
{
    private readonly IntPtr h; public IntPtr Handle => h;
    internal OwnerWindow(IntPtr h) => this.h = h;
}
