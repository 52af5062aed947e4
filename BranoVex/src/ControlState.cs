namespace BranoVex
{
    /// <summary>
    /// 控件的鼠标交互状态
    /// </summary>
    public enum ControlState
    {
        /// <summary>
        /// No values are assigned, so the members are numbered 0 to 3 in declaration order.
        /// </summary>
        Normal,
        Hover,
        Pressed,
        Focused,
    }
}
