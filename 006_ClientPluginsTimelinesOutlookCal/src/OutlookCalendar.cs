namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>
    /// One calendar included in a timeline, identified by its Outlook calendar id rather than its
    /// name.
    /// </summary>
    public class OutlookCalendar
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the color.
        /// </summary>
        /// <value>
        /// The color.
        /// </value>
        public int Color { get; set; }

        /// <summary>
        /// Gets or sets the outlook calendar id.
        /// </summary>
        /// <value>
        /// The outlook calendar id.
        /// </value>
        public string OutlookCalendarId { get; set; }
    }
}
