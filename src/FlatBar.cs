namespace PMHLauncher;

public class FlatBar : Control
{
    private float value;
    public float Value { get => value; set { this.value = Math.Clamp(value, 0, 1); Invalidate(); } }
    public Color Back = Color.DimGray, Fore = Color.YellowGreen;

    public FlatBar() { DoubleBuffered = true; }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var b1 = new SolidBrush(Back);
        e.Graphics.FillRectangle(b1, ClientRectangle);
        using var b2 = new SolidBrush(Fore);
        e.Graphics.FillRectangle(b2, 0, 0, (int)(Width * value), Height);
    }
}
