namespace Mp3_Fusion
{
    /// <summary>
    /// Authorization values for the media server. Every call creates a new one.
    /// </summary>
    public static class Session
    {
        public static string Create()
        {
            return System.Guid.NewGuid().ToString("N");
        }
    }
}
