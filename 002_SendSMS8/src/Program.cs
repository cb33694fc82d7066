/*
 * Sends one SMS through the default Windows SMS device, taking the number and text from the
 * command line and reporting the outcome as the exit code. Main normalizes the number, then waits
 * on the device lookup and the send by polling with sleeps, each wait bounded by a counter.
 */
namespace SendSMS8
{
    // SendSMS8.exe <phone number> <body>
    class Program
    {
        static int Main(string[] args)
        {
            // Exactly two arguments are required, so a body containing spaces must be quoted.
            if (args.Length != 2)
            {
                return -1;
            }

            // Phone
            string phone = args[0];

            if (!phone.StartsWith("+"))
            {
                // The leading zero of these prefixes becomes +81, so 090-1111-2222 turns into
                // +8190-1111-2222 and, after stripping below, +819011112222.
                if (phone.StartsWith("090") || phone.StartsWith("080") || phone.StartsWith("070"))
                {
                    phone = "+81" + phone.Substring(1);
                }
            }

            phone = phone.Replace("-", "").Replace("(", "").Replace(")", "");

            // Body
            string body = args[1];

            try
            {
                int counter;

                // Wait for device.
                {
                    var smsDeviceAsyncOperation = Windows.Devices.Sms.SmsDevice.GetDefaultAsync();

                    counter = 0;
                    // Polls every 100 ms and returns -2 once the counter passes 50, about 5
                    // seconds.
                    while (smsDeviceAsyncOperation.Status != Windows.Foundation.AsyncStatus.Completed)
                    {
                        System.Threading.Thread.Sleep(100);
                        counter++;
                        if (counter > 50)
                        {
                            return -2;
                        }
                    }

                    var smsDevice = smsDeviceAsyncOperation.GetResults();

                    var message = new Windows.Devices.Sms.SmsTextMessage
                    {
                        To = phone,
                        Body = body
                    };

                    var sendOperation = smsDevice.SendMessageAsync(message);

                    counter = 0;
                    // Checks once per second and prints each status, returning -4 after 16 checks.
                    while (sendOperation.Status != Windows.Foundation.AsyncStatus.Completed)
                    {
                        if (sendOperation.Status == Windows.Foundation.AsyncStatus.Error)
                            return -3;

                        System.Threading.Thread.Sleep(1000);
                        counter++;
                        System.Console.WriteLine(sendOperation.Status);
                        if (counter > 15)
                        {
                            return -4;
                        }
                    }
                }
            }
            catch (System.Exception)
            {
                return -5;
            }

            return 0;
        }
    }
}
