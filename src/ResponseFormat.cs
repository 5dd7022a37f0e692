namespace NationalInstruments.Skyline.TagIngestion
{
    /// <summary>
    /// Represents the type of the response format to send back to the clients.
    /// </summary>
    public enum ResponseFormat
    {
        /// <summary>
        /// Json format.
        /// </summary>
        Json,

        /// <summary>
        /// Csv format.
        /// </summary>
        Csv
    }
}
