namespace NorraTia.Services
{
    /// <summary>
    /// How a privacy setting or performance tweak reads back. The services speak in their own
    /// words (Private/Default, Optimized/NotApplied); the views only need good or bad.
    /// </summary>
    public enum SettingState
    {
        Unknown,
        Good,
        Bad,
        /// <summary>
        /// The aliases share the values of Good and Bad, so Optimized == Private == Good. ToString
        /// on such a value may return any of the names.
        /// </summary>
        Optimized = Good,
        Private = Good,
        NotApplied = Bad,
        Default = Bad
    }
}
