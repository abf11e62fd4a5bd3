namespace Fenrivio
{
    #region Channel

    /// <summary>
    /// Defines the Fenrivio channels
    /// </summary>
    public enum FenrivioChannel
    {
        /// <summary>
        /// Downwelling irradiance
        /// </summary>
        Ed,

        /// <summary>
        /// Upwelling radiance
        /// </summary>
        Lu,

        /// <summary>
        /// Downwelling sky radiance
        /// </summary>
        LSky
    }

    #endregion

    #region States

    /// <summary>
    /// Defines the Fenrivio connection states
    /// </summary>
    public enum FenrivioConnectionState
    {
        /// <summary>
        /// Fenrivio is disconnected
        /// </summary>
        Disconnected,

        /// <summary>
        /// A connecting attempt is being made/about to be made
        /// </summary>
        Connecting,

        /// <summary>
        /// Fenrivio is connected
        /// </summary>
        Connected,

        /// <summary>
        /// Fenrivio is disconnecting
        /// </summary>
        Disconnecting
    }

    #endregion

    #region ConnectionMode

    /// <summary>
    /// Defines the methods of being connected to the Fenrivio
    /// </summary>
    public enum FenrivioConnectionMode
    {
        /// <summary>
        /// Connect via TCP/IP
        /// </summary>
        Tcp,
        /// <summary>
        /// Connect via RS232
        /// </summary>
        RS232
    }

    #endregion

    #region Modes

    /// <summary>
    /// Defines the Fenrivio operating modes
    /// </summary>
    public enum FenrivioMode
    {
        /// <summary>
        /// The Fenrivio is idle
        /// </summary>
        Idle,

        /// <summary>
        /// The Fenrivio is taking a scan
        /// </summary>
        Running
    }

    /// <summary>
    /// Defines the direction in which a Fenrivio scan is done
    /// </summary>
    public enum FenrivioDirection
    {
        /// <summary>
        /// The Fenrivio scans clockwise
        /// </summary>
        Clockwise,

        /// <summary>
        /// The Fenrivio scans anticlockwise
        /// </summary>
        AntiClockwise
    }

    #endregion
}
