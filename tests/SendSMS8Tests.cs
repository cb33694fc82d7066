/*
 * Calls SendSMS8's private Main by reflection and reads the file at SmsDevice.OutboxPath. This
 * checks the exit code and the To line written for each phone format.
 */
using System.IO;
using System.Reflection;
using Windows.Devices.Sms;
using Xunit;

namespace Tests
{
    public class SendSMS8Tests
    {
        private static readonly MethodInfo Main = Assembly.Load("SendSMS8").GetType("SendSMS8.Program")
            .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);

        private static int Send(params string[] args)
        {
            return (int)Main.Invoke(null, new object[] { args });
        }

        private static string SentTo(string phone)
        {
            File.Delete(SmsDevice.OutboxPath);
            Assert.Equal(0, Send(phone, "test"));
            return File.ReadAllLines(SmsDevice.OutboxPath)[0];
        }

        [Fact]
        public void SendsMobileNumberWithCountryCodeToOutbox()
        {
            File.Delete(SmsDevice.OutboxPath);
            Assert.Equal(0, Send("090-1234-5678", "test"));
            Assert.Equal(new[] { "To: +819012345678", "Body: test" }, File.ReadAllLines(SmsDevice.OutboxPath));
        }

        [Fact]
        public void WithoutTwoArgumentsReturnsMinusOne()
        {
            // With only one argument, Main returns -1 instead of sending.
            Assert.Equal(-1, Send("090-1234-5678"));
        }

        [Fact]
        public void PhoneRules()
        {
            // An international number keeps its plus sign and digits. The 080 and 070 prefixes,
            // like 090, drop the leading 0 and gain +81 once hyphens and parentheses are stripped.
            Assert.Equal("To: +12025550123", SentTo("+1-202-555-0123"));
            Assert.Equal("To: +818012345678", SentTo("080-1234-5678"));
            Assert.Equal("To: +817012345678", SentTo("070(1234)5678"));
            // A number that opens with a parenthesis is expected back as bare digits, with no
            // country code.
            Assert.Equal("To: 09012345678", SentTo("(090)1234-5678"));
        }
    }
}
