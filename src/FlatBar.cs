/*
 * Draws a flat progress bar: the whole client area is filled with Back, then a left-aligned Fore
 * strip whose width is Width times Value, which the setter clamps to 0–1.
 */
namespace PMHLauncher;

public class FlatBar : Control
{
    private float value;
    public float Value { get => value; set { this.value = Math.Clamp(value, 0, 1); Invalidate(); } }
    public Color Back = Color.DimGray, Fore = Color.YellowGreen;

    public FlatBar() { DoubleBuffered = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var backBrush = new SolidBrush(Back);
        e.Graphics.FillRectangle(backBrush, ClientRectangle);
        using var foreBrush = new SolidBrush(Fore);
        e.Graphics.FillRectangle(foreBrush, 0, 0, (int)(Width * value), Height);
    }
}
