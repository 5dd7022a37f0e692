using CsvHelper;
using Newtonsoft.Json;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.MessageBus.Interfaces;
using NationalInstruments.Skyline.SkylineUtilities.Http;
using System;
using StackExchange.Redis;

namespace NationalInstruments.Skyline.TagIngestion
{
    public sealed partial class TagHttpHandler
    {
        // The current version, used to determine which version of Min/Max objects to return
        // The version is incremented whenever a backward incompatable change is made, Jan. 2022
        private const int Version = 2;
        private readonly IAmqpServiceCommunicator _communicator;
        private readonly ITraceLogger _logger;
        /// <summary>
        /// The Redis multiplexer is meant to be shared and reused across requests, not created per
        /// call.
        /// </summary>
        private readonly IConnectionMultiplexer _redis;
        private readonly int _throttlingLimit;
        /// <summary>
        /// Separate trace points let expiration logging and query-error logging be switched on
        /// independently.
        /// </summary>
        private readonly TracePoint _traceExpirations;
        private readonly TracePoint _traceQueryErrors;
        private readonly HttpRouter _httpRouter;
    }
}
