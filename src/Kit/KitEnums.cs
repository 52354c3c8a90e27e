namespace LanmeLio.Kit
{
    /// <summary>How good or bad a value is; picks the colours of chips, bars and marks.</summary>
    public enum Tone
    {
        Good,
        Info,
        Neutral,
        Warn,
        Bad
    }

    /// <summary>The two looks of a FlatButton: the one main action, and the rest.</summary>
    public enum ButtonKind
    {
        Primary,
        Secondary
    }

    /// <summary>The small picture drawn before the product name in the window's header.</summary>
    public enum MarkStyle
    {
        Wifi
    }
}
