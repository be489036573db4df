/*
 * Checks the admin selector controls and the log4net-backed log facade. Reading a control's
 * Controls collection on a CompositeControl runs CreateChildControls. So a value set beforehand
 * must show up in the list items, and edits to the items must show up in the value.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Aldalix.AutoConnect.Core.Log.Enum;
using Aldalix.AutoConnect.Episerver11.Log;
using Aldalix.AutoConnect.Episerver11.Settings.Controls;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace Aldalix.AutoConnect.Tests
{
    public class SettingsAndLogTests
    {
        [Fact]
        public void SelectorControlsCarryTheirValuesBothWays()
        {
            Assert.NotNull(TestHost.Hub);
            var tabs = new TabSelectorPropertyControl { CheckboxListValue = "1" };
            // GetType only discards the result; the Controls getter is what builds EditControl.
            tabs.Controls.GetType();
            Assert.Equal(new[] { true, false }, tabs.EditControl.Items.Cast<ListItem>().OrderBy(i => i.Value).Select(i => i.Selected));
            tabs.EditControl.Items.FindByValue("2").Selected = true;
            // Ticking item 2 makes the value 1,2; the parts are sorted before comparing, so their
            // order does not matter.
            Assert.Equal("1,2", string.Join(",", tabs.CheckboxListValue.Split(',').OrderBy(v => v)));

            var types = new ContentTypeSelectorPropertyControl { CheckboxListValue = "4" };
            types.Controls.GetType();
            Assert.Equal("4", types.CheckboxListValue);

            var specializations = new SpecializationSelectorPropertyControl { DropDownListValue = "legal" };
            specializations.Controls.GetType();
            // More than five specializations are listed, and the chosen one comes back unchanged.
            Assert.True(specializations.EditControl.Items.Count > 5);
            Assert.Equal("legal", specializations.DropDownListValue);
        }

        [Fact]
        public void LogFacadeWritesEnabledLevelsToLog4net()
        {
            var memory = new MemoryAppender();
            // A MemoryAppender on LogFacade's repository, with the root level at Info, so Debug
            // entries are dropped.
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(LogFacade).Assembly), memory);
            ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository(typeof(LogFacade).Assembly)).Root.Level = Level.Info;
            var log = new LogFacade(typeof(SettingsAndLogTests));

            log.AddLogentry(LogLevel.Debug, "debug");
            // Below Error the exception is not kept: the info event must carry none, while the
            // error event keeps its exception.
            log.AddLogentry(LogLevel.Info, "info", new Exception("dropped"));
            log.AddLogentry(LogLevel.Error, "error", new Exception("kept"));
            // A level outside the enum throws rather than being ignored.
            Assert.Throws<ArgumentOutOfRangeException>(() => log.AddLogentry((LogLevel)9, "none"));

            var events = memory.GetEvents();
            Assert.Equal(new[] { "info", "error" }, events.Select(e => e.RenderedMessage));
            Assert.Null(events[0].ExceptionObject);
            Assert.Equal("kept", events[1].ExceptionObject.Message);
        }
    }
}
