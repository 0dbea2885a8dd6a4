/*
 * Checks that a check-out through AppHarness.StartCheckedOut leaves the app on HomePage with the
 * seeded technician current, the database marked checked out with an id, and the three seeded
 * tagged components in the downloaded database.
 */
using CyvoTro.Freedom.Data;
using CyvoTro.Freedom.Services.Interfaces;
using CyvoTro.Freedom.Views;
using Xunit;

namespace Freedom.Tests.App
{
    [Collection("Android device")]
    public sealed class HomeTests
    {
        /// <summary>Check Out on SyncPage downloads the database for ann and marks it checked out.</summary>
        [Fact]
        public void CheckOut_EndsOnHomePageWithTheDatabaseCheckedOut()
        {
            using var app = AppHarness.StartCheckedOut();

            Assert.IsType<HomePage>(app.CurrentPage);
            Assert.Equal(SeedDatabase.AnnId, app.Invoke(() => app.Resolve<FreedomContext>().CurrentTech?.Id));
            var database = app.Invoke(() => app.Resolve<IConnectionManager>().CurrentConnectionSetting.SelectedDatabase);
            Assert.True(database.CheckedOut);
            // A default Guid would mean no check-out id was set.
            Assert.NotEqual(default, database.CheckedOutId);
            Assert.Equal(3L, app.Database.Scalar("SELECT count(*) FROM Component WHERE Tag_Val IN ($a, $b, $c)",
                ("$a", SeedDatabase.Tags[0]), ("$b", SeedDatabase.Tags[1]), ("$c", SeedDatabase.Tags[2])));
        }
    }
}
