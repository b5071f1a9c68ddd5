namespace KerbalOverEngineering.Options
{
    /// <summary>
    /// Live values of features that can be switched while the game runs. No fix module in this code can be, so
    /// nothing registers one: there is no live value, and every change waits for a restart.
    /// </summary>
    public static class LiveOptions
    {
        public static bool TryGet(string key, out bool value)
        {
            value = false;
            return false;
        }

        /// <summary>Returns whether the change took effect at once.</summary>
        public static bool Apply(string key, bool value)
        {
            return false;
        }
    }
}
