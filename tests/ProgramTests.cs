/*
 * Two xUnit tests check rules without loading WPF. The first loads the manager executable from the
 * test output folder, reads its embedded calendars for this year and next, and parses each with
 * HollyDays. The second builds AppDescription values for three app ids and checks the links and
 * platform support that AppOptions reports for each.
 */
using System;
using System.IO;
using System.Reflection;
using Alnotor.Infrastructure;
using Alnotor.MobileSMARTS.Desktop;
using Xunit;

namespace Alnotor.Tests
{
    /// <summary>
    /// Правила обеих программ, которые не загружают WPF
    /// </summary>
    public class ProgramTests
    {
        [Fact]
        public void ManagerEmbedsTheRunningYearsCalendarUnderTheNameItLoads()
        {
            // The executable must sit beside the test assembly, or LoadFrom throws.
            var manager = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Alnotor.Infrastructure.Forms.exe"));
            var year = DateTime.Today.Year;
            // Both years are checked, so next year's calendar must already be embedded.
            foreach (var y in new[] { year, year + 1 })
            {
                using (var stream = manager.GetManifestResourceStream(string.Format("Alnotor.Infrastructure.Forms.calendar{0}.xml", y)))
                {
                    // A null stream means no embedded resource has the name built above.
                    Assert.NotNull(stream);
                    var calendar = new HollyDays(new StreamReader(stream).ReadToEnd());
                    // Expects 1 January and 4 November to be holidays, and 15 October not, in each
                    // year.
                    Assert.True(calendar.IsHollyDay(new DateTime(y, 1, 1)));
                    Assert.True(calendar.IsHollyDay(new DateTime(y, 11, 4)));
                    Assert.False(calendar.IsHollyDay(new DateTime(y, 10, 15)));
                }
            }
        }

        [Fact]
        public void ControlPanelOptionsFollowTheApplicationId()
        {
            var express = new AppDescription { AppId = Apps.ExpressBase.Id };
            var retail = new AppDescription { AppId = Apps.RetailMini.Id };
            var other = new AppDescription { AppId = Apps.RetailFull.Id };

            Assert.EndsWith(".v3.Express", AppOptions.GetPlayLink(express));
            Assert.EndsWith(".v3.Retail", AppOptions.GetPlayLink(retail));
            Assert.EndsWith(".v3", AppOptions.GetPlayLink(other));
            // A null description gets the same plain ".v3" link as RetailFull.
            Assert.Equal(AppOptions.GetPlayLink(null), AppOptions.GetPlayLink(other));
            Assert.EndsWith("MobileSMARTS.v3.Express.apk", AppOptions.GetSiteApkLink(express));
            Assert.EndsWith("MobileSMARTS.v3.apk", AppOptions.GetSiteApkLink(other));

            Assert.False(AppOptions.WinCESupported(express));
            Assert.False(AppOptions.WinSupported(express));
            Assert.True(AppOptions.WinCESupported(retail));
            // Null counts as Windows-supported, unlike Express.
            Assert.True(AppOptions.WinSupported(null));
            Assert.True(AppOptions.AndroidSupported(express));
        }
    }
}
