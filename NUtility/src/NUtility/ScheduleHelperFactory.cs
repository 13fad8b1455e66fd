namespace NUtility
{
    public static class ScheduleHelperFactory
    {
        private static IScheduleHelper scheduleHelper;

        public static void SetScheduleHelper(IScheduleHelper helper)
        {
            // Replaces any earlier helper; passing null makes GetScheduleHelper return null again.
            scheduleHelper = helper;
        }

        /// <summary>
        /// Null until set.
        /// </summary>
        public static IScheduleHelper GetScheduleHelper()
        {
            return scheduleHelper;
        }
    }
}
