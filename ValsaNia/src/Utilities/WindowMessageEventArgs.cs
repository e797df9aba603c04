/*
 * Carries one raw window message to subscribers, which may set Handled.
 */
namespace ValsaNia.Utilities;

using System;

public class WindowMessageEventArgs : EventArgs
{
    public uint MessageId { get; set; }

    public nuint WParam { get; set; }

    public nint LParam { get; set; }

    public bool Handled { get; set; }
}
