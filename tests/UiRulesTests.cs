/*
 * Tests the UI rules that need no window: when a login should redirect to the print page, how a
 * stored token is unquoted, and how a server id maps to a profile.
 */
using SnailPrinter.Ui;
using Xunit;

namespace SnailPrinter.Tests
{
    public class UiRulesTests
    {
        private const string Base = "https://erp.example";
        private const string PrintPage = Base + "/erp/sale/SalOrderAutoPrint";

        /// <summary>
        /// The first row is the only true case. Each other row changes one input: already logged
        /// in, empty token, another host, already on the print page with a query, or no print page.
        /// </summary>
        [Theory]
        [InlineData(false, "eyJ", Base + "/dashboard", PrintPage, true)]
        [InlineData(true, "eyJ", Base + "/dashboard", PrintPage, false)]
        [InlineData(false, "", Base + "/dashboard", PrintPage, false)]
        [InlineData(false, "eyJ", "https://erp-test.example/dashboard", PrintPage, false)]
        [InlineData(false, "eyJ", PrintPage + "?tab=1", PrintPage, false)]
        [InlineData(false, "eyJ", Base + "/dashboard", "", false)]
        public void RedirectsOnlyOnTheFirstLoginOutsideThePrintPage(bool wasLoggedIn, string token, string url, string page, bool expected)
        {
            Assert.Equal(expected, LoginRedirectWatcher.ShouldRedirect(wasLoggedIn, token, url, Base, page));
        }

        [Fact]
        public void NormalizeTokenStripsTheJsonQuotes()
        {
            Assert.Equal("eyJ", LoginRedirectWatcher.NormalizeToken("\"eyJ\""));
            Assert.Equal("", LoginRedirectWatcher.NormalizeToken("\"\""));
            Assert.Equal("", LoginRedirectWatcher.NormalizeToken(null));
        }

        [Fact]
        public void ByIdFallsBackToProd()
        {
            // An unknown id or null falls back to the production profile.
            Assert.Equal(ServerProfile.IdTest, ServerProfile.ById("test").Id);
            Assert.Equal(ServerProfile.IdProd, ServerProfile.ById("staging").Id);
            Assert.Equal(ServerProfile.IdProd, ServerProfile.ById(null).Id);
        }
    }
}
