namespace Normal.Realtime
{
    // Centralize all script exection order attributes in Obnoro to avoid conflicts.
    public static class RealtimeExecutionOrder
    {
        /// <summary>
        /// Lower values run earlier, so RealtimeView initializes before RealtimeTransform, which
        /// needs it.
        /// </summary>
        public const int RealtimeView = -100;
        public const int RealtimeTransform = -95;
    }
}
