/*
 * Round-trips the window model through Save and WindowViewModel.Load. The saved state covers a
 * rule with every option set, a duplicate of it changed afterwards, the global options and the
 * window geometry, written under the config folder that TestFolders sets. Load must return a new
 * model, register it in GlobalVars and point every loaded rule back at it.
 */
using System.Linq;
using System.Text.Json;
using Xunit;

namespace Obreno.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Lists the saved rule fields in a fixed order so two rules compare element by element.
        /// ParentViewModel is left out and checked separately.
        /// </summary>
        private static object[] Rule_(CopierViewModel c)
        {
            return new object[] { c.Name, c.IsCopyEnable, c.ExtensionsText, c.Outname, c.ResizerActive, c.ResizeWidth, c.ResizeHeight,
                c.BurnTextMacro, c.BurnTextFontSize, c.BurnTextMarginSize, c.PostProcessActive, c.PostProcessFile, c.PostProcessMacro };
        }

        [Fact]
        public void SaveAndLoad_BringBackTheRulesOptionsAndWindowSettings()
        {
            var model = TestModel.New("JPG ARW", @"D:\%Y\%o");
            var rule = model.Copiers[0];
            rule.ResizerActive = true;
            rule.ResizeWidth = 800;
            rule.ResizeHeight = 600;
            rule.BurnTextMacro = "%Y/%m/%d";
            rule.BurnTextFontSize = 20;
            rule.BurnTextMarginSize = 5;
            rule.PostProcessActive = true;
            rule.PostProcessFile = "post.exe";
            rule.PostProcessMacro = "%o.%e";
            // The duplicate is renamed and disabled after copying, so the two rules differ and the
            // sequence comparison also checks their order.
            model.DuplicateCopier(rule);
            model.Copiers[1].Name = "copy";
            model.Copiers[1].IsCopyEnable = false;
            model.UsesFindJP = true;
            model.TransferJpegInNotDCIM = true;
            model.EventName = "trip";
            WindowSettings s = model.WindowSettings;
            s.Left = 10; s.Top = 20; s.Width = 900; s.Height = 700; s.Row0Height = 300; s.Row2Height = 100; s.Column0Width = 400; s.Column2Width = 500;
            s.Confirm_Left = 30; s.Confirm_Top = 40; s.Confirm_Width = 800; s.Confirm_Height = 600; s.LastLoadGPX = "/tmp/track.gpx";
            model.Save();
            // Saving clears the dirty flag.
            Assert.False(model.IsDirty);

            var loaded = WindowViewModel.Load();
            Assert.NotSame(model, loaded);
            Assert.Same(loaded, GlobalVars.Instance.TheWindowViewModel);
            Assert.False(loaded.IsDirty);
            Assert.Equal(model.Copiers.Select(Rule_), loaded.Copiers.Select(Rule_));
            Assert.All(loaded.Copiers, c => Assert.Same(loaded, c.ParentViewModel));
            Assert.Equal(new object[] { true, true, "trip" }, new object[] { loaded.UsesFindJP, loaded.TransferJpegInNotDCIM, loaded.EventName });
            // Comparing the JSON of both objects covers every public property without listing
            // them.
            Assert.Equal(JsonSerializer.Serialize(s), JsonSerializer.Serialize(loaded.WindowSettings));
        }
    }
}
