namespace BatteryPulse {
    /// <summary>
    /// The popup's states, in the order PanelLayout.Next cycles them.
    /// </summary>
    internal enum PanelMode {
        Hidden,
        Summary,
        Expanded
    }
}
