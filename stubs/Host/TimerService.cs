// Stand-in for the timer service: answers TimerRegisterCallbackRoutedMessage by sending
// TimerCallbackResponseRoutedMessage to the registering instance once the interval has passed.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NationalInstruments.Skyline.MessageBus;
using NationalInstruments.Skyline.SkylineMessageLibrary.ConfigurationMessages;
using NationalInstruments.Skyline.SkylineMessageLibrary.TimerMessages;

namespace TagServiceHost
{
    public sealed class TimerService : ManagedServiceBase
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        public TimerService(ManualResetEvent shutdownEvent)
            : base(new ManagedServiceBuilder("Timer") { NoConfigurationRequest = true }, shutdownEvent)
        {
            RegisterWorkSubscriberCallback(typeof(TimerRegisterCallbackRoutedMessage), HandleRegister);
            Initialize();
        }

        protected override Error TrySetConfiguration(List<SectionKeyValues> sections) => null;

        private void HandleRegister(GenericMessage message)
        {
            var register = (TimerRegisterCallbackRoutedMessage)message;
            var instance = register.Header.ReplyTo;
            Task.Delay(TimeSpan.FromSeconds(register.Seconds), _cancellation.Token).ContinueWith(
                delay => MessageService.SendToInstance(instance, new TimerCallbackResponseRoutedMessage { Origin = ServiceName }),
                TaskContinuationOptions.OnlyOnRanToCompletion);
        }

        protected override void Shutdown()
        {
            _cancellation.Cancel();
            base.Shutdown();
        }
    }
}
