namespace EvoControl.Utils
{
    /// <summary>
    /// The way the mouse wheel turns, as a DirectionalMouseWheelGesture matches it.
    /// </summary>
    public enum MouseWheelDirection
    {
        Up,
        Down
    }
}
