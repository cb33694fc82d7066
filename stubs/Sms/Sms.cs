// Stand-in for the PC's SMS modem behind WinRT (Windows.Devices.Sms, Windows.Foundation): only the
// members that SendSMS8 calls. The default device is always present; a sent message is appended to
// sms_outbox.txt beside the running program instead of going out through a modem.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public enum AsyncStatus
    {
        Started = 0,
        Completed = 1,
        Canceled = 2,
        Error = 3
    }

    public class AsyncOperation<TResult>
    {
        private readonly Task<TResult> _task;

        internal AsyncOperation(Func<TResult> work)
        {
            _task = Task.Run(work);
        }

        public AsyncStatus Status
        {
            get
            {
                if (_task.IsFaulted) return AsyncStatus.Error;
                if (_task.IsCanceled) return AsyncStatus.Canceled;
                return _task.IsCompleted ? AsyncStatus.Completed : AsyncStatus.Started;
            }
        }

        public TResult GetResults()
        {
            return _task.Result;
        }
    }
}

namespace Windows.Devices.Sms
{
    using Windows.Foundation;

    public class SmsTextMessage
    {
        public string To { get; set; }
        public string Body { get; set; }
    }

    public class SmsDevice
    {
        public static readonly string OutboxPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sms_outbox.txt");

        public static AsyncOperation<SmsDevice> GetDefaultAsync()
        {
            return new AsyncOperation<SmsDevice>(() => new SmsDevice());
        }

        public AsyncOperation<bool> SendMessageAsync(SmsTextMessage message)
        {
            return new AsyncOperation<bool>(() =>
            {
                File.AppendAllText(OutboxPath, "To: " + message.To + Environment.NewLine +
                                               "Body: " + message.Body + Environment.NewLine);
                return true;
            });
        }
    }
}
