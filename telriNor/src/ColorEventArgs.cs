/*
 * Event data carrying one WPF color, which handlers can read and replace.
 */
using System;

public sealed class ColorEventArgs : EventArgs
{
    private System.Windows.Media.Color color;

    public ColorEventArgs(System.Windows.Media.Color color)
    {
        this.color = color;
    }

    public System.Windows.Media.Color GetColor()
    {
        return this.color;
    }

    public void SetColor(System.Windows.Media.Color value)
    {
        this.color = value;
    }
}
