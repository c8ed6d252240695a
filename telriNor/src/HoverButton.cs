/*
 * A WPF button whose background is a linear gradient that runs from a stored colour, through a
 * half-strength copy of it, to black. Hovering and pressing only move the middle stop. It also
 * holds a six-slot array of child buttons, whose entries all start as null.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

public sealed class HoverButton : Button
{
    internal bool IsHighlighted;
    private HoverButton[] PopOutNiceButtons;
    private Color customColor;

    public HoverButton(Style style)
    {
        Style = style;
        PopOutNiceButtons = new HoverButton[6];
        // Until SetColor is called, the stored colour is opaque white. The constructor does not
        // set Background.
        customColor = Color.FromScRgb(1.0f, 1.0f, 1.0f, 1.0f);
    }

    /// <summary>
    /// This evaluates to about 22.28, that is 24 × 0.866 + 1.5.
    /// </summary>
    public static readonly double HoverInset = 24d * Math.Cos(Math.PI / 6.0) + 1.5;

    public Color GetColor()
    {
        return customColor;
    }

    public void SetColor(Color color)
    {
        customColor = color;
        Background = GetButtonBackground(0.5f);
    }

    internal HoverButton[] GetChildButtons()
    {
        return PopOutNiceButtons;
    }

    private Brush GetButtonBackground(float percentAroundY)
    {
        Color backg = GetColor();
        Color bor = Colors.Black;
        // Every channel is halved, alpha included, so the middle stop is also half as opaque.
        Color darkBackg = Color.FromScRgb(backg.ScA / 2, backg.ScR / 2, backg.ScG / 2, backg.ScB / 2);
        // The middle stop sits at 0.8 × (1 − p). That gives 0.64 on hover (p = 0.2), 0.4 at rest
        // (0.5) and 0.16 when pressed (0.8), so the bright part shrinks as the button is pressed.
        return new LinearGradientBrush()
        {
            ColorInterpolationMode = ColorInterpolationMode.ScRgbLinearInterpolation,
            StartPoint = new Point(0.5, 0),
            EndPoint = new Point(0, 3 / 4f),
            GradientStops = {
                new GradientStop(backg, 0),
                new GradientStop(darkBackg, 0.8 * (1 - percentAroundY)),
                new GradientStop(bor, 1)
            }
        };
    }

    protected override void OnMouseEnter(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        Background = GetButtonBackground(0.2f);
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        Background = GetButtonBackground(0.5f);
    }

    protected override void OnIsPressedChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnIsPressedChanged(e);
        // Releasing restores the resting gradient even while the pointer is still over the button.
        // The hover look only returns on the next mouse enter.
        if (IsPressed)
            Background = GetButtonBackground(0.8f);
        else
            Background = GetButtonBackground(0.5f);
    }
}
