using System.Diagnostics.CodeAnalysis;

namespace NationalInstruments.Skyline.TagIngestion
{
    [SuppressMessage("Globalization", "CA1304:Specify CultureInfo", Justification = "Suppressed to enable code analysis ruleset.  Evaluate and potentially fix.")]
    public static class ResponseFormatHelper
    {
        // The .ToLower() function seems to work pretty well, but will break trying to respond with any niche cultures
        // The strings used for the query's "rf=" check for these specific cases (and their lowerCase forms)
        private const string _csvResponseFormatString = "csv";
        private const string _jsonResponseFormatString = "json";

        public static bool TryParseResponseFormat(string queryValue, out ResponseFormat? responseFormat)
        {
            // Matching ignores letter case through ToLower under the current culture; a null value
            // throws here.
            switch (queryValue.ToLower())
            {
                case _csvResponseFormatString:
                    responseFormat = ResponseFormat.Csv;
                    return true;
                case _jsonResponseFormatString:
                    responseFormat = ResponseFormat.Json;
                    return true;
                // An empty value means no preference and selects JSON.
                case "":
                    // in this case, the client does not care if the type is CSV or JSON- they want the default, which is JSON 
                    // Treat it as a valid json request by returning a ResponseFormat with JSON
                    responseFormat = ResponseFormat.Json;
                    return true;
                default:
                    responseFormat = null;
                    return false;
            }
        }
    }
}
