namespace PrilaRio.dnaFusion.Bosch
{
    /// <summary>
    /// An object for holding the information of loaded credentials
    /// </summary>
    public class CardInfo
    {
        /// <summary>
        /// The Card ID on the panel
        /// </summary>
        public int KeyCardId { get; set; }

        /// <summary>
        /// The credential external number
        /// </summary>
        public long Number { get; set; }
    }
}
