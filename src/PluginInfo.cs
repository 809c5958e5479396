namespace CloudFungusPrediction
{
    public static class PluginInfo
    {
        /// <summary>
        /// BepInEx identifies the plugin by this; dependencies must use the same string.
        /// </summary>
        public const string Guid = "CloudFungusPrediction";
        public const string Name = "CloudFungusPrediction";
        public const string Version = "0.7.0";
    }
}
