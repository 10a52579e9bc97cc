namespace XDealingServerDispatcher.Properties
{
    /// <summary>
    /// The module's display texts.
    /// </summary>
    internal static class Resources
    {
        internal static string lcl_txt_Dispatcher_SettingsCenterName => "XDealing server dispatcher";
    }
}
