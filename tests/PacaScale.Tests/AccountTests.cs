using System.Collections.Generic;
using System.Web.Script.Serialization;
using Xunit;

namespace PacaScale.Tests
{
    /// <summary>
    /// The licence check stays in force: the licence server can't be reached here, and no test
    /// sets a licence key. Server answers are placed in LastStatus as the client would keep them.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// Runs once, before the first test in this class, so every test here starts from freshly
        /// reset settings.
        /// </summary>
        static AccountTests() { AppHost.FreshSettings(); }

        /// <summary>
        /// LastStatus is static and is set by reflection. Passing null clears it, and the test that
        /// fills it does so in a finally block so later tests see no status.
        /// </summary>
        private static void Status(string json)
        {
            Dictionary<string, object> s = json == null ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            typeof(BrivavioAccount).GetProperty("LastStatus").SetValue(null, s, null);
        }

        [Fact]
        public void SignedOutBeginIsRefused()
        {
            // With no licence key set, Begin refuses the job and reports not_signed_in.
            BrivavioAccount.Decision d = BrivavioAccount.Begin();
            Assert.False(d.Allowed);
            Assert.Equal("not_signed_in", d.Reason);
        }

        [Fact]
        public void ActivateIsRefusedAndStaysSignedOut()
        {
            // The licence server can't be reached here, so activation fails and LicenseKey stays
            // null. The summary keeps offering "Sign in".
            BrivavioAccount.Result r = BrivavioAccount.Activate("ABCD-EFGH-1234", "test");
            Assert.False(r.Ok);
            Assert.StartsWith("Can't reach the Brivavio licence server", r.Message);
            Assert.Null(BrivavioAccount.LicenseKey);
            Assert.Equal("Sign in", BrivavioAccount.Summary());
        }

        [Fact]
        public void UsageMergesSharedCreditsAndPlansNeedACheckout()
        {
            try
            {
                // The shared credits block overrides the product's own entry: limit 15, remaining
                // 11 and bonus 2, not pacascale's 5 and 4. Plans without a checkout_url are
                // dropped, so only Pro is left.
                Status("{\"usage\":[{\"product\":\"chromawood\",\"limit\":9,\"remaining\":9},{\"product\":\"pacascale\",\"limit\":5,\"remaining\":4}],"
                     + "\"credits\":{\"daily_credits\":15,\"remaining\":11,\"bonus\":2},"
                     + "\"plans\":[{\"name\":\"Pro\",\"checkout_url\":\"https://pay.example/pro\"},{\"name\":\"Team\"}]}");
                Dictionary<string, object> u = BrivavioAccount.Usage();
                Assert.Equal(15, BrivavioAccount.Int(u, "limit"));
                Assert.Equal(11, BrivavioAccount.Int(u, "remaining"));
                Assert.Equal(2, BrivavioAccount.Int(u, "bonus"));
                Assert.Equal("Pro", BrivavioAccount.Str(Assert.Single(BrivavioAccount.Plans()), "name"));

                // Without shared credits the product's own entry stands.
                Status("{\"usage\":[{\"product\":\"pacascale\",\"limit\":5,\"remaining\":4}]}");
                Assert.Equal(4, BrivavioAccount.Int(BrivavioAccount.Usage(), "remaining"));
                // With no plans key at all, Plans is empty rather than null.
                Assert.Empty(BrivavioAccount.Plans());
            }
            finally { Status(null); }
        }

        [Fact]
        public void MoneyAndResetLabels()
        {
            // Amounts are in hundredths. 49900 shows as ₹499 because whole amounts drop the
            // decimals, and a null currency is shown as rupees. 49950 shows as ₹499.50. Any other
            // currency is prefixed with its code, so 1200 USD shows as "USD 12".
            Assert.Equal("", BrivavioAccount.Money(null, "INR"));
            Assert.Equal("₹499", BrivavioAccount.Money(49900, null));
            Assert.Equal("₹499.50", BrivavioAccount.Money(49950, "INR"));
            Assert.Equal("USD 12", BrivavioAccount.Money(1200, "USD"));
            // A null or unparseable reset time falls back to the plain label.
            Assert.Equal("midnight IST", BrivavioAccount.ResetLabel(null));
            Assert.Equal("midnight IST", BrivavioAccount.ResetLabel("soon"));
            // 18:30 UTC plus IST's 5:30 offset is midnight, so the label names the following day.
            Assert.Equal("15 Dec, 12:00 AM IST", BrivavioAccount.ResetLabel("2026-12-14T18:30:00Z"));
        }
    }
}
