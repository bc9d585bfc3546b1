/*
 * Opens the main window on the saved production profile and checks that its single WebView2 shows
 * that server's print page. Selecting the test profile must navigate to the test server's page and
 * save that choice for the next AppSettings instance.
 */
using System.Linq;
using Microsoft.Web.WebView2.WinForms;
using SnailPrinter.App;
using SnailPrinter.Ui;
using Xunit;

namespace SnailPrinter.Tests
{
    [Collection("settings")]
    public class MainFormTests
    {
        [Fact]
        public void ShowsTheSelectedServersPrintPageAndSwitchesServer()
        {
            // This is saved before the form is built, because the form reads the selected server
            // from the settings it is given.
            new AppSettings().SelectedServerId = ServerProfile.IdProd;
            using (var window = new MainForm(new AppSettings()))
            {
                window.Show();
                var view = window.Controls.OfType<WebView2>().Single();
                Assert.Equal("https://erp.example/erp/sale/SalOrderAutoPrint", view.Source?.ToString());

                window.SelectProfile(ServerProfile.ById(ServerProfile.IdTest));
                Assert.Equal("https://erp-test.example/erp/sale/SalOrderAutoPrint", view.Source?.ToString());
            }
            Assert.Equal(ServerProfile.IdTest, new AppSettings().SelectedServerId);
        }
    }
}
