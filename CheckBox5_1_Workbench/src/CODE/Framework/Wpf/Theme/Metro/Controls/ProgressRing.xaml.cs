namespace CODE.Framework.Wpf.Theme.Metro.Controls
{
    /// <summary>
    /// Simple alias for the older "CircularProgressAnimation" class
    /// </summary>
    public class ProgressRing : CircularProgressAnimation
    {
    }
}
